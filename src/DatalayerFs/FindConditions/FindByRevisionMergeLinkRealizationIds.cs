/*
 * Keeps revision merge rows whose link realization id is in a set built once at construction;
 * unlike the single-id filter, it does not test the merge type.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Merges made through the link realizations of the set.
    /// </summary>
    internal class FindByRevisionMergeLinkRealizationIds : IFindCondition<RevisionMergeRow>
    {
        internal FindByRevisionMergeLinkRealizationIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByRevisionMergeLinkRealizationIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Long ids are cast to int to fill the same set the int constructor fills, and
            // repeated ids collapse.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<RevisionMergeRow>.Matches(ref RevisionMergeRow current)
        {
            return mIds.Contains(current.LinkRealizationId);
        }

        readonly HashSet<int> mIds;
    }
}
