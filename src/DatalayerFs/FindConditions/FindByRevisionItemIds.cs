/*
 * Keeps revision rows whose item id is in a set built once at construction, so each row costs one
 * hash lookup.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Revisions of the items of the set.
    /// </summary>
    internal class FindByRevisionItemIds : IFindCondition<RevisionRow>
    {
        internal FindByRevisionItemIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByRevisionItemIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Each long is cast to int to fill the same set that the int constructor fills;
            // repeated ids collapse into one entry.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mIds.Contains(current.ItemId);
        }

        readonly HashSet<int> mIds;
    }
}
