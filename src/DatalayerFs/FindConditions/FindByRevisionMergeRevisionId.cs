/*
 * Keeps revision merge rows of one merge type whose destination revision is in a set of revision
 * ids copied at construction.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Merges of the given type into the revisions of the set.
    /// </summary>
    internal class FindByRevisionMergeRevisionId : IFindCondition<RevisionMergeRow>
    {
        internal FindByRevisionMergeRevisionId(IEnumerable<int> revisionIds, short type)
        {
            mRevisionIds = new HashSet<int>(revisionIds);
            mType = type;
        }

        bool IFindCondition<RevisionMergeRow>.Matches(ref RevisionMergeRow current)
        {
            // The type check runs first, so the hash lookup happens only for rows of the wanted
            // type. An empty id set rejects every row.
            return current.Type == mType && mRevisionIds.Contains(current.DestinationRevisionId);
        }

        readonly HashSet<int> mRevisionIds;
        readonly short mType;
    }
}
