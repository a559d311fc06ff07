/*
 * Turns one query predicate on reviews into a row condition by switching on the predicate's field
 * type. In most cases a FieldConditionBuilder delegate is wrapped in the class that reads the
 * matching review column. The reviewer, title and owner cases instead pass a string delegate to a
 * static Build, together with orgId, repId and storageFiles. For reviewers, that Build resolves
 * the names to a set of review ids before any row is tested.
 */
using System;
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReviewFindConditionBuilder
    {
        internal static IFindCondition<ReviewRow>
            BuildFromPredicate(
                uint orgId,
                RepId repId,
                Predicate predicate,
                StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                // Reviewer names are matched through review user rows, not through a column of the
                // review row itself.
                case EnumQueryAttributeType.ReviewAssignee:
                    return FindByReviewReviewer.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                // Date and ReviewModifiedDate share the date builder but produce different
                // conditions.
                case EnumQueryAttributeType.Date:
                    return new FindByReviewDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.ReviewModifiedDate:
                    return new FindByReviewModifiedDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.Guid:
                    return new FindByReviewGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));

                case EnumQueryAttributeType.Id:
                    return new FindByReviewIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Status, merge request status and merge destination branch are all filtered with
                // int delegates.
                case EnumQueryAttributeType.ReviewStatus:
                    return new FindByReviewStatusCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.ReviewMergeRequestStatus:
                    return new FindByReviewMergeRequestStatusCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.ReviewMergeDestinationBranch:
                    return new FindByReviewMergeDestinationBranchCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Both ReviewTarget and ReviewTargetId build the same condition from the same kind
                // of int delegate.
                case EnumQueryAttributeType.ReviewTarget:
                case EnumQueryAttributeType.ReviewTargetId:
                    return new FindByReviewTargetCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Target type is also filtered with an int predicate.
                case EnumQueryAttributeType.ReviewTargetType:
                    return new FindByReviewTypeCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.ReviewTitle:
                    var conditions = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByReviewTitleCondition.Build(
                        orgId, repId, conditions, storageFiles);

                case EnumQueryAttributeType.Owner:
                    return FindByReviewOwner.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                // Field types with no case, such as Comment or CommentType, throw
                // NotSupportedException naming the field type.
                default:
                    throw new System.NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}
