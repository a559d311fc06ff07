/*
 * Filters replication log rows by source repository name in two stages. First, the name predicate
 * runs over the repository's replication source rows to collect the matching source ids. Then that
 * set goes to FindByReplicationLogReplicationSourceIds, which checks each log row's
 * ReplicationSourceId against it.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByReplicationLogSourceRepository
    {
        internal static IFindCondition<ReplicationLogRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> sourceRepNameCondition,
            StorageFiles storageFiles)
        {
            var replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId,
                repId,
                new FindByReplicationSourceRepositoryName(sourceRepNameCondition),
                storageFiles);

            return new FindByReplicationLogReplicationSourceIds(replicationSourceIds);
        }
    }
}
