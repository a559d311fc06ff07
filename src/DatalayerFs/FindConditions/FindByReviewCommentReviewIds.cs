/*
 * Matches review comment rows whose ReviewId is in a set of ids.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentReviewIds :
        IFindCondition<ReviewCommentRow>
    {
        private readonly HashSet<int> mTargetReviewIds;

        /// <summary>
        /// The set is kept by reference, not copied.
        /// </summary>
        internal FindByReviewCommentReviewIds(HashSet<int> reviewIds)
        {
            mTargetReviewIds = reviewIds;
        }

        /// <summary>
        /// Builds its own set by casting each long to int. Duplicates collapse, so [5, 5, 7] gives
        /// {5, 7}.
        /// </summary>
        internal FindByReviewCommentReviewIds(List<long> reviewIds)
        {
            mTargetReviewIds = new HashSet<int>();
            foreach (long reviewId in reviewIds)
                mTargetReviewIds.Add((int)reviewId);
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow comment)
        {
            return mTargetReviewIds.Contains(comment.ReviewId);
        }
    }
}
