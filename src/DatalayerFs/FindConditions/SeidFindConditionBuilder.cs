/*
 * Turns one user query predicate into a filter over SEID rows, choosing the filter by field type.
 * A name goes to FindBySeidNameCondition. The code, group and active cases are lambdas over the
 * row, wrapped in the nested FindBySeidField. Any other field type throws NotSupportedException
 * while the filter is built.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class SeidFindConditionBuilder
    {
        /// <summary>
        /// Maps one user query predicate to a SEID row filter: the name is the row's data, the
        /// code its id.
        /// </summary>
        internal static IFindCondition<SeidRow> BuildFromPredicate(
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.UserName:
                    return new FindBySeidNameCondition(
                        FieldConditionBuilder.BuildStringCondition(predicate));

                case EnumQueryAttributeType.UserCode:
                    Func<int, bool> idCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    // The user code is matched against the row id, so an int condition such as
                    // "equals 5" keeps only the SEID whose id is 5.
                    return new FindBySeidField(row => idCondition(row.Id));

                case EnumQueryAttributeType.UserGroup:
                    // The condition receives the row's IsGroup flag, so a condition that is true
                    // only for true keeps just the group SEIDs.
                    Func<bool, bool> groupCondition = FieldConditionBuilder.BuildBooleanCondition(predicate);
                    return new FindBySeidField(row => groupCondition(row.IsGroup));

                case EnumQueryAttributeType.UserActive:
                    Func<bool, bool> activeCondition = FieldConditionBuilder.BuildBooleanCondition(predicate);
                    return new FindBySeidField(row => activeCondition(row.IsActive));

                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }

        /// <summary>
        /// Lets each field case supply only a row delegate instead of its own filter class.
        /// </summary>
        class FindBySeidField : IFindCondition<SeidRow>
        {
            internal FindBySeidField(Func<SeidRow, bool> condition)
            {
                mCondition = condition;
            }

            bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
            {
                return mCondition(current);
            }

            readonly Func<SeidRow, bool> mCondition;
        }
    }
}
