/*
 * Turns one query predicate into a filter over branch rows, and joins a hidden-branch filter to a
 * finished filter. BuildFromPredicate switches on the predicate's field type and gets a typed test
 * (int, string, date or guid) from FieldConditionBuilder. Some cases wrap that test in an object
 * that checks a row field on each call. Others pass it to a Build method that reads the
 * organization's repository files at once and returns a filter over precomputed branch ids or name
 * offsets. TryAddHiddenBranchesCondition is called separately and uses the same storage files to
 * keep or drop hidden branches.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;
using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal static class BranchFindConditionBuilder
    {
        /// <summary>
        /// orgId, repId and storageFiles matter only to cases whose Build reads repository files,
        /// and commentFinder only to the Comment case. For the Build methods in this folder, the
        /// file reads happen during this call, so building can be costly while later per-row
        /// matching is a set lookup. Any field type missing from the switch throws
        /// NotSupportedException naming that type.
        /// </summary>
        internal static IFindCondition<BranchRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.AttributeTypeCommon:
                    {
                        Func<int, bool> attIdCond = FieldConditionBuilder.BuildIntCondition(predicate);
                        return FindByBranchAttributeType.Build(orgId, repId, attIdCond, storageFiles);
                    }

                case EnumQueryAttributeType.AttributeValueCommon:
                    {
                        Func<string, bool> attValueCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                        return FindByBranchAttributeValue.Build(orgId, repId, attValueCondition, storageFiles);
                    }

                case EnumQueryAttributeType.BranchChangesets:
                    {
                        Func<long, bool> csetDateCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                        return FindByBranchChangesetDate.Build(orgId, repId, csetDateCondition, storageFiles);
                    }

                case EnumQueryAttributeType.BranchItem:
                    {
                        Func<int, bool> itemIdCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return FindByBranchItem.Build(orgId, repId, itemIdCondition, storageFiles);
                    }

                case EnumQueryAttributeType.Date:
                    return new FindByBranchDate(FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.Id:
                    {
                        Func<int, bool> brIdCond = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByBranchIdCondition(brIdCond);
                    }

                case EnumQueryAttributeType.BranchName:
                    {
                        Func<string, bool> brNameCond = FieldConditionBuilder.BuildStringCondition(predicate);
                        return FindByBranchName.Build(orgId, repId, brNameCond, storageFiles);
                    }

                // An "=" predicate whose value starts with "list" in any case carries several
                // guids and becomes a set filter. Any other guid predicate becomes a test on a
                // single Guid.
                case EnumQueryAttributeType.Guid:
                    if (FindByBranchGuidList.IsGuidListCondition(predicate))
                        return FindByBranchGuidList.Build(predicate);

                    Func<Guid, bool> brGuidCond = FieldConditionBuilder.BuildGuidCondition(predicate);
                    return new FindByBranchGuidCondition(brGuidCond);

                case EnumQueryAttributeType.Comment:
                    {
                        return new FindByBranchComment(
                            FieldConditionBuilder.BuildStringCondition(predicate),
                            commentFinder);
                    }

                case EnumQueryAttributeType.Owner:
                    return FindByBranchOwner.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.BranchParent:
                    return new FindByBranchParentCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.ObjReplicationLogId:
                    return FindByBranchReplicationLogId.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceDate:
                    return FindByBranchReplicationLogDate.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildDateCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceId:
                    return FindByBranchReplicationSourceId.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    return FindByBranchReplicationSourceRepository.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    return FindByBranchReplicationSourceServer.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.BranchLastChangeset:
                    {
                        Func<int, bool> csetIdCond = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByBranchChangesetIdCondition(csetIdCond);
                    }

                // Matches every row. Hiding is not filtered here but by
                // TryAddHiddenBranchesCondition, which looks up the same predicate in the generic
                // condition.
                case EnumQueryAttributeType.BranchHidden:
                    return new FindTrueCondition<BranchRow>();

                default:
                    throw new NotSupportedException(
                        string.Format("The condition {0} is not supported yet.", predicate.FieldType));
            }
        }

        /// <summary>
        /// Always sets result. Returns false only when the repository has no hidden-branch
        /// attribute and the query asks for only hidden branches, since then nothing can match;
        /// result is the untouched input in that case. Example: no attribute and no hidden
        /// predicate gives result = findCondition and a return of true.
        /// </summary>
        internal static bool TryAddHiddenBranchesCondition(
            uint orgId,
            RepId repId,
            IFindCondition<BranchRow> findCondition,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            out IFindCondition<BranchRow> result)
        {
            IFindCondition<BranchRow> hiddenCondition = FindByHiddenBranch.Build(
                orgId, repId, storageFiles);

            bool containsShowOnlyHiddenBranchesCondition =
                ContainsShowOnlyHiddenBranchesCondition(genericCondition);

            if (hiddenCondition == null)
            {
                result = findCondition;
                return !containsShowOnlyHiddenBranchesCondition;
            }

            // By default the hidden set is negated, so hidden branches are excluded. When the
            // query enables BranchHidden, the set is used as is and only hidden branches are kept.
            if (!containsShowOnlyHiddenBranchesCondition)
                hiddenCondition = new NegatedCondition<BranchRow>(hiddenCondition);

            result = GenericConditionBuilder<BranchRow>.AddGlobalCondition(findCondition, hiddenCondition);
            return true;
        }

        /// <summary>
        /// True only when a BranchHidden predicate exists and BooleanConditionChecker.IsEnabled
        /// reports it enabled; a missing predicate counts as false.
        /// </summary>
        private static bool ContainsShowOnlyHiddenBranchesCondition(GenericCondition genericCondition)
        {
            Predicate hiddenCondition = PredicateFinder.FindCondition(genericCondition,
                EnumQueryAttributeType.BranchHidden);

            return hiddenCondition != null && BooleanConditionChecker.IsEnabled(hiddenCondition);
        }
    }
}
