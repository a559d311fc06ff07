using System;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// What a repository's own folder records about it (version 3 internal info file): UInt32 Id
    /// and module id, Int32 owner, 16 guid bytes, byte type, then the name.
    /// </summary>
    internal struct RepositoryInternalInfoRow
    {
        internal uint Id;
        internal uint DeprecatedModuleId;
        internal int OwnerId;
        internal Guid Guid;
        internal byte Type;
        internal string Name;

        internal static readonly RepositoryInternalInfoRow Empty = new RepositoryInternalInfoRow
        {
            Id = uint.MaxValue,
            OwnerId = -1,
            Guid = Guid.Empty,
            Name = string.Empty
        };

        internal static bool IsEmpty(ref RepositoryInternalInfoRow row)
        {
            return row.Id == Empty.Id && row.Guid == Empty.Guid;
        }
    }
}
