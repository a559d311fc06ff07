/*
 * Turns one query predicate into a filter over secured path rows, choosing the filter by the
 * predicate's field type. Each field condition comes from FieldConditionBuilder. It is wrapped
 * either in a dedicated filter class or in the nested FindBySecuredPathField, which applies a
 * delegate to the whole row. An unsupported field type throws NotSupportedException when the
 * filter is built, before any row is read.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class SecuredPathFindConditionBuilder
    {
        /// <summary>
        /// Maps one query predicate to a secured path row filter. Owner conditions read the
        /// repository's SEIDs while the filter is built, not per row.
        /// </summary>
        internal static IFindCondition<SecuredPathRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Id:
                    return new FindBySecuredPathIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.Date:
                    return new FindBySecuredPathDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.Owner:
                    return FindBySecuredPathOwner.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                // The path and tag cases share one wrapper. Each captures its own string condition
                // in a lambda that reads only the matching row field.
                case EnumQueryAttributeType.SecuredPath:
                    Func<string, bool> pathCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindBySecuredPathField(row => pathCondition(row.Path));

                case EnumQueryAttributeType.SecuredPathTag:
                    Func<string, bool> tagCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindBySecuredPathField(row => tagCondition(row.Tag));

                default:
                    // The message names the field type, so the failing attribute can be seen in
                    // the exception.
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }

        /// <summary>
        /// Adapts a row delegate to IFindCondition, so the field cases that have no dedicated
        /// filter class need no class of their own.
        /// </summary>
        class FindBySecuredPathField : IFindCondition<SecuredPathRow>
        {
            internal FindBySecuredPathField(Func<SecuredPathRow, bool> condition)
            {
                mCondition = condition;
            }

            bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
            {
                return mCondition(current);
            }

            readonly Func<SecuredPathRow, bool> mCondition;
        }
    }
}
