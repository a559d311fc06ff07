/*
 * Keeps revision merge rows of one merge type whose destination changeset is in a set copied from
 * the given ids.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Merges of the given type done in the changesets of the set.
    /// </summary>
    internal class FindByRevisionMergeChangesetIds : IFindCondition<RevisionMergeRow>
    {
        internal FindByRevisionMergeChangesetIds(IEnumerable<int> changesetIds, short type)
        {
            mChangesetIds = new HashSet<int>(changesetIds);
            mType = type;
        }

        bool IFindCondition<RevisionMergeRow>.Matches(ref RevisionMergeRow current)
        {
            // The cheap type comparison runs before the hash lookup. An empty changeset set
            // rejects every row, whatever its type.
            return current.Type == mType && mChangesetIds.Contains(current.DestinationChangesetId);
        }

        readonly HashSet<int> mChangesetIds;
        readonly short mType;
    }
}
