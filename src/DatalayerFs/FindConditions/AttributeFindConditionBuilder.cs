/*
 * Turns one query predicate on attributes into a filter over AttributeRow values, choosing the
 * matching logic by the predicate's field type. FieldConditionBuilder first turns the predicate
 * into a typed test on an int, date ticks, a Guid or a string. Plain fields wrap that test in a
 * PredicateCondition lambda that reads the field from each row passed by ref. Name and owner tests
 * run against the names file or SEID data while the filter is built, so the check on each row is
 * only a lookup. Comment tests, by contrast, fetch the comment for every row they test.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal static class AttributeFindConditionBuilder
    {
        /// <summary>
        /// Maps one query predicate to an attribute row filter. Names and owners are resolved
        /// once, while the filter is built: names to their offsets in the names file, owner names
        /// to SEID ids. Comments are read through commentFinder.
        /// </summary>
        internal static IFindCondition<AttributeRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            // A field type with no case reaches the default and throws here, while the filter is
            // built, before any row is read.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Id:
                    Func<int, bool> idCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    // Each case uses its own local name because locals declared in any switch
                    // section share the scope of the whole switch block. The lambda captures the
                    // built test and runs it once per row.
                    return new PredicateCondition<AttributeRow>(
                        (ref AttributeRow r) => idCondition(r.Id));

                case EnumQueryAttributeType.Date:
                    Func<long, bool> dateCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                    return new PredicateCondition<AttributeRow>(
                        (ref AttributeRow r) => dateCondition(r.Timestamp));

                case EnumQueryAttributeType.Guid:
                    Func<Guid, bool> guidCondition = FieldConditionBuilder.BuildGuidCondition(predicate);
                    return new PredicateCondition<AttributeRow>(
                        (ref AttributeRow r) => guidCondition(AttributeRow.GetGuid(ref r)));

                case EnumQueryAttributeType.AttributeEntityName:
                    // The string test runs over this repository's attribute names file now. Rows
                    // then match when their NameOffset is among the returned offsets, so a name
                    // test that matches nothing gives a filter that rejects every row.
                    var nameOffsets = NameReader.ReadOffsets(
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));
                    return new PredicateCondition<AttributeRow>(
                        (ref AttributeRow r) => nameOffsets.Contains(r.NameOffset));

                case EnumQueryAttributeType.Comment:
                    Func<string, bool> commentCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    // The comment is looked up for each row tested, by the row's Id, so this case
                    // costs one commentFinder call per row.
                    return new PredicateCondition<AttributeRow>(
                        (ref AttributeRow r) => commentCondition(commentFinder.GetComment(r.Id)));

                case EnumQueryAttributeType.Owner:
                    var ownerIds = SeidQuery.FindRepositorySeidIdsForName(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
                    return new PredicateCondition<AttributeRow>(
                        (ref AttributeRow r) => ownerIds.Contains(r.OwnerId));

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    return FindByAttributeReplicationSourceServer.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}
