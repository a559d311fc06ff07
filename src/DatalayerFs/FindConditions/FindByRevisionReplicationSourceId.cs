/*
 * Finds revisions replicated from sources whose id passes a predicate, by chaining two lookups.
 * First, replication source rows that match the id predicate give a set of source ids. Next,
 * replication log entries for those sources give the ids of replicated objects. Finally, that set
 * backs a FindByRevisionIds condition.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionReplicationSourceId
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> sourceIdContidion,
            StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.
                FindReplicationSourceIds(orgId, repId,
                    new FindByReplicationSourceId(sourceIdContidion),
                    storageFiles);

            HashSet<int> replicatedIds = ReplicationLogQuery.
                FindObjectIdsForReplicationLogCondition(orgId, repId,
                    new FindByReplicationLogReplicationSourceIds(replicationSourceIds),
                    storageFiles);

            return new FindByRevisionIds(replicatedIds);
        }
    }
}
