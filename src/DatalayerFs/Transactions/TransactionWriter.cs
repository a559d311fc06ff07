/*
 * Stages one transaction's rows, id lists and key/value updates in per-transaction files that
 * TransactionFiles locates from trId. Row writes get an IMemoryMappedStorageFile sized by the
 * number of rows they append, hand it to a type-specific writer and close it. List, pair and
 * update writes instead ask TransactionFiles for a path and pass it to a serializer. Move
 * realizations use a LockedStorageFile opened by path. The class has no fields, so calls share no
 * state except the files themselves.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Utils;

namespace DatalayerFs.Transactions
{
    /// <summary>
    /// Stages rows for one transaction, identified by trId, in that transaction's own files. Most
    /// methods open the file for their object type, hand it to the matching writer and close it in
    /// a finally block, so the file is closed even when the writer throws.
    /// </summary>
    internal static class TransactionWriter
    {
        /// <summary>
        /// Items go to the Item file. A null items list throws NullReferenceException on
        /// items.Count before any file is requested, so nothing is left open.
        /// </summary>
        internal static void WriteItems(
            List<ItemInfo> items,
            List<int> ownerIds,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // The count given here is the number of rows this call appends, items.Count.
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                items.Count, TransactionFiles.ObjectType.Item, trId);
            // The file is obtained before the try. If BuildOrGetTransactedFile throws, there is no
            // file to close and the finally does not run.
            try
            {
                // ownerIds is passed to ItemWriter as given; this method does not compare its
                // length with items.Count.
                ItemWriter.Write(items, ownerIds, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Only the revision infos reach RevisionWriter.WriteRevisionData; unlike items and
        /// changesets, no owner id list is taken here.
        /// </summary>
        internal static void WriteRevisions(
            List<RevisionInfo> revs,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                revs.Count, TransactionFiles.ObjectType.Revision, trId);
            try
            {
                RevisionWriter.WriteRevisionData(revs, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// For three changesets, the file is requested with a count of 3, and ChangesetWriter.Write
        /// gets the same list together with ownerIds.
        /// </summary>
        internal static void WriteChangesets(
            List<ChangesetInfo> changesets, List<int> ownerIds, Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                changesets.Count, TransactionFiles.ObjectType.Changeset, trId);
            try
            {
                ChangesetWriter.Write(changesets, ownerIds, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Branch names arrive as offsets in nameOffsets rather than as strings; both lists go to
        /// BranchWriter unchanged.
        /// </summary>
        internal static void WriteBranches(
            List<BranchInfo> branches,
            List<long> nameOffsets,
            List<int> ownerIds,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // Branches use BuildTransactedFile, not BuildOrGetTransactedFile as most other methods
            // here do; keep that distinction when changing this call.
            IMemoryMappedStorageFile outFile = transactedFiles.BuildTransactedFile(
                branches.Count, TransactionFiles.ObjectType.Branch, trId);
            try
            {
                BranchWriter.WriteBranches(branches, nameOffsets, ownerIds, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Labels are MarkerInfo objects. Their nameOffsets and ownerIds lists are passed through
        /// untouched, as for branches.
        /// </summary>
        internal static void WriteLabels(
            List<MarkerInfo> labels,
            List<long> nameOffsets,
            List<int> ownerIds,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // As with branches, labels go through BuildTransactedFile rather than
            // BuildOrGetTransactedFile.
            IMemoryMappedStorageFile outFile = transactedFiles.BuildTransactedFile(
                labels.Count, TransactionFiles.ObjectType.Label, trId);
            try
            {
                LabelWriter.WriteLabels(labels, nameOffsets, ownerIds, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Handles one attribute per call: a single name offset and owner id, with no lists.
        /// </summary>
        internal static void WriteAttribute(
            AttributeInfo info,
            long nameOffset,
            int ownerId,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // Single-row writers pass a count of 1.
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, TransactionFiles.ObjectType.Attribute, trId);
            try
            {
                AttributeWriter.Write(info, nameOffset, ownerId, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// The caller supplies the realization id and guid. This method creates neither and only
        /// forwards them to the writer, along with the value offset.
        /// </summary>
        internal static void WriteAttributeRealization(
            int id,
            Guid guid,
            int ownerId,
            long timestamp,
            int attributeId,
            int sourceObjectId,
            long valueOffset,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, TransactionFiles.ObjectType.AttributeRealization, trId);
            try
            {
                AttributeRealizationWriter.Write(
                    id, guid, ownerId, timestamp, attributeId, sourceObjectId, valueOffset,
                    outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Unlike WriteAttributeRealization, no guid or value offset comes from the caller. The
        /// writer receives initialId and the whole source object list in one call.
        /// </summary>
        internal static void WriteAttributeRealizationsWithoutValues(
            int initialId,
            int ownerId,
            long timestamp,
            int attributeId,
            List<int> sourceObjectIds,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // One row per source object, so the count is sourceObjectIds.Count; with an empty list
            // the file is still opened and closed.
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                sourceObjectIds.Count, TransactionFiles.ObjectType.AttributeRealization, trId);
            try
            {
                // Every row gets the same value offset, -1; initialId and the other fields are
                // passed on unchanged.
                AttributeRealizationWriter.WriteManyWithSameValueOffset(
                    initialId, ownerId, timestamp, attributeId, sourceObjectIds, -1, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Links use the same shape as attributes: one info object, one name offset and one owner
        /// id per call.
        /// </summary>
        internal static void WriteLink(
            LinkInfo link,
            long nameOffset,
            int ownerId,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, TransactionFiles.ObjectType.Link, trId);
            try
            {
                LinkWriter.Write(link, nameOffset, ownerId, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        internal static void WriteLinkRealization(
            LinkRealizationRow linkReal,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, TransactionFiles.ObjectType.LinkRealization, trId);
            try
            {
                // ref refers to this method's own parameter. Any reassignment the writer makes to
                // it does not reach the caller's variable.
                LinkRealizationWriter.Write(ref linkReal, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// revisionmerges is typed as IList, so an array or a List both fit. Its Count sizes the
        /// request.
        /// </summary>
        internal static void WriteRevisionMerges(
            IList<RevisionMergeData> revisionmerges,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // Like branches and labels, revision merges use BuildTransactedFile.
            IMemoryMappedStorageFile outFile = transactedFiles.BuildTransactedFile(
                revisionmerges.Count, TransactionFiles.ObjectType.RevisionMerge, trId);
            try
            {
                RevisionMergeWriter.Write(revisionmerges, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// The parameter order differs from WriteReviewUser and WriteReviewComment: here
        /// transactedFiles comes before trId.
        /// </summary>
        internal static void WriteReview(
            ReviewRow review,
            TransactionFiles transactedFiles,
            Guid trId,
            TransactionFiles.ObjectType type)
        {
            // The object type comes from the caller, so the same row shape can be staged in
            // whichever transacted file the caller picks.
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, type, trId);
            try
            {
                ReviewWriter.Write(ref review, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Same call shape as WriteReview, except that trId comes before transactedFiles.
        /// </summary>
        internal static void WriteReviewUser(
            ReviewUserRow user, Guid trId, TransactionFiles transactedFiles,
            TransactionFiles.ObjectType type)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, type, trId);
            try
            {
                ReviewUserWriter.Write(ref user, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// As in WriteReview, type chooses the transacted file, and the count is 1 because a single
        /// comment row is written.
        /// </summary>
        internal static void WriteReviewComment(
            ReviewCommentRow reviewComment,
            Guid trId,
            TransactionFiles transactedFiles,
            TransactionFiles.ObjectType type)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, type, trId);
            try
            {
                ReviewCommentWriter.Write(ref reviewComment, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Replication logs are written one row per call and always use the ReplicationLog object
        /// type.
        /// </summary>
        internal static void WriteReplicationLog(
            ReplicationLogRow replLog,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, TransactionFiles.ObjectType.ReplicationLog, trId);
            try
            {
                ReplicationLogWriter.Write(ref replLog, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        internal static void WriteMoveRealization(
            MoveRealizationRow moveRealization,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // Move realizations do not go through BuildOrGetTransactedFile. The file is located by
            // path and created on the first write of the transaction; later writes reuse it.
            string outFilePath = transactedFiles.GetTransactedMoveRealizationsFilePath(trId);

            if (!System.IO.File.Exists(outFilePath))
                LockedStorageFile.Create(outFilePath, 1);

            // The same argument, 1, is passed to Create and to Build. The built LockedStorageFile
            // goes straight to MoveRealizationWriter.
            LockedStorageFile transactedFile = LockedStorageFile.Build(
                outFilePath, 1, SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            MoveRealizationWriter.Write(moveRealization, transactedFile);
        }

        internal static void WriteReferencesToFix(
            List<int> ids,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // Reference ids go through ReferenceIdsSerializer straight to a path, with no
            // memory-mapped file to open or close.
            string outFilePath = transactedFiles.GetTransactedFixedReferencesFilePath(trId);

            ReferenceIdsSerializer.Serialize(ids, outFilePath);
        }

        /// <summary>
        /// The number of DataObjectBase references sizes the Reference file. An empty list still
        /// opens and closes it.
        /// </summary>
        internal static void WriteReferences(
            List<DataObjectBase> references,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                references.Count, TransactionFiles.ObjectType.Reference, trId);
            try
            {
                ReferenceWriter.Write(references, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// aclRow is taken by ref and forwarded by ref, so AclWriter.Write works on the caller's
        /// own variable.
        /// </summary>
        internal static void WriteAcl(
            ref AclRow aclRow,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                1, TransactionFiles.ObjectType.Acl, trId);
            try
            {
                AclWriter.Write(ref aclRow, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// aclId and newObjectIds are single ints shared by the whole call, while aclEntries and
        /// seidIds are arrays. Only aclEntries.Length sizes the file, and a null aclEntries throws
        /// before the file is requested.
        /// </summary>
        internal static void WriteAclEntries(
            int aclId,
            int newObjectIds,
            AclEntry[] aclEntries,
            int[] seidIds,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                aclEntries.Length, TransactionFiles.ObjectType.AclEntry, trId);
            try
            {
                AclEntryWriter.Write(aclId, newObjectIds, aclEntries, seidIds, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// Same as WriteAclEntries but without a seidIds array. The count is
        /// aclInheritanceEntries.Length.
        /// </summary>
        internal static void WriteAclInheritanceEntries(
            int aclId,
            int newObjectIds,
            AclInheritanceEntry[] aclInheritanceEntries,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile outFile = transactedFiles.BuildOrGetTransactedFile(
                aclInheritanceEntries.Length,
                TransactionFiles.ObjectType.AclInheritanceEntry,
                trId);
            try
            {
                AclInheritanceEntryWriter.Write(
                    aclId, newObjectIds, aclInheritanceEntries, outFile);
            }
            finally
            {
                outFile.Close();
            }
        }

        internal static void WriteAclUpdate(
            int aclId,
            int creatorId,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // ACL updates, branch heads and completed changesets are each stored as key/value
            // pairs in their own per-transaction file.
            string filePath = transactedFiles.GetTransactedAclUpdatesFilePath(trId);
            // One pair per call, with aclId as the key and creatorId as the value.
            KeyValuePairSerializer.Serialize(aclId, creatorId, filePath);
        }

        /// <summary>
        /// Parent revision ids are stored as a plain id list, like WriteReferencesToFix, but at the
        /// revision-references path.
        /// </summary>
        internal static void WriteParentRevReferencesToFix(
            List<int> revIds,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            string outFilePath = transactedFiles.GetTransactedRevisionReferencesFilePath(trId);

            ReferenceIdsSerializer.Serialize(revIds, outFilePath);
        }

        internal static void WriteParentChangesetReferencesToFix(
            Dictionary<int,int> csetsIds,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            string outFilePath = transactedFiles.GetTransactedChangesetReferencesFilePath(trId);

            // The dictionary is serialized as a whole. Its keys are already unique, so no
            // duplicate check is needed here, unlike WriteLabeledCsetsToUpdate.
            KeyValuePairSerializer.Serialize(csetsIds, outFilePath);
        }

        internal static void WriteBranchHeadUpdate(
            int brId, int csetId,
            Guid trId, TransactionFiles transactedFiles)
        {
            string filePath = transactedFiles.GetTransactedBranchHeadsFilePath(trId);
            // brId is the key and csetId the value. Branch 7 with head changeset 42, for example,
            // is stored as the pair 7 to 42.
            KeyValuePairSerializer.Serialize(brId, csetId, filePath);
        }

        internal static void WriteChangesetAsComplete(
            int csetObjId,
            int rootRevId,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            string filePath = transactedFiles.GetTransactedChangesetAsCompleteFilePath(trId);
            // csetObjId is the key and rootRevId the value, matching the order used by the other
            // pair writers.
            KeyValuePairSerializer.Serialize(csetObjId, rootRevId, filePath);
        }

        /// <summary>
        /// For labels {LabelId 3, ChangesetId 10} and {LabelId 4, ChangesetId 12}, the dictionary
        /// becomes {3: 10, 4: 12} and is serialized as one set of pairs.
        /// </summary>
        internal static void WriteLabeledCsetsToUpdate(
            IList<LabeledCset> labeledCsets,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // Dictionary.Add throws ArgumentException on a repeated LabelId. This happens before
            // Serialize, so nothing is written for that call.
            Dictionary<int, int> labeledCsetsIds = new Dictionary<int, int>();

            // The explicit (int) casts make both the key and the value int, whatever types LabelId
            // and ChangesetId have.
            foreach (LabeledCset labeledCset in labeledCsets)
                labeledCsetsIds.Add((int)labeledCset.LabelId, (int)labeledCset.ChangesetId);

            string filePath = transactedFiles.GetTransactedLabeledCsetsToUpdate(trId);
            // An empty labeledCsets list still reaches Serialize, with an empty dictionary.
            KeyValuePairSerializer.Serialize(labeledCsetsIds, filePath);
        }

        internal static void WriteAttributeRealizationUpdate(
            int id,
            long valueOffset,
            long utcTimeTicks,
            Guid trId,
            TransactionFiles transactedFiles)
        {
            // The id, value offset and UTC ticks of an attribute value update are stored together
            // in one serializer call.
            string filePath = transactedFiles.GetTransactedAttributeRealizationUpdate(trId);

            // utcTimeTicks is passed on as a raw long, so the caller must supply it already
            // expressed in ticks.
            AttributeRealizationUpdateSerializer.Serialize(id, valueOffset, utcTimeTicks, filePath);
        }
    }
}
