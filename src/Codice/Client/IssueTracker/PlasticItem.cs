namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// A revision of a changeset logged to a task: its change (added, changed...), its path and
    /// any extra text.
    /// </summary>
    public class PlasticItem
    {
        public string Status { get; set; }
        public string Name { get; set; }
        public string ExtendedInfo { get; set; }
    }
}
