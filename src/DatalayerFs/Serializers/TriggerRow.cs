namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One trigger of the repositories triggers file (version 2 rows): Int32 Id, OwnerId, AclId
    /// and Position, bytes Type and EventType, strings Name, Path and Filter, byte RepositoryType.
    /// </summary>
    internal struct TriggerRow
    {
        internal int Id;
        internal int OwnerId;
        internal int AclId;
        internal int Position;
        internal byte Type;
        internal byte EventType;
        internal byte RepositoryType;
        internal string Name;
        internal string Path;
        internal string Filter;

        internal static readonly TriggerRow Empty = new TriggerRow
        {
            Id = -1,
            Name = string.Empty,
            Path = string.Empty,
            Filter = string.Empty
        };

        internal static bool IsEmpty(ref TriggerRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
