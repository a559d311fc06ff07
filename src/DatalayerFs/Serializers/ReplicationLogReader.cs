namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads ReplicationLogRow rows from a replication log data file.
    /// </summary>
    internal static class ReplicationLogReader
    {
        /// <summary>
        /// The offset of the row of the replication log, or -1.
        /// </summary>
        internal static long FindReplicationLogOffset(int replicationLogId, IMemoryMappedStorageFile file)
        {
            long offset;
            ReplicationLogRow row;
            RowFile<ReplicationLogRow>.TryReadFirst(
                new PredicateCondition<ReplicationLogRow>((ref ReplicationLogRow r) => r.Id == replicationLogId),
                file, IsLive, out offset, out row);
            return offset;
        }

        internal static bool IsLive(ref ReplicationLogRow row)
        {
            return !ReplicationLogRow.IsEmpty(ref row);
        }
    }
}
