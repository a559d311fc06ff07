/*
 * Turns one query predicate on attribute values into a filter over AttributeRealizationRow,
 * choosing by the predicate's field type. Id and source-object tests are wrapped inline in
 * PredicateCondition lambdas. Date, attribute type, value and owner tests use dedicated condition
 * classes. The value case runs the string test over the repository's values file once and keeps
 * the matching offsets, so each row is then checked by an offset lookup.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal static class AttributeRealizationFindConditionBuilder
    {
        /// <summary>
        /// Maps one query predicate to an attribute realization row filter. Values and owners are
        /// resolved once, while the filter is built: values to their offsets in the values file,
        /// owner names to SEID ids.
        /// </summary>
        internal static IFindCondition<AttributeRealizationRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Id:
                    Func<int, bool> idCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return new PredicateCondition<AttributeRealizationRow>(
                        (ref AttributeRealizationRow r) => idCondition(r.Id));

                case EnumQueryAttributeType.Date:
                    return new FindByAttributeRealizationDate(
                        FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.AttributeType:
                    // AttributeType tests the row's AttributeId with an integer test.
                    return new FindByAttributeRealizationAttrIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.AttributeSrcObj:
                    Func<int, bool> srcCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    // AttributeSrcObj tests SourceObject, the object the value is set on.
                    return new PredicateCondition<AttributeRealizationRow>(
                        (ref AttributeRealizationRow r) => srcCondition(r.SourceObject));

                case EnumQueryAttributeType.AttributeValue:
                    return new FindByAttributeRealizationValue(NameReader.ReadOffsets(
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId)));

                case EnumQueryAttributeType.Owner:
                    return FindByAttributeRealizationOwner.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                default:
                    // Any other field type throws when the filter is built.
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}
