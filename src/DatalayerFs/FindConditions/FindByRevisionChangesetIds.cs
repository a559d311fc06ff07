/*
 * Filters revision rows by changeset: a row matches when its ChangesetId is in the set given at
 * construction.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionChangesetIds : IFindCondition<RevisionRow>
    {
        internal FindByRevisionChangesetIds(HashSet<int> changesetIds)
        {
            // Only the reference is stored, so any change the caller makes to the set later
            // changes what matches.
            mTargetCsetIds = changesetIds;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mTargetCsetIds.Contains(current.ChangesetId);
        }

        HashSet<int> mTargetCsetIds;
    }
}
