/*
 * Answers queries about a repository's replication sources and replication logs. Sources are read
 * through LockedRowFile from the sources file. Logs are read through RowFile from the log file
 * when it exists. Each read is filtered by an IFindCondition and by the reader's IsLive check.
 * Queries that start from objects or changesets first get log ids from ReplicationLogQuery, then
 * read those logs, then resolve their sources by id. ToInfo turns rows into ReplicationSourceInfo
 * and yields null for a row with no guid or an empty row. The generic find methods build a
 * condition from a GenericCondition and paginate the list they read into memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// The replication sources of a repository (the servers and repositories its objects were
    /// replicated from) and the replication logs that point to them.
    /// </summary>
    internal static class ReplicationSourceQuery
    {
        /// <summary>
        /// Returns the ids of the matching sources; duplicate ids collapse in the set.
        /// </summary>
        internal static HashSet<int> FindReplicationSourceIds(
            uint orgId,
            RepId repId,
            IFindCondition<ReplicationSourceRow> condition,
            StorageFiles storageFiles)
        {
            return new HashSet<int>(
                ReadSources(orgId, repId, condition, storageFiles).Select(row => row.Id));
        }

        /// <summary>
        /// Null when no source has the guid.
        /// </summary>
        internal static ReplicationSourceInfo GetReplicationSourceInfo(
            uint orgId, RepId repId, Guid sourceGuid, StorageFiles storageFiles)
        {
            // The guid is converted to bytes once, outside the predicate, and compared byte by
            // byte with each row's stored guid; a row with no guid never matches.
            byte[] guid = sourceGuid.ToByteArray();

            return ToInfo(ReadSources(orgId, repId,
                new PredicateCondition<ReplicationSourceRow>(
                    (ref ReplicationSourceRow r) => r.Guid != null && r.Guid.SequenceEqual(guid)),
                storageFiles).FirstOrDefault());
        }

        /// <summary>
        /// Null when no source has both the server and the repository name.
        /// </summary>
        internal static ReplicationSourceInfo GetReplicationSourceInfo(
            uint orgId, RepId repId, string server, string repositoryName,
            StorageFiles storageFiles)
        {
            // String == is an ordinal, case-sensitive comparison, and when several rows match, the
            // first one in read order is used.
            return ToInfo(ReadSources(orgId, repId,
                new PredicateCondition<ReplicationSourceRow>(
                    (ref ReplicationSourceRow r) =>
                        r.Server == server && r.Repository == repositoryName),
                storageFiles).FirstOrDefault());
        }

        /// <summary>
        /// Distinct drops repeated server names when several sources share one server.
        /// </summary>
        internal static List<string> GetReplicationSourceServerNames(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return ReadSources(orgId, repId, null, storageFiles)
                .Select(row => row.Server).Distinct().ToList();
        }

        /// <summary>
        /// The distinct sources that brought any of the objects.
        /// </summary>
        internal static List<ReplicationSourceInfo> GetReplicationSourcesForObjects(
            uint orgId, RepId repId, List<int> objIds, StorageFiles storageFiles)
        {
            // Object ids become log ids through the mapping file, then log rows, then sources
            // keyed by id; duplicates collapse at each step, in the sets and in the dictionary.
            HashSet<int> logIds = ReplicationLogQuery.FindReplicationLogIdsForObjectIds(
                orgId, repId, new HashSet<int>(objIds), storageFiles);

            List<ReplicationLogRow> logs = ReadLogs(orgId, repId,
                new PredicateCondition<ReplicationLogRow>(
                    (ref ReplicationLogRow r) => logIds.Contains(r.Id)),
                storageFiles);

            return GetIndexedReplicationSourcesFromLogs(orgId, repId, logs, storageFiles)
                .Values.ToList();
        }

        /// <summary>
        /// The logs that brought the changesets.
        /// </summary>
        internal static List<ReplicationLogRow> GetReplicationLogsForChangesets(
            uint orgId, RepId repId, List<ChangesetRow> changesets, StorageFiles storageFiles)
        {
            // Only the changeset ids are used; the other fields of the rows are not inspected.
            HashSet<int> logIds = ReplicationLogQuery.FindReplicationLogIdsForObjectIds(
                orgId, repId, new HashSet<int>(changesets.Select(cset => cset.Id)),
                storageFiles);

            return ReadLogs(orgId, repId,
                new PredicateCondition<ReplicationLogRow>(
                    (ref ReplicationLogRow r) => logIds.Contains(r.Id)),
                storageFiles);
        }

        /// <summary>
        /// The sources of the logs, keyed by source id.
        /// </summary>
        internal static Dictionary<int, ReplicationSourceInfo> GetIndexedReplicationSourcesFromLogs(
            uint orgId, RepId repId, List<ReplicationLogRow> logs, StorageFiles storageFiles)
        {
            // The set means many logs from one source cause that source to be looked up only once.
            HashSet<int> sourceIds = new HashSet<int>(logs.Select(log => log.ReplicationSourceId));

            Dictionary<int, ReplicationSourceInfo> result =
                new Dictionary<int, ReplicationSourceInfo>();

            // With no logs there is no source to find, so the sources file is not read.
            if (sourceIds.Count == 0)
                return result;

            foreach (ReplicationSourceRow row in ReadSources(orgId, repId,
                new PredicateCondition<ReplicationSourceRow>(
                    (ref ReplicationSourceRow r) => sourceIds.Contains(r.Id)),
                storageFiles))
            {
                // A value can be null when ToInfo rejects the row, so a lookup in this dictionary
                // can give null either from a missing key or from such a row.
                result[row.Id] = ToInfo(row);
            }

            return result;
        }

        internal static IList FindReplicationSources(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles)
        {
            // Each predicate handed back by the generic builder is converted by
            // ReplicationSourceFindConditionBuilder, using this repository's id and files.
            IFindCondition<ReplicationSourceRow> condition =
                GenericConditionBuilder<ReplicationSourceRow>.BuildFindCondition(
                    genericCondition,
                    predicate => ReplicationSourceFindConditionBuilder.BuildFromPredicate(
                        repId, predicate, storageFiles));

            ArrayList result = new ArrayList();
            // Pagination runs after every matching row has been read into memory, so reading costs
            // the same whatever the page size.
            foreach (ReplicationSourceRow row in Paginate(
                ReadSources(orgId, repId, condition, storageFiles),
                paginationLimit, paginationOffset))
            {
                result.Add(ToInfo(row));
            }

            return result;
        }

        internal static IList FindReplicationLogs(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            IFindCondition<ReplicationLogRow> condition =
                GenericConditionBuilder<ReplicationLogRow>.BuildFindCondition(
                    genericCondition,
                    predicate => ReplicationLogFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, storageFiles));

            // The logs are paginated before their sources are resolved, so only the sources of the
            // logs on this page are read.
            List<ReplicationLogRow> logs = Paginate(
                ReadLogs(orgId, repId, condition, storageFiles),
                paginationLimit, paginationOffset);

            Dictionary<int, ReplicationSourceInfo> sources =
                GetIndexedReplicationSourcesFromLogs(orgId, repId, logs, storageFiles);

            ArrayList result = new ArrayList();
            foreach (ReplicationLogRow log in logs)
            {
                ReplicationSourceInfo source;
                // TryGetValue leaves source null when the log's source id has no entry, so the log
                // entry is still returned, just without a source.
                sources.TryGetValue(log.ReplicationSourceId, out source);

                ReplicationLogEntryInfo info = new ReplicationLogEntryInfo();
                info.Id = log.Id;
                info.Source = source;
                info.bPackage = log.IsPackageReplication;
                // Owner is resolved through the seid cache, while FIdOwner keeps the raw owner id
                // stored in the row.
                info.Owner = seidCache.GetRepositorySeid(orgId, repId, log.OwnerId);
                info.FIdOwner = log.OwnerId;
                // The stored timestamp is taken as DateTime ticks.
                info.UtcTimeStamp = new DateTime(log.Timestamp);
                result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Zero for both limit and offset means no pagination; a limit of 0 means no cap.
        /// </summary>
        static List<T> Paginate<T>(List<T> rows, uint paginationLimit, uint paginationOffset)
        {
            // Both zero returns the same list instance, uncopied. With limit 10 and offset 20,
            // rows 20 to 29 are kept; with limit 0 and offset 5, every row from index 5 on is
            // kept.
            if (paginationLimit == 0 && paginationOffset == 0)
                return rows;

            IEnumerable<T> paginated = rows.Skip((int)paginationOffset);

            if (paginationLimit > 0)
                paginated = paginated.Take((int)paginationLimit);

            return paginated.ToList();
        }

        static List<ReplicationSourceRow> ReadSources(
            uint orgId, RepId repId,
            IFindCondition<ReplicationSourceRow> condition,
            StorageFiles storageFiles)
        {
            // The sources file comes from a Get call, unlike the log file below, which comes from
            // a TryGet call that can return null.
            return LockedRowFile<ReplicationSourceRow>.Read(
                condition,
                storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId),
                ReplicationSourceReader.Read,
                ReplicationSourceReader.IsLive);
        }

        static List<ReplicationLogRow> ReadLogs(
            uint orgId, RepId repId,
            IFindCondition<ReplicationLogRow> condition,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile logFile =
                storageFiles.TryGetRepositoryReplicationLogFile(orgId, repId);

            // A repository with no log file simply has no logs, so an empty list is returned.
            if (logFile == null)
                return new List<ReplicationLogRow>();

            return RowFile<ReplicationLogRow>.Read(
                condition, logFile, ReplicationLogReader.IsLive);
        }

        static ReplicationSourceInfo ToInfo(ReplicationSourceRow row)
        {
            // Guid is checked before the constructor below, because new Guid(byte[]) throws on
            // null; an empty row gives null even when it has a guid.
            if (row.Guid == null || ReplicationSourceRow.IsEmpty(ref row))
                return null;

            ReplicationSourceInfo info = new ReplicationSourceInfo();
            info.Id = row.Id;
            info.Server = row.Server;
            info.RepositoryName = row.Repository;
            info.GUID = new Guid(row.Guid);
            return info;
        }
    }
}
