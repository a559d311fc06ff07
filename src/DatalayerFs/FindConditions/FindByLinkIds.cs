/*
 * Link filter that copies the ids into a hash set once, so each row matches by one lookup on its
 * object id.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Links whose object id is in the set.
    /// </summary>
    internal class FindByLinkIds : IFindCondition<LinkRow>
    {
        internal FindByLinkIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByLinkIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Long ids are narrowed to int to compare with the row's int Id; duplicates collapse
            // in the set.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            return mIds.Contains(current.Id);
        }

        readonly HashSet<int> mIds;
    }
}
