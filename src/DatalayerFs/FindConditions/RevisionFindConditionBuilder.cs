/*
 * Turns one query predicate into a revision row condition by switching on its field type. Each
 * case first turns the predicate into a typed test through FieldConditionBuilder, picked to fit
 * the field (int, long, string, Guid, date or boolean). It then either wraps that test in a
 * per-row condition or passes it to a Build method that reads repository files or the blob index
 * cache when the condition is built. The helpers below let callers decide whether to add the
 * global not-in-shelve filter and whether the query asks for parent revisions.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.Caches;

namespace DatalayerFs.FindConditions
{
    internal static class RevisionFindConditionBuilder
    {
        /// <summary>
        /// orgId and repId are used only by the Build cases, to find repository files or the
        /// per-repository blob cache, and storageFiles and blobIndexCache also go only to those
        /// cases. Any field type without a case throws NotSupportedException, with the field type
        /// in the message.
        /// </summary>
        internal static IFindCondition<RevisionRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            switch (predicate.FieldType)
            {
                // The attribute type is tested as an int and the attribute value as a string, and
                // both builders receive storageFiles.
                case EnumQueryAttributeType.AttributeTypeCommon:
                    return FindByRevisionAttributeType.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder
                            .BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.AttributeValueCommon:
                    return FindByRevisionAttributeValue.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder
                            .BuildStringCondition(predicate), storageFiles);

                // These two construct the row test directly, so nothing is read until rows are
                // scanned. The changeset test rejects negative ids, and the shelve test negates
                // them before calling the predicate.
                case EnumQueryAttributeType.RevisionChangeset:
                    return new FindByRevisionChangesetIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.RevisionShelve:
                    return new FindByRevisionShelveIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Resolved through changesets: the branch predicate selects changesets first, and
                // revisions then match by their changeset id.
                case EnumQueryAttributeType.RevisionBranch:
                    return FindByRevisionBranch.Build(orgId,
                        repId,
                        FieldConditionBuilder.BuildIntCondition(predicate),
                        storageFiles);

                // Both field types share one test, which also rejects rows whose ChangesetId is
                // negative.
                case EnumQueryAttributeType.RevisionItem:
                case EnumQueryAttributeType.RevisionItemId:
                    return new FindByRevisionItemIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Returns FindTrueCondition instead of a filter built from the predicate;
                // ContainsReturnParentCondition below lets a caller detect that the query names
                // this field.
                case EnumQueryAttributeType.RevisionReturnParent:
                    return new FindTrueCondition<RevisionRow>();

                case EnumQueryAttributeType.Guid:
                    return new FindByRevisionGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));

                case EnumQueryAttributeType.Id:
                    return new FindByRevisionIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.RevisionParent:
                    return new FindByRevisionParentIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Size is the only field here tested as a long.
                case EnumQueryAttributeType.RevisionSize:
                    return new FindByRevisionSizeCondition(
                        FieldConditionBuilder.BuildLongCondition(predicate));

                case EnumQueryAttributeType.RevisionType:
                    return new FindByRevisionTypeCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                // Archived status comes from the blob index cache rather than storage files; this
                // is the only case that uses blobIndexCache.
                case EnumQueryAttributeType.RevisionArchived:
                    return FindByRevisionArchivedCondition.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildBooleanCondition(predicate),
                        blobIndexCache);

                // The owner, replication and date fields are resolved by Build methods that take
                // storageFiles; only the replication source date and Date get date tests.
                case EnumQueryAttributeType.Owner:
                    return FindByRevisionOwner.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationLogId:
                    return FindByRevisionReplicationLogId.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildIntCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceDate:
                    return FindByRevisionReplicationLogDate.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildDateCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceId:
                    return FindByRevisionReplicationSourceId.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildIntCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    return FindByRevisionReplicationSourceRepository.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    return FindByRevisionReplicationSourceServer.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.Date:
                    return FindByRevisionDate.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildDateCondition(predicate),
                        storageFiles);

                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.",
                        predicate.FieldType));
            }
        }

        /// <summary>
        /// Passes FindByRevisionNotInShelve, which accepts only rows with ChangesetId &gt;= 0, to
        /// GenericConditionBuilder.AddGlobalCondition together with the given condition.
        /// </summary>
        internal static IFindCondition<RevisionRow> AddRevisionNotInShelveCondition(
            IFindCondition<RevisionRow> findCondition)
        {
            return GenericConditionBuilder<RevisionRow>.AddGlobalCondition(
                findCondition, new FindByRevisionNotInShelve());
        }

        /// <summary>
        /// Returns true only when the query has neither a RevisionChangeset nor a RevisionShelve
        /// predicate. With a changeset predicate, the per-row test already rejects negative ids.
        /// With a shelve predicate, every matching row has ChangesetId below -1, which
        /// FindByRevisionNotInShelve would reject. Example: a query on RevisionItem alone gives
        /// true.
        /// </summary>
        internal static bool NeedNotInShelveCondition(GenericCondition genericCondition)
        {
            if (PredicateFinder.FindCondition(
                    genericCondition, EnumQueryAttributeType.RevisionChangeset) != null)
                return false;

            return PredicateFinder.FindCondition(
                genericCondition, EnumQueryAttributeType.RevisionShelve) == null;
        }

        /// <summary>
        /// A RevisionReturnParent predicate counts only when BooleanConditionChecker.IsEnabled
        /// accepts it; with no such predicate the result is false.
        /// </summary>
        internal static bool ContainsReturnParentCondition(GenericCondition genericCondition)
        {
            Predicate returnParentCond = PredicateFinder.FindCondition(
                genericCondition, EnumQueryAttributeType.RevisionReturnParent);

            if (returnParentCond == null)
                return false;

            return BooleanConditionChecker.IsEnabled(returnParentCond);
        }
    }
}
