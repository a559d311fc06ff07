using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the branches brought by the replication logs whose date passes the condition.
    /// </summary>
    internal static class FindByBranchReplicationLogDate
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> ids = ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                orgId, repId, replicationLogDateCondition, storageFiles);

            return new FindByBranchIds(ids);
        }
    }
}
