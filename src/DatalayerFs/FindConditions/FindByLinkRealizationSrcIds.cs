/*
 * Link realization filter that copies the source-object ids into a hash set once, so each row
 * matches by one lookup on its SrcId.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations whose source object is in the set.
    /// </summary>
    internal class FindByLinkRealizationSrcIds : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationSrcIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByLinkRealizationSrcIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Long ids are narrowed to int to compare with the row's int SrcId; duplicates
            // collapse in the set.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mIds.Contains(current.SrcId);
        }

        readonly HashSet<int> mIds;
    }
}
