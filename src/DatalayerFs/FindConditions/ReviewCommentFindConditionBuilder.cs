/*
 * Turns one query predicate on review comments into a row condition by switching on the
 * predicate's field type. Each case builds a delegate with FieldConditionBuilder for the field's
 * kind (date, Guid, int or string) and wraps it in the class that reads the matching column.
 * String fields take two paths. Location spec and owner are resolved from storage files into sets
 * of offsets or ids when the condition is built. Comment text is instead fetched row by row
 * through the CommentFinder.
 */
using System;
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReviewCommentFindConditionBuilder
    {
        internal static IFindCondition<ReviewCommentRow>
            BuildFromPredicate(
                uint orgId,
                RepId repId,
                Predicate predicate,
                CommentFinder commentFinder,
                StorageFiles storageFiles)
        {
            // Date and CommentModifiedDate share the date builder but read different columns.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    return new FindByReviewCommentDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.CommentModifiedDate:
                    return new FindByReviewCommentModifiedDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.Guid:
                    return new FindByReviewCommentGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));

                case EnumQueryAttributeType.Id:
                    return new FindByReviewCommentIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Needs orgId, repId and storageFiles because the spec names are read from the
                // repository's review comment specs file before any row is scanned.
                case EnumQueryAttributeType.CommentLocationSpec:
                    var conditions = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByReviewCommentLocationCondition.Build(
                        orgId, repId, conditions, storageFiles);

                case EnumQueryAttributeType.CommentReviewId:
                    return new FindByReviewCommentReviewIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.CommentRevisionId:
                    return new FindByReviewCommentRevisionIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.CommentParentId:
                    return new FindByReviewCommentParentIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // The int delegate here is applied to the comment type's numeric code.
                case EnumQueryAttributeType.CommentType:
                    return new FindByReviewCommentTypeCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.CommentChangesetId:
                    return new FindByReviewCommentChangesetIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.CommentAppliedInChangesetId:
                    return new FindByReviewCommentAppliedInChangesetIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Only this case uses commentFinder; every other case ignores it.
                case EnumQueryAttributeType.Comment:
                    return new FindByReviewCommentComment(
                        FieldConditionBuilder.BuildStringCondition(predicate), commentFinder);

                // Owner names are mapped to seid ids here, once, not per comment.
                case EnumQueryAttributeType.Owner:
                    return FindByReviewCommentOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                // Any field type without a case ends here. For example, ReviewStatus, which only
                // the review builder handles, throws NotSupportedException with the field type in
                // the message.
                default:
                    throw new System.NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}
