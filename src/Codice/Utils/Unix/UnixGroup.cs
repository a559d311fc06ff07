namespace Codice.Utils.Unix
{
    /// <summary>
    /// A local group: its name, numeric group id and the names of its listed members.
    /// </summary>
    public class UnixGroup
    {
        public UnixGroup(string name, long id, string[] memberNames)
        {
            Name = name;
            Id = id;
            MemberNames = memberNames;
        }

        public string Name { get; }
        public long Id { get; }
        public string[] MemberNames { get; }
    }
}
