/*
 * Keeps or drops each replication log row by passing its IsPackageReplication flag through a
 * boolean predicate built from a query; the predicate decides whether true rows, false rows or
 * both pass.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationLogPackageCondition : IFindCondition<ReplicationLogRow>
    {
        internal FindByReplicationLogPackageCondition(Func<bool, bool> packageCondition)
        {
            mPackageCondition = packageCondition;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(
            ref ReplicationLogRow current)
        {
            return mPackageCondition(current.IsPackageReplication);
        }

        private Func<bool, bool> mPackageCondition;
    }
}
