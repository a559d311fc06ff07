/*
 * Filters review rows, matching those whose Id equals the id given at construction.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByReviewId : IFindCondition<ReviewRow>
    {
        public FindByReviewId(int reviewId)
        {
            mTargetId = reviewId;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            // Exact integer equality; no range or ordering is applied.
            return current.Id == mTargetId;
        }

        int mTargetId;
    }
}
