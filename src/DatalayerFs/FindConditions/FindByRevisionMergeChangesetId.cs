/*
 * Keeps revision merge rows whose destination changeset and merge type both equal the values fixed
 * at construction.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Merges of the given type done in one changeset.
    /// </summary>
    internal class FindByRevisionMergeChangesetId : IFindCondition<RevisionMergeRow>
    {
        internal FindByRevisionMergeChangesetId(int changesetId, short type)
        {
            mChangesetId = changesetId;
            mType = type;
        }

        bool IFindCondition<RevisionMergeRow>.Matches(ref RevisionMergeRow current)
        {
            // The changeset is compared first, and && skips the type check when it differs; a row
            // failing either test is rejected.
            return current.DestinationChangesetId == mChangesetId && current.Type == mType;
        }

        readonly int mChangesetId;
        readonly short mType;
    }
}
