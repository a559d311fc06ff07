/*
 * Finds revisions replicated from sources whose server passes a predicate, with both lookups done
 * eagerly when Build runs.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionReplicationSourceServer
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> serverCondition,
            StorageFiles storageFiles)
        {
            // Step one reads the replication source rows and keeps the ids of those whose server
            // value satisfies the predicate.
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.
                FindReplicationSourceIds(orgId, repId,
                    new FindByReplicationSourceServer(serverCondition),
                    storageFiles);

            // Step two maps those source ids, through the replication log, to the ids of the
            // objects replicated from them.
            HashSet<int> replicatedIds = ReplicationLogQuery.
                FindObjectIdsForReplicationLogCondition(orgId, repId,
                    new FindByReplicationLogReplicationSourceIds(replicationSourceIds),
                    storageFiles);

            return new FindByRevisionIds(replicatedIds);
        }
    }
}
