using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes replication logs and the mappings that tie each replicated object to the offset of
    /// the replication log that brought it (IdOffsetIndexRow rows).
    /// </summary>
    internal static class ReplicationLogWriter
    {
        internal static void Write(ref ReplicationLogRow row, IMemoryMappedStorageFile file)
        {
            RowFile<ReplicationLogRow>.Append(ref row, file);
        }

        internal static void WriteReplicationLogMappings(
            List<int> objectIds, long replicationLogOffset, IMemoryMappedStorageFile mappingsFile)
        {
            if (objectIds.Count == 0)
                return;

            IdOffsetIndexRow[] rows = new IdOffsetIndexRow[objectIds.Count];

            for (int i = 0; i < objectIds.Count; i++)
            {
                rows[i].Id = objectIds[i];
                rows[i].Offset = replicationLogOffset;
            }

            RowFile<IdOffsetIndexRow>.Append(rows, mappingsFile);
        }
    }
}
