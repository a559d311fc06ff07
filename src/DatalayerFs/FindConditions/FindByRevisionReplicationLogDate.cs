/*
 * Builds a revision condition from a replication-log date predicate over long values.
 * ReplicationLogQuery first collects the object ids of log entries whose date satisfies it, and
 * the returned condition is a FindByRevisionIds made from those ids.
 */
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionReplicationLogDate
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            var objectIds = ReplicationLogQuery.
                FindObjectIdsForReplicationLogDateCondition(
                    orgId, repId, replicationLogDateCondition, storageFiles);

            return new FindByRevisionIds(objectIds);
        }
    }
}
