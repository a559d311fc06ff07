/*
 * Filters replication log rows by their Timestamp, handing each row's raw long value to a
 * caller-supplied predicate that decides the match.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationLogDate : IFindCondition<ReplicationLogRow>
    {
        internal FindByReplicationLogDate(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        /// <summary>
        /// Explicit interface implementation, so Matches is callable only through IFindCondition.
        /// </summary>
        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mCondition(current.Timestamp);
        }

        Func<long, bool> mCondition;
    }
}
