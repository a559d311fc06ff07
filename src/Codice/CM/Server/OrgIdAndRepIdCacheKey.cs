/*
 * A cache key pairing an organization id with a repository id, plus a comparer that requires both
 * parts to be equal.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public struct OrgIdAndRepIdCacheKey
    {
        public readonly uint mOrgId;
        public readonly RepId mRepId;

        public OrgIdAndRepIdCacheKey(uint orgId, RepId repId)
        {
            mOrgId = orgId;
            mRepId = repId;
        }
    }

    public class OrgIdAndRepIdCacheKeyEqualityComparer : IEqualityComparer<OrgIdAndRepIdCacheKey>
    {
        bool IEqualityComparer<OrgIdAndRepIdCacheKey>.Equals(OrgIdAndRepIdCacheKey x, OrgIdAndRepIdCacheKey y)
        {
            if (x.mOrgId != y.mOrgId)
                return false;

            return x.mRepId.Equals(y.mRepId);
        }

        int IEqualityComparer<OrgIdAndRepIdCacheKey>.GetHashCode(OrgIdAndRepIdCacheKey obj)
        {
            // The hash uses only the repository id, so keys differing only by organization share a
            // hash code; Equals still tells them apart.
            return obj.mRepId.GetHashCode();
        }
    }
}
