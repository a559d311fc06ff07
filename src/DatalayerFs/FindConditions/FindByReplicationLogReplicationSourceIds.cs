/*
 * Keeps replication log rows whose ReplicationSourceId is in an id set. The set is assigned by
 * reference rather than copied, so changes made to it after construction affect later matches.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationLogReplicationSourceIds : IFindCondition<ReplicationLogRow>
    {
        internal FindByReplicationLogReplicationSourceIds(HashSet<int> replicationSourceIds)
        {
            mReplicationSourceIds = replicationSourceIds;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mReplicationSourceIds.Contains(current.ReplicationSourceId);
        }

        private HashSet<int> mReplicationSourceIds;
    }
}
