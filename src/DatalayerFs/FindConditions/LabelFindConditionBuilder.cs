/*
 * Builds the label-row test for one predicate of a label query, chosen by the predicate's field
 * type. Each case first asks FieldConditionBuilder for a delegate typed to the field's values:
 * int, date ticks, string or Guid. It then wraps that delegate in a label-specific condition. Some
 * conditions are created directly; others go through a static Build that also receives orgId,
 * repId and storageFiles. Bad operators surface from FieldConditionBuilder, and a field type with
 * no case throws NotSupportedException.
 */
using System;
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class LabelFindConditionBuilder
    {
        /// <summary>
        /// commentFinder is used only by the Comment case; orgId, repId and storageFiles are used
        /// only by the cases that call a static Build.
        /// </summary>
        internal static IFindCondition<LabelRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                // The attribute type is tested as an int and the attribute value as a string, so
                // LIKE works on values but throws NotSupportedException on types.
                case EnumQueryAttributeType.AttributeTypeCommon:
                {
                    System.Func<int, bool> condition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByLabelAttributeType.Build(orgId, repId, condition, storageFiles);
                }

                case EnumQueryAttributeType.AttributeValueCommon:
                {
                    System.Func<string, bool> condition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByLabelAttributeValue.Build(orgId, repId, condition, storageFiles);
                }

                // The label date is tested in ticks against the predicate's DateTime, through
                // BuildDateCondition.
                case EnumQueryAttributeType.Date:
                {
                    System.Func<long, bool> condition = FieldConditionBuilder.BuildDateCondition(predicate);
                    return new FindByLabelDate(condition);
                }

                // Guid fields accept LIKE against the GUID text as well as the ordering operators.
                case EnumQueryAttributeType.Guid:
                {
                    System.Func<System.Guid, bool> condition = FieldConditionBuilder.BuildGuidCondition(predicate);
                    return new FindByLabelGuid(condition);
                }

                // Ids use the int builder, whose Convert.ToInt32 throws OverflowException for
                // values outside the int range.
                case EnumQueryAttributeType.Id:
                    {
                        System.Func<int, bool> condition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByLabelIdCondition(condition);
                    }

                case EnumQueryAttributeType.MarkerName:
                {
                    System.Func<string, bool> condition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByLabelNameCondition.Build(orgId, repId, condition, storageFiles);
                }

                // The branch field uses the int builder, so string operators such as LIKE throw
                // NotSupportedException here.
                case EnumQueryAttributeType.MarkerBranch:
                {
                    System.Func<int, bool> condition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByLabelBranch.Build(orgId, repId, condition, storageFiles);
                }

                case EnumQueryAttributeType.MarkerChangeset:
                    {
                        System.Func<int, bool> condition = FieldConditionBuilder.BuildIntCondition(predicate);
                        return new FindByLabelChangesetCondition(condition);
                    }

                // Comments use the string builder, so LIKE and ILIKE apply; for example, %release%
                // becomes a contains test.
                case EnumQueryAttributeType.Comment:
                {
                    System.Func<string, bool> condition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindByLabelComment(condition, commentFinder);
                }

                case EnumQueryAttributeType.ObjReplicationLogId:
                {
                    System.Func<int, bool> condition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByLabelReplicationLogId.Build(orgId, repId, condition, storageFiles);
                }

                // The replication source date is also tested in ticks, but through a static Build
                // that receives the storage arguments.
                case EnumQueryAttributeType.ObjReplicationSourceDate:
                {
                    System.Func<long, bool> condition = FieldConditionBuilder.BuildDateCondition(predicate);
                    return FindByLabelReplicationLogDate.Build(orgId, repId, condition, storageFiles);
                }

                case EnumQueryAttributeType.ObjReplicationSourceId:
                {
                    System.Func<int, bool> condition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByLabelReplicationSourceId.Build(orgId, repId, condition, storageFiles);
                }

                // Repository, server and owner are strings, so they support LIKE and ILIKE
                // patterns.
                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                {
                    System.Func<string, bool> condition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByLabelReplicationSourceRepository.Build(orgId, repId, condition, storageFiles);
                }

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                {
                    System.Func<string, bool> condition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByLabelReplicationSourceServer.Build(orgId, repId, condition, storageFiles);
                }

                case EnumQueryAttributeType.Owner:
                    {
                        System.Func<string, bool> condition = FieldConditionBuilder.BuildStringCondition(predicate);
                        return FindByLabelOwner.Build(orgId, repId, condition, storageFiles);
                    }

                // Any other field type throws NotSupportedException naming that type.
                default:
                    throw new System.NotSupportedException(
                        string.Format("The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}
