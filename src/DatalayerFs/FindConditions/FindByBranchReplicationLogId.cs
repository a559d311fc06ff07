using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the branches brought by the replication logs whose id passes the condition.
    /// </summary>
    internal static class FindByBranchReplicationLogId
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> ids = ReplicationLogQuery.FindObjectIdsForReplicationLogIdCondition(
                orgId, repId, replicationLogIdCondition, storageFiles);

            return new FindByBranchIds(ids);
        }
    }
}
