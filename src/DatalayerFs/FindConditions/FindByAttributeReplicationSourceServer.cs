/*
 * Turns a server-name predicate into an attribute filter through two lookups. It first finds
 * replication sources whose server matches, then the object ids their replication log entries
 * reference, and wraps those ids in a FindByAttributeIds condition.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByAttributeReplicationSourceServer
    {
        internal static IFindCondition<AttributeRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> serverCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceServer(serverCondition), storageFiles);

            // Depends on the previous step's ids; the log is searched for entries tied to those
            // replication sources.
            HashSet<int> attributeObjectIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds), storageFiles);

            // The whole lookup runs once inside Build, and the returned condition is built from
            // the final id set.
            return new FindByAttributeIds(attributeObjectIds);
        }
    }
}
