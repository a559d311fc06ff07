/*
 * Filters review comments by owner name. Build turns the name predicate into a set of the
 * repository's seid ids through SeidQuery, once. Matches then tests each row's OwnerId against
 * that set, and if the set is empty, no comment matches.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentOwner : IFindCondition<ReviewCommentRow>
    {
        private readonly HashSet<int> mOwnerIds;

        private FindByReviewCommentOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<ReviewCommentRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByReviewCommentOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }
    }
}
