/*
 * Keeps revision merge rows made through one link realization and of one merge type, both fixed at
 * construction.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Merges of the given type made through one link realization.
    /// </summary>
    internal class FindByRevisionMergeLinkRealizationId : IFindCondition<RevisionMergeRow>
    {
        internal FindByRevisionMergeLinkRealizationId(int linkRealizationId, short type)
        {
            mLinkRealizationId = linkRealizationId;
            mType = type;
        }

        bool IFindCondition<RevisionMergeRow>.Matches(ref RevisionMergeRow current)
        {
            // Both fields must be equal, so a row of the right link realization but of another
            // type is rejected.
            return current.LinkRealizationId == mLinkRealizationId && current.Type == mType;
        }

        readonly int mLinkRealizationId;
        readonly short mType;
    }
}
