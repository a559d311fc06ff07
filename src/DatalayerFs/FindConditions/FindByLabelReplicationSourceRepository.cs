/*
 * Builds a label filter from a repository-name test on replication sources. Sources whose
 * repository name passes are found first. Then the object ids recorded by their replication logs
 * become the set that each label row is looked up in.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the labels replicated from the sources whose repository name passes the condition.
    /// </summary>
    internal static class FindByLabelReplicationSourceRepository
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> repositoryNameCondition,
            StorageFiles storageFiles)
        {
            // Same source query as the id and server variants; only the wrapped source-row
            // condition differs.
            HashSet<int> srcIds = ReplicationSourceQuery.FindReplicationSourceIds(orgId, repId,
                new FindByReplicationSourceRepositoryName(repositoryNameCondition), storageFiles);

            HashSet<int> ids = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(srcIds), storageFiles);

            return new FindByLabelIds(ids);
        }
    }
}
