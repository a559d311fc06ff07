/*
 * Matches review comment rows whose Id equals one fixed value, using a direct equality check with
 * no delegate call.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByReviewCommentId : IFindCondition<ReviewCommentRow>
    {
        private readonly int mTargetId;

        public FindByReviewCommentId(int commentId)
        {
            mTargetId = commentId;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return current.Id == mTargetId;
        }
    }
}
