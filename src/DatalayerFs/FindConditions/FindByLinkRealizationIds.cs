/*
 * Link realization filter that copies the ids into a hash set once, so each row matches by one
 * lookup on its own object id.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations whose object id is in the set.
    /// </summary>
    internal class FindByLinkRealizationIds : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByLinkRealizationIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Long ids are narrowed to int to compare with the row's int Id; duplicates collapse
            // in the set.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mIds.Contains(current.Id);
        }

        readonly HashSet<int> mIds;
    }
}
