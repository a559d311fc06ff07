/*
 * Copies branch, owner and time from changeset rows onto revisions. It collects the changeset
 * numbers of the revisions, reads the matching rows from the changesets file, and builds one
 * Fields object for each, keyed by changeset number. It then copies those values onto each
 * revision. The comment variant also reads each changeset's comment by its row Id before copying.
 * Revisions are changed in place, and a revision can be replaced by null in its list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Completes revisions with what they take from their changeset: branch, owner and time (and
    /// the changeset comment, on request).
    /// </summary>
    internal static class RevisionChangesetReader
    {
        internal class Fields
        {
            /// <summary>
            /// Row Id of the changeset, which differs from the changeset number used as the
            /// dictionary key.
            /// </summary>
            internal int ChangesetObjId;
            internal long BranchId;
            internal SEID Owner;
            internal DateTime UtcTimeStamp;
            internal bool bIsComplete;
            internal string Comment;
        }

        /// <summary>
        /// The fields of each changeset, by changeset number.
        /// </summary>
        internal static Dictionary<int, Fields> BuildChangesetInfoFieldsByRevision(
            uint orgId, RepId repId, List<ChangesetRow> changesets, SeidCache seidCache)
        {
            Dictionary<int, Fields> result = new Dictionary<int, Fields>(changesets.Count);
            AddChangesetInfoFieldsByRevision(orgId, repId, changesets, seidCache, result);
            return result;
        }

        internal static void AddChangesetInfoFieldsByRevision(
            uint orgId,
            RepId repId,
            List<ChangesetRow> changesets,
            SeidCache seidCache,
            Dictionary<int, Fields> fieldsByChangeset)
        {
            foreach (ChangesetRow changeset in changesets)
            {
                Fields fields = new Fields();
                fields.ChangesetObjId = changeset.Id;
                fields.BranchId = changeset.BranchId;
                fields.Owner = seidCache.GetRepositorySeid(orgId, repId, changeset.OwnerId);
                // The stored value is taken as ticks; the resulting DateTime has Kind Unspecified.
                fields.UtcTimeStamp = new DateTime(changeset.TimeStamp);
                fields.bIsComplete = changeset.State == (byte)ChangesetRow.ChangesetState.Complete;

                // Assigning through the indexer replaces any entry already there, so when two rows
                // share a changeset number the later one wins.
                fieldsByChangeset[changeset.ChangesetId] = fields;
            }
        }

        /// <summary>
        /// Null entries are skipped. With bLeaveIncompleteAsNull, a revision whose changeset is
        /// missing or not complete becomes null in the list.
        /// </summary>
        internal static void FillChangesetRevisionsFields(
            List<RevisionInfo> revisions, Dictionary<int, Fields> fieldsByChangeset, bool bLeaveIncompleteAsNull)
        {
            for (int i = 0; i < revisions.Count; i++)
            {
                RevisionInfo revision = revisions[i];
                if (revision == null)
                    continue;

                Fields fields;
                // There are three outcomes. If the number is missing, or the changeset is
                // incomplete while bLeaveIncompleteAsNull is set, the revision becomes null. If
                // the number is missing and the flag is clear, the revision is left untouched.
                // Otherwise the revision is filled, which includes incomplete changesets when the
                // flag is clear. Example: with the flag set, changeset 12 in any state other than
                // Complete gives null.
                if (!fieldsByChangeset.TryGetValue((int)revision.Changeset, out fields) ||
                    (bLeaveIncompleteAsNull && !fields.bIsComplete))
                {
                    if (bLeaveIncompleteAsNull)
                        revisions[i] = null;
                    continue;
                }

                revision.BranchId = fields.BranchId;
                revision.Owner = fields.Owner;
                revision.UtcTimeStamp = fields.UtcTimeStamp;

                // Only a comment that was read overwrites the revision's. The plain reader never
                // sets Comment, so it leaves existing comments alone.
                if (fields.Comment != null)
                    revision.Comment = fields.Comment;
            }
        }

        internal static void ReadRevisionChangesetInfo(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revisions,
            IMemoryMappedStorageFile changesetsFile,
            SeidCache seidCache,
            bool bLeaveIncompleteAsNull)
        {
            Dictionary<int, Fields> fields = BuildChangesetInfoFieldsByRevision(
                orgId, repId, ReadChangesets(revisions, changesetsFile), seidCache);

            FillChangesetRevisionsFields(revisions, fields, bLeaveIncompleteAsNull);
        }

        internal static void ReadRevisionChangesetInfoWithComments(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revisions,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> changesets = ReadChangesets(
                revisions, storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<int, Fields> fields = BuildChangesetInfoFieldsByRevision(
                orgId, repId, changesets, seidCache);

            // Object ids are added in the same order as the changesets. The comments are paired
            // back by position, comments[i] with changesets[i].
            List<int> objIds = new List<int>(changesets.Count);
            foreach (ChangesetRow changeset in changesets)
                objIds.Add(changeset.Id);

            List<string> comments = CommentReader.ReadComments(
                orgId, repId, objIds, blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);

            for (int i = 0; i < changesets.Count; i++)
                fields[changesets[i].ChangesetId].Comment = comments[i];

            // Passing false keeps revisions of incomplete or missing changesets instead of nulling
            // them when comments are read.
            FillChangesetRevisionsFields(revisions, fields, false);
        }

        static List<ChangesetRow> ReadChangesets(List<RevisionInfo> revisions, IMemoryMappedStorageFile changesetsFile)
        {
            // A set means revisions that share a changeset cause only one lookup. Null entries are
            // skipped here, as in FillChangesetRevisionsFields.
            HashSet<int> changesetIds = new HashSet<int>();
            foreach (RevisionInfo revision in revisions)
            {
                if (revision != null)
                    changesetIds.Add((int)revision.Changeset);
            }

            return ChangesetReader.Read(new FindByChangesetIdsAnyState(changesetIds), changesetsFile);
        }
    }
}
