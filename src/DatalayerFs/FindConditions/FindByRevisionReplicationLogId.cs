/*
 * Builds a revision condition from a replication-log id predicate. ReplicationLogQuery first
 * gathers the object ids of log entries whose id satisfies it, and those ids are wrapped in a
 * FindByRevisionIds, which is returned.
 */
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    static class FindByRevisionReplicationLogId
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            var objectIds = ReplicationLogQuery.
                FindObjectIdsForReplicationLogIdCondition(
                    orgId, repId, replicationLogIdCondition, storageFiles);

            return new FindByRevisionIds(objectIds);
        }
    }
}
