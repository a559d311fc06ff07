namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// A task of the issue tracker as the host shows it. Owner is virtual so a tracker can
    /// keep it under its own name (a bug's reporter, for example).
    /// </summary>
    public class PlasticTask
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public virtual string Owner { get; set; }
    }
}
