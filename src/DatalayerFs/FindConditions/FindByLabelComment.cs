/*
 * Label filter that fetches each row's comment by label id through the comment finder given at
 * construction, and passes that text to the predicate.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels whose comment passes the condition.
    /// </summary>
    internal class FindByLabelComment : IFindCondition<LabelRow>
    {
        internal FindByLabelComment(Func<string, bool> condition, CommentFinder commentFinder)
        {
            mCondition = condition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // Unlike the set-based label filters, this makes a comment lookup for every row it
            // tests.
            return mCondition(mCommentFinder.GetComment(current.Id));
        }

        readonly Func<string, bool> mCondition;
        readonly CommentFinder mCommentFinder;
    }
}
