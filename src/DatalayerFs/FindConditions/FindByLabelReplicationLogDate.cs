using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the labels brought by the replication logs whose date passes the condition.
    /// </summary>
    internal static class FindByLabelReplicationLogDate
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> ids = ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                orgId, repId, replicationLogDateCondition, storageFiles);

            return new FindByLabelIds(ids);
        }
    }
}
