using System;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Provides factory methods to create <see cref="IFindCondition{T}"/> instances for <see cref="ChangesetRow"/>
    /// based on a given <see cref="Predicate"/>.
    /// </summary>
    internal static class ChangesetFindConditionBuilder
    {
        /// <summary>
        /// Builds a find condition for Changesets based on a given predicate.
        /// </summary>
        /// <param name="orgId">Organization ID.</param>
        /// <param name="repId">Repository ID.</param>
        /// <param name="predicate">Predicate to base the condition on.</param>
        /// <param name="commentFinder">Comment finder instance (cached).</param>
        /// <param name="storageFiles">Local storage files interface.</param>
        /// <returns>Changeset search condition instance.</returns>
        /// <exception cref="NotSupportedException">Thrown when the predicate type disallow finding changesets.</exception>
        internal static IFindCondition<ChangesetRow> BuildFromPredicate(uint orgId, RepId repId, Predicate predicate,
            CommentFinder commentFinder, StorageFiles storageFiles)
        {
            // Each predicate maps to exactly one condition. The id, branch, parent, date, GUID and
            // object id conditions built here apply no state filter of their own. Incomplete rows
            // and shelves pass unless a global condition, such as the one from
            // AddCompletedCsetCondition, is attached.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.AttributeTypeCommon:

                    // Attribute, replication and owner conditions go through Build helpers that
                    // take the organization, repository and storage files, so they can read data
                    // beyond the changeset row.
                    Func<Int32, Boolean> attrTypeIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);

                    return FindByChangesetAttributeType.Build(orgId, repId, attrTypeIdCondition, storageFiles);

                case EnumQueryAttributeType.AttributeValueCommon:

                    Func<String, Boolean> attrValueCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);

                    return FindByChangesetAttributeValue.Build(orgId, repId, attrValueCondition, storageFiles);

                case EnumQueryAttributeType.ChangesetBranch:

                    Func<Int32, Boolean> csetBranchIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);

                    return new FindByChangesetBranchIdCondition(csetBranchIdCondition);

                case EnumQueryAttributeType.ChangesetId:

                    Func<Int32, Boolean> csetIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);

                    return new FindByChangesetIdCondition(csetIdCondition);

                case EnumQueryAttributeType.ChangesetOnlyWithRevisions:

                    // Built only when the predicate is present and enabled, because building it
                    // reads the repository's revisions data file up front.
                    if (BooleanConditionChecker.IsEnabled(predicate))
                    {
                        return FindChangesetOnlyWithRevisions.Build(orgId, repId, storageFiles);
                    }
                    // Condition missing or disabled
                    // Do not add any filtering
                    return new FindTrueCondition<ChangesetRow>();

                case EnumQueryAttributeType.ChangesetParent:

                    Func<Int32, Boolean> csetParentIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);

                    return new FindByChangesetParentIdCondition(csetParentIdCondition);

                case EnumQueryAttributeType.ChangesetReturnParent:

                    // This is a special case handled by the query processor.
                    // For performance, we will first query on the child revisions.
                    // Then use that output as input for this find condition that should
                    // reach the changesets associated to the selected revisions.
                    return new FindTrueCondition<ChangesetRow>();

                // The shared commentFinder keeps its repository blob index cache between rows, so
                // the cache is fetched once per search rather than once per row.
                case EnumQueryAttributeType.Comment:

                    Func<String, Boolean> commentCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);

                    return new FindByChangesetComment(commentCondition, commentFinder);

                // Dates are compared as long values against ChangesetRow.TimeStamp.
                case EnumQueryAttributeType.Date:

                    Func<long, Boolean> csetDateCondition =
                        FieldConditionBuilder.BuildDateCondition(predicate);

                    return new FindByChangesetDateCondition(csetDateCondition);

                case EnumQueryAttributeType.Guid:

                    Func<System.Guid, Boolean> csetGuidCondition =
                        FieldConditionBuilder.BuildGuidCondition(predicate);

                    return new FindByChangesetGuidCondition(csetGuidCondition);

                // Id matches the row's object id (ChangesetRow.Id), not the changeset number that
                // ChangesetId matches.
                case EnumQueryAttributeType.Id:

                    Func<Int32, Boolean> csetObjectIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);

                    return new FindByChangesetObjIdCondition(csetObjectIdCondition);

                case EnumQueryAttributeType.ObjReplicationLogId:

                    return FindByChangesetReplicationLogId.Build(
                        orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                // Replication dates use the same long-based date condition as Date.
                case EnumQueryAttributeType.ObjReplicationSourceDate:

                    return FindByChangesetReplicationLogDate.Build(
                        orgId, repId, FieldConditionBuilder.BuildDateCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceId:

                    return FindByChangesetReplicationSourceId.Build(
                        orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceRepository:

                    return FindByChangesetReplicationSourceRepository.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceServer:

                    return FindByChangesetReplicationSourceServer.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                case EnumQueryAttributeType.Owner:

                    return FindByChangesetOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ChangesetIgnoreHidden:
                    // This is a special case handled by the query processor.
                    return new FindTrueCondition<ChangesetRow>();

                // Any field type not listed ends the build with NotSupportedException naming that
                // field type.
                default:
                    throw new NotSupportedException(String.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }

        /// <summary>
        /// Creates a <see cref="FindOnlyCompleteChangesets"/> condition and attaches it to the given one as a global condition.
        /// </summary>
        /// <param name="findCondition">Find condtion instance to add the <see cref="FindOnlyCompleteChangesets"/> condition to.</param>
        /// <returns>Resulting <see cref="IFindCondition{T}" /> instance.</returns>
        internal static IFindCondition<ChangesetRow> AddCompletedCsetCondition(IFindCondition<ChangesetRow> findCondition)
        {
            // Passing false excludes shelves (branch id -1) and every row whose state is not 1.
            return GenericConditionBuilder<ChangesetRow>.AddGlobalCondition(findCondition,
                new FindOnlyCompleteChangesets(false));
        }

        /// <summary>
        /// Attaches the given global condition instance to the given one.
        /// </summary>
        /// <param name="findCondition">Find condtion instance to add the <see cref="FindByChangesetNotInBranchIdsList"/> condition to.</param>
        /// <param name="notInHiddenCondition">A find changeset condition returning changesets
        /// that do not belong to hidden branches.</param>
        /// <returns>Resulting <see cref="IFindCondition{T}" /> instance.</returns>
        internal static IFindCondition<ChangesetRow> AddNotInHiddenBranchesCondition(IFindCondition<ChangesetRow> findCondition,
            IFindCondition<ChangesetRow> notInHiddenCondition)
        {
            // The caller builds the hidden-branches condition; this method only attaches it as a
            // global condition.
            return GenericConditionBuilder<ChangesetRow>.AddGlobalCondition(findCondition,
                notInHiddenCondition);
        }

        /// <summary>
        /// Finds out if the <see cref="EnumQueryAttributeType.ChangesetReturnParent"/> predicate
        /// is part of the given <see cref="GenericCondition"/>.
        /// </summary>
        /// <param name="genericCondition">Generic condition instance.</param>
        /// <returns>True if the generic condition contains the "return parent" predicate, false oherwise.</returns>
        internal static bool ContainsReturnParentCondition(GenericCondition genericCondition)
        {
            // A predicate that is present but disabled counts as absent.
            Predicate returnParentCondition = PredicateFinder.FindCondition(genericCondition,
                EnumQueryAttributeType.ChangesetReturnParent);

            return returnParentCondition != null && BooleanConditionChecker.IsEnabled(returnParentCondition);
        }

        /// <summary>
        /// True only when the ignore-hidden predicate exists and is enabled. BuildFromPredicate
        /// turns this predicate into a pass-all condition, so this check is how the predicate is
        /// detected.
        /// </summary>
        internal static bool ContainsIgnoreHiddenCondition(GenericCondition genericCondition)
        {
            Predicate ignoreHiddenCondition = PredicateFinder.FindCondition(genericCondition,
                EnumQueryAttributeType.ChangesetIgnoreHidden);

            return ignoreHiddenCondition != null && BooleanConditionChecker.IsEnabled(ignoreHiddenCondition);
        }
    }
}
