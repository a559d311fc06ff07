/*
 * Matches replication source rows whose Server value satisfies a caller-supplied predicate; the
 * string goes to the predicate as stored, so any normalization or comparison rules are up to it.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceServerCondition : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceServerCondition(Func<string, bool> serverCondition)
        {
            mServerCondition = serverCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(ref ReplicationSourceRow current)
        {
            return mServerCondition(current.Server);
        }

        Func<string, bool> mServerCondition;
    }
}
