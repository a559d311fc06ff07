namespace Codice.Utils.Unix
{
    /// <summary>
    /// A local user account: its name and numeric user id.
    /// </summary>
    public class UnixAccount
    {
        public UnixAccount(string name, long id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public long Id { get; }
    }
}
