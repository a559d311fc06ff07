using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Shelves are changeset rows on branch -1 with their id stored negated: the shelve id field
    /// reads that id, every other field is built as for changesets.
    /// </summary>
    internal static class ShelveFindConditionBuilder
    {
        internal static IFindCondition<ChangesetRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            if (predicate.FieldType == EnumQueryAttributeType.ShelveId)
            {
                return new FindByShelveIdCondition(
                    FieldConditionBuilder.BuildIntCondition(predicate));
            }

            return ChangesetFindConditionBuilder.BuildFromPredicate(
                orgId, repId, predicate, commentFinder, storageFiles);
        }

        /// <summary>
        /// Keeps only shelve rows, whatever the given condition accepts.
        /// </summary>
        internal static IFindCondition<ChangesetRow> AddShelvesCondition(
            IFindCondition<ChangesetRow> findCondition)
        {
            return GenericConditionBuilder<ChangesetRow>.AddGlobalCondition(
                findCondition, new FindOnlyShelves());
        }
    }
}
