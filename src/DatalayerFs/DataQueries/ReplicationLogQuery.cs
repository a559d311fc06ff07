/*
 * Translates between replication logs and the object ids they brought by joining two
 * per-repository files on row offset: the log file holds log rows, and the mapping file holds
 * id/offset pairs whose offset points at a log row. The forward lookup filters logs by a
 * condition, collects their offsets, then keeps the mapping ids whose offset is among them. The
 * reverse lookup collects mapping offsets for the given ids and reads each log row at its offset.
 * If either file is absent, the result is an empty set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Replication logs of a repository and the objects they brought: the mapping file ties each
    /// replicated object id to the offset of its log row in the replication log file.
    /// </summary>
    internal static class ReplicationLogQuery
    {
        /// <summary>
        /// Two scans join the files: live log rows matching the condition give a set of offsets,
        /// then mapping rows pointing at those offsets give the ids. For example, if logs at
        /// offsets 0 and 64 match and the mapping rows are (7, 0), (9, 64) and (12, 128), the
        /// result is {7, 9}.
        /// </summary>
        internal static HashSet<int> FindObjectIdsForReplicationLogCondition(
            uint orgId,
            RepId repId,
            IFindCondition<ReplicationLogRow> condition,
            StorageFiles storageFiles)
        {
            HashSet<int> result = new HashSet<int>();

            IMemoryMappedStorageFile logFile =
                storageFiles.TryGetRepositoryReplicationLogFile(orgId, repId);
            IMemoryMappedStorageFile mappingFile =
                storageFiles.TryGetRepositoryReplicationLogMappingFile(orgId, repId);

            // A repository without either file has nothing to join, so it gets an empty set rather
            // than an error.
            if (logFile == null || mappingFile == null)
                return result;

            HashSet<long> logOffsets = new HashSet<long>();
            foreach (RowWithOffset<ReplicationLogRow> log in
                RowFile<ReplicationLogRow>.ReadWithOffsets(
                    condition, logFile, ReplicationLogReader.IsLive))
            {
                logOffsets.Add(log.Offset);
            }

            // No log matched, so no mapping row can qualify and the mapping scan is skipped.
            if (logOffsets.Count == 0)
                return result;

            foreach (IdOffsetIndexRow mapping in RowFile<IdOffsetIndexRow>.Read(
                new PredicateCondition<IdOffsetIndexRow>(
                    (ref IdOffsetIndexRow r) => logOffsets.Contains(r.Offset)),
                mappingFile, IsLiveMapping))
            {
                result.Add(mapping.Id);
            }

            return result;
        }

        /// <summary>
        /// Wraps the id predicate as a log-row condition and reuses the offset join.
        /// </summary>
        internal static HashSet<int> FindObjectIdsForReplicationLogIdCondition(
            uint orgId,
            RepId repId,
            Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            return FindObjectIdsForReplicationLogCondition(orgId, repId,
                new PredicateCondition<ReplicationLogRow>(
                    (ref ReplicationLogRow r) => replicationLogIdCondition(r.Id)),
                storageFiles);
        }

        /// <summary>
        /// The date predicate receives the raw Timestamp field of each log row.
        /// </summary>
        internal static HashSet<int> FindObjectIdsForReplicationLogDateCondition(
            uint orgId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            return FindObjectIdsForReplicationLogCondition(orgId, repId,
                new PredicateCondition<ReplicationLogRow>(
                    (ref ReplicationLogRow r) => replicationLogDateCondition(r.Timestamp)),
                storageFiles);
        }

        /// <summary>
        /// The ids of the replication logs that brought any of the objects.
        /// </summary>
        internal static HashSet<int> FindReplicationLogIdsForObjectIds(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles)
        {
            HashSet<int> result = new HashSet<int>();

            IMemoryMappedStorageFile logFile =
                storageFiles.TryGetRepositoryReplicationLogFile(orgId, repId);
            IMemoryMappedStorageFile mappingFile =
                storageFiles.TryGetRepositoryReplicationLogMappingFile(orgId, repId);

            // An empty objIds returns before either file is scanned.
            if (logFile == null || mappingFile == null || objIds.Count == 0)
                return result;

            HashSet<long> logOffsets = new HashSet<long>();
            foreach (IdOffsetIndexRow mapping in RowFile<IdOffsetIndexRow>.Read(
                new PredicateCondition<IdOffsetIndexRow>(
                    (ref IdOffsetIndexRow r) => objIds.Contains(r.Id)),
                mappingFile, IsLiveMapping))
            {
                logOffsets.Add(mapping.Offset);
            }

            // Several objects brought by one log share an offset, and the set collapses them, so
            // each log row is read once; the row must still pass IsLive to count.
            foreach (long offset in logOffsets)
            {
                ReplicationLogRow log = RowFile<ReplicationLogRow>.ReadAt(offset, logFile);

                if (ReplicationLogReader.IsLive(ref log))
                    result.Add(log.Id);
            }

            return result;
        }

        /// <summary>
        /// A negative offset marks a mapping row as not live, and both lookup directions skip such
        /// rows.
        /// </summary>
        static bool IsLiveMapping(ref IdOffsetIndexRow row)
        {
            return row.Offset >= 0;
        }
    }
}
