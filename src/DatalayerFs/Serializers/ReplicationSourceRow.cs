using System;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A replication source: the repository and server that replicated objects came from. Stored
    /// as id, 16 guid bytes, repository and server strings.
    /// </summary>
    internal struct ReplicationSourceRow
    {
        internal int Id;
        internal byte[] Guid;
        internal string Repository;
        internal string Server;

        internal static readonly ReplicationSourceRow Empty = new ReplicationSourceRow
        {
            Id = -1,
            Guid = System.Guid.Empty.ToByteArray(),
            Repository = string.Empty,
            Server = string.Empty
        };

        internal static bool IsEmpty(ref ReplicationSourceRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
