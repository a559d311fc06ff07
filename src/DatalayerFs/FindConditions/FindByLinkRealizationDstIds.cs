/*
 * Link realization filter that copies the destination ids into a hash set once, so each row
 * matches by one lookup on its DstId.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations whose destination object is in the set.
    /// </summary>
    internal class FindByLinkRealizationDstIds : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationDstIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByLinkRealizationDstIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Only the destination end is tested; FindByLinkRealizationSrcIds tests the source
            // end.
            return mIds.Contains(current.DstId);
        }

        readonly HashSet<int> mIds;
    }
}
