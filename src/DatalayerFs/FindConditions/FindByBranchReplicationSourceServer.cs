/*
 * Builds a branch filter from a server test on replication sources. Sources whose server passes
 * the condition give a set of source ids. The replication logs of those sources give object ids,
 * and every branch row is then a lookup in that set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the branches replicated from the sources whose server passes the condition.
    /// </summary>
    internal static class FindByBranchReplicationSourceServer
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> serverCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> srcIds = ReplicationSourceQuery.FindReplicationSourceIds(orgId, repId,
                new FindByReplicationSourceServer(serverCondition), storageFiles);

            // Depends on the source ids found above; both files are read here, once, not per row.
            HashSet<int> ids = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(srcIds), storageFiles);

            return new FindByBranchIds(ids);
        }
    }
}
