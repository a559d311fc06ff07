/*
 * Matches review comment rows by their text. For each row tested, it fetches the comment through
 * CommentFinder using the row's Id and passes the text to the string predicate, so the text is
 * looked up once per row rather than resolved up front.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentComment : IFindCondition<ReviewCommentRow>
    {
        private readonly Func<string, bool> mCommentCondition;
        private readonly CommentFinder mCommentFinder;

        internal FindByReviewCommentComment(
            Func<string, bool> commentCondition,
            CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mCommentCondition.Invoke(mCommentFinder.GetComment(current.Id));
        }
    }
}
