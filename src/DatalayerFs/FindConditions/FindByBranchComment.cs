/*
 * Applies a caller-built string test to each branch's comment, fetched from the CommentFinder by
 * the row's Id. The lookup happens on every Matches call, not once at construction, so each tested
 * row costs one comment fetch.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Branches whose comment passes the condition.
    /// </summary>
    internal class FindByBranchComment : IFindCondition<BranchRow>
    {
        internal FindByBranchComment(Func<string, bool> condition, CommentFinder commentFinder)
        {
            mCondition = condition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mCondition(mCommentFinder.GetComment(current.Id));
        }

        readonly Func<string, bool> mCondition;
        readonly CommentFinder mCommentFinder;
    }
}
