using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations whose id, or whose source object, is in the given sets.
    /// </summary>
    internal class FindByLinkRealizationIdsOrSrcIds : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationIdsOrSrcIds(IEnumerable<long> srcIds, IEnumerable<long> ids)
        {
            mSrcIds = new HashSet<long>(srcIds);
            mIds = new HashSet<long>(ids);
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mIds.Contains(current.Id) || mSrcIds.Contains(current.SrcId);
        }

        readonly HashSet<long> mSrcIds;
        readonly HashSet<long> mIds;
    }
}
