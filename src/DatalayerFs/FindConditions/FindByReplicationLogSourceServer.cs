/*
 * Turns a predicate on source server names into a condition on replication log rows: it first
 * resolves which replication source ids match, then builds a log condition over that id set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByReplicationLogSourceServer
    {
        internal static IFindCondition<ReplicationLogRow> Build(
            uint orgId, RepId repId,
            Func<string, bool> serverCondition, StorageFiles storageFiles)
        {
            // The matching ids are queried once, when Build runs, for this organization and
            // repository.
            HashSet<int> ids = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceServer(serverCondition), storageFiles);

            return new FindByReplicationLogReplicationSourceIds(ids);
        }
    }
}
