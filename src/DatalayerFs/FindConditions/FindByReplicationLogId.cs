/*
 * Filters replication log rows by their integer Id, handing each row's Id to a caller-supplied
 * predicate that alone decides whether the row matches.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationLogId : IFindCondition<ReplicationLogRow>
    {
        internal FindByReplicationLogId(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mCondition(current.Id);
        }

        Func<int, bool> mCondition;
    }
}
