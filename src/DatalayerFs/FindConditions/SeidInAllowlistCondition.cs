/*
 * Matches access token allowlist rows whose SeidId is in a given set, with one hash lookup per
 * row.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class SeidInAllowlistCondition : IFindCondition<AccessTokenAllowlistRow>
    {
        internal SeidInAllowlistCondition(
            HashSet<int> seidIds)
        {
            // The caller's set is stored by reference, so later changes to it affect matching.
            mSeidIds = seidIds;
        }

        bool IFindCondition<AccessTokenAllowlistRow>.Matches(
            ref AccessTokenAllowlistRow current)
        {
            return mSeidIds.Contains(current.SeidId);
        }

        readonly HashSet<int> mSeidIds;
    }
}
