/*
 * Maps one query predicate to a condition on move realization rows, choosing by the predicate's
 * field type. Date, source revision and item id predicates become direct field filters. Branch,
 * changeset and owner predicates are resolved against repository storage through the Build
 * helpers, which is why orgId, repId and storageFiles are passed. AddRemoveRealizationCondition
 * joins any condition with FindByMoveRealizationForRemove through
 * GenericConditionBuilder.AddGlobalCondition.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class RemovedFindConditionBuilder
    {
        internal static IFindCondition<MoveRealizationRow> BuildFromPredicate(uint orgId, RepId repId, Predicate predicate, StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    return new FindByMoveRealizationDateCondition(FieldConditionBuilder.BuildDateCondition(predicate));
                case EnumQueryAttributeType.MoveSrcDirRev:
                    return new FindByMoveRealizationSrcRev(FieldConditionBuilder.BuildIntCondition(predicate));
                // The revision branch and move source branch attributes are both answered by the
                // same source-branch filter; the changeset and item pairs below work the same way.
                case EnumQueryAttributeType.RevisionBranch:
                case EnumQueryAttributeType.MoveSrcBranch:
                    return FindByMoveRealizationSrcBranch.Build(orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);
                case EnumQueryAttributeType.RevisionChangeset:
                case EnumQueryAttributeType.MoveSrcChangeset:
                    return FindByMoveRealizationSrcChangeset.Build(orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);
                case EnumQueryAttributeType.RevisionItem:
                case EnumQueryAttributeType.RevisionItemId:
                    return new FindByMoveRealizationItemId(FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.Owner:
                    return FindByMoveRealizationOwner.Build(orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                // Field types without a case here throw NotSupportedException instead of matching
                // every row.
                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }

        internal static IFindCondition<MoveRealizationRow> AddRemoveRealizationCondition(
            IFindCondition<MoveRealizationRow> findCondition)
        {
            return GenericConditionBuilder<MoveRealizationRow>.AddGlobalCondition(
                findCondition,
                new FindByMoveRealizationForRemove());
        }
    }
}
