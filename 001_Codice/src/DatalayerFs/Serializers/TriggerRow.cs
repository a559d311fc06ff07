namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One trigger of the repositories triggers file: its event, position and script.
    /// </summary>
    internal struct TriggerRow
    {
        internal int Id;
        internal int AclId;
        internal int OwnerId;
        internal int Position;
        internal int Type;
        internal int EventType;
        internal int RepositoryType;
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
