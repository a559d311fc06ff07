/*
 * Wraps single-field predicates over review comment rows. Each class stores a delegate built
 * elsewhere. Its Matches reads one column of the row passed by ref and calls the delegate on that
 * value, so the delegate holds the comparison and the class only picks the column.
 * FindByReviewCommentChangesetId is the one exception: it compares ChangesetId with a fixed int
 * directly.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Passes the row's long Timestamp to the date delegate unchanged. The delegate must therefore
    /// use the same representation as the stored value.
    /// </summary>
    internal class FindByReviewCommentDateCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<long, bool> mDateCondition;

        internal FindByReviewCommentDateCondition(
            Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mDateCondition.Invoke(current.Timestamp);
        }
    }

    /// <summary>
    /// Same as the date condition but reads ModifiedTimestamp, so creation and modification dates
    /// can be filtered separately.
    /// </summary>
    internal class FindByReviewCommentModifiedDateCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<long, bool> mModifiedDateCondition;

        internal FindByReviewCommentModifiedDateCondition(
            Func<long, bool> modifiedDateCondition)
        {
            mModifiedDateCondition = modifiedDateCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mModifiedDateCondition.Invoke(current.ModifiedTimestamp);
        }
    }

    /// <summary>
    /// The Guid is not read as a plain field: ReviewCommentRow.GetGuid extracts it from the row,
    /// passed by ref, before the delegate is called.
    /// </summary>
    internal class FindByReviewCommentGuidCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<Guid, bool> mGuidCondition;

        internal FindByReviewCommentGuidCondition(Func<Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mGuidCondition.Invoke(ReviewCommentRow.GetGuid(ref current));
        }
    }

    /// <summary>
    /// Applies the int delegate to the comment row's own Id.
    /// </summary>
    internal class FindByReviewCommentIdCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<int, bool> mIdCondition;

        internal FindByReviewCommentIdCondition(Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mIdCondition.Invoke(current.Id);
        }
    }

    /// <summary>
    /// Applies the int delegate to the row's ReviewId.
    /// </summary>
    internal class FindByReviewCommentReviewIdCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<int, bool> mReviewIdCondition;

        internal FindByReviewCommentReviewIdCondition(Func<int, bool> reviewIdCondition)
        {
            mReviewIdCondition = reviewIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mReviewIdCondition.Invoke(current.ReviewId);
        }
    }

    /// <summary>
    /// Applies the int delegate to the row's RevisionId.
    /// </summary>
    internal class FindByReviewCommentRevisionIdCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<int, bool> mRevisionIdCondition;

        internal FindByReviewCommentRevisionIdCondition(Func<int, bool> revisionIdCondition)
        {
            mRevisionIdCondition = revisionIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mRevisionIdCondition.Invoke(current.RevisionId);
        }
    }

    /// <summary>
    /// Reads ParentCommentId, which is the id of another comment, not of a review or repository.
    /// </summary>
    internal class FindByReviewCommentParentIdCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<int, bool> mParentIdCondition;

        internal FindByReviewCommentParentIdCondition(Func<int, bool> parentIdCondition)
        {
            mParentIdCondition = parentIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mParentIdCondition.Invoke(current.ParentCommentId);
        }
    }

    /// <summary>
    /// The row's Type is cast to int before the delegate is called, so the delegate works on the
    /// type's numeric code.
    /// </summary>
    internal class FindByReviewCommentTypeCondition :
        IFindCondition<ReviewCommentRow>
    {
        private Func<int, bool> mTypeCondition;

        internal FindByReviewCommentTypeCondition(Func<int, bool> typeCondition)
        {
            mTypeCondition = typeCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mTypeCondition.Invoke((int)current.Type);
        }
    }

    /// <summary>
    /// Fixed-value counterpart of FindByReviewCommentChangesetIdCondition: plain equality on
    /// ChangesetId with no delegate.
    /// </summary>
    internal class FindByReviewCommentChangesetId : IFindCondition<ReviewCommentRow>
    {
        private readonly int mChangesetId;

        internal FindByReviewCommentChangesetId(int changesetId)
        {
            mChangesetId = changesetId;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return current.ChangesetId == mChangesetId;
        }
    }

    /// <summary>
    /// Applies the int delegate to ChangesetId.
    /// </summary>
    internal class FindByReviewCommentChangesetIdCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<int, bool> mChangesetIdCondition;

        internal FindByReviewCommentChangesetIdCondition(Func<int, bool> changesetIdCondition)
        {
            mChangesetIdCondition = changesetIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mChangesetIdCondition.Invoke(current.ChangesetId);
        }
    }

    /// <summary>
    /// Applies the int delegate to AppliedInChangesetId, which is a separate column from
    /// ChangesetId.
    /// </summary>
    internal class FindByReviewCommentAppliedInChangesetIdCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly Func<int, bool> mAppliedInChangesetIdCondition;

        internal FindByReviewCommentAppliedInChangesetIdCondition(
            Func<int, bool> appliedInChangesetIdCondition)
        {
            mAppliedInChangesetIdCondition = appliedInChangesetIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mAppliedInChangesetIdCondition.Invoke(current.AppliedInChangesetId);
        }
    }
}
