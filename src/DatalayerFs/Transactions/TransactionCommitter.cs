/*
 * Applies a finished transaction to a repository's storage files. It appends staged rows or raw
 * bytes, applies staged in-place updates, and deletes each staged file once its contents are
 * written. Commit runs a fixed sequence. The replication log is appended first, and the offset
 * where it landed, together with the mappings file, is passed to the object committers so they can
 * record their new object ids against that offset. Most committers share one pattern: look up the
 * staged file, copy everything past its header onto the end of the storage file through an append
 * pointer, close the staged file in a finally block, then delete it. Committers for rows that
 * carry an ACL id also feed those ids into the AclIdCache, and some report counts to
 * ServerPartialUsage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.Common.Threading;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.Transactions
{
    /// <summary>
    /// Holds no state of its own: every file, cache and id arrives as a parameter, so two commits
    /// share nothing here beyond what those objects share.
    /// </summary>
    internal static class TransactionCommitter
    {
        /// <summary>
        /// Bytes at the start of every staged file that are not row data. Each reader here starts
        /// at this offset and stops at the offset returned by AcquireReadPointer, so the data
        /// length is that end offset minus this value. An end offset of exactly 10 means the staged
        /// file holds no rows.
        /// </summary>
        const int HEADER_SIZE = 10;
        /// <summary>
        /// Stride of one revision row in the staged revisions file. CommitRevisionsData copies a
        /// RevisionRow at each step, so the two must agree. For example, an end offset of 235 holds
        /// (235 - 10) / 75 = 3 rows.
        /// </summary>
        const int REVISION_ROW_SIZE = RevisionRow.StructSize;
        /// <summary>
        /// Threshold in bytes, 104,857,600. A revision is counted only when its Size is strictly
        /// greater, so a row of exactly this size is not counted.
        /// </summary>
        const long FILE_SIZE_100MB = 1024 * 1024 * 100;

        /// <summary>
        /// Callers must pass the transaction id whose staged files TransactionFiles resolves. The
        /// aclIdCache, aclCache, transactedAcls and revisionIndexCache arguments may be null; each
        /// is checked before use, and a null value only skips the cache update.
        /// </summary>
        internal static void Commit(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            AclCache aclCache,
            List<Acl> transactedAcls,
            RevisionIndexCache revisionIndexCache)
        {
            // Must run first because its result feeds every later committer. A result of -1 means
            // no replication log was staged, in which case the mappings file stays null and every
            // committer below skips writing id mappings.
            long repLogHeaderOffset = CommitReplicationLog(orgId, repId, trId, trFiles, storageFiles);
            IMemoryMappedStorageFile repLogMappingsFile = repLogHeaderOffset == -1 ?
                null : storageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId);

            // Runs before CommitRevisions and CommitChangesets, so the parent-reference fixes it
            // applies see the revisions data and changesets files without this transaction's new
            // rows.
            CommitReferences(orgId, repId, trId, trFiles, storageFiles);
            CommitItems(orgId, repId, trId, trFiles, storageFiles, repLogMappingsFile, repLogHeaderOffset);
            // ACL rows and entries are committed before the objects that refer to them by ACL id.
            UpdateAndCommitAcls(orgId, repId, trId, trFiles, storageFiles, aclCache, transactedAcls);
            CommitAttributes(
                orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitLinks(
                orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitAttributeRealizations(
                orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitMoveRealizations(orgId, repId, trId, trFiles, storageFiles, repLogMappingsFile, repLogHeaderOffset);
            // Revisions also go through a separate data file plus index, unlike the plain row
            // appends around it.
            CommitRevisions(
                orgId, repId, trId, trFiles, storageFiles, revisionIndexCache, repLogMappingsFile, repLogHeaderOffset);
            // Revision merges get no replication mappings even when a replication log was staged,
            // because null and -1 are passed down.
            CommitRevisionMerges(orgId, repId, trId, trFiles, storageFiles);
            CommitLinkRealizations(
                orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitBranches(
                orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitChangesets(
                orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitLabels(orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitReviews(orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            CommitReviewUsers(orgId, repId, trId, trFiles, storageFiles);
            CommitReviewComments(
                orgId, repId, trId, trFiles, storageFiles, aclIdCache, repLogMappingsFile, repLogHeaderOffset);
            // The in-place update steps from here on all run after every append step above.
            CommitAttributeRealizationsUpdate(orgId, repId, trId, trFiles, storageFiles);
            CommitReviewsUpdate(orgId, repId, trId, trFiles, storageFiles);
            CommitReviewCommentsUpdate(orgId, repId, trId, trFiles, storageFiles);
            // Staged review user deletions are applied before staged review user updates.
            CommitDeletedReviewUsers(orgId, repId, trId, trFiles, storageFiles);
            CommitReviewUsersUpdate(orgId, repId, trId, trFiles, storageFiles);

            // NOTE: changeset updates (columns appended at the end of file)
            // must be performed after changes to the old changeset columns (label band)
            CommitChangesetAsComplete(orgId, repId, trId, trFiles, storageFiles);
            // Branch heads and labeled changesets are written last, after the branches, changesets
            // and labels they touch have been appended.
            CommitBranchHeads(orgId, repId, trId, trFiles, storageFiles);
            CommitLabeledCsets(orgId, repId, trId, trFiles, storageFiles);
        }

        /// <summary>
        /// Applies staged changes to existing ACLs, appends new ACL rows and entries, and then
        /// refreshes the in-memory ACL cache. The deletes happen before the appends, so staged
        /// entries for an updated ACL replace its stored entries rather than being added to them.
        /// </summary>
        static void UpdateAndCommitAcls(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclCache aclCache,
            List<Acl> transactedAcls)
        {
            string transactedAclUpdatesFile = trFiles.GetTransactedAclUpdatesFilePath(trId);
            if (File.Exists(transactedAclUpdatesFile))
            {
                // Each pair's key identifies the ACL passed to all three calls below, and its
                // value is passed to UpdateCreator. Duplicate keys cannot occur because the pairs
                // come from a dictionary.
                Dictionary<int, int> aclUpdates = KeyValuePairSerializer.Deserialize(transactedAclUpdatesFile);
                IMemoryMappedStorageFile repoAclFile = storageFiles.GetRepositoryAclFile(orgId, repId);
                IMemoryMappedStorageFile repoAclEntryFile = storageFiles.GetRepositoryAclEntryFile(orgId, repId);
                IMemoryMappedStorageFile repoAclInheritanceEntryFile = storageFiles.GetRepositoryAclInheritanceEntryFile(orgId, repId);
                foreach (KeyValuePair<int, int> pair in aclUpdates)
                {
                    AclWriter.UpdateCreator(pair.Key, pair.Value, repoAclFile);
                    AclStore.DeleteAclEntries(pair.Key, repoAclEntryFile);
                    AclStore.DeleteAclInheritedEntries(pair.Key, repoAclInheritanceEntryFile);
                }
            }

            // These three appends run whether or not an update file existed; each one returns
            // quietly when its staged file is missing.
            CommitAcls(orgId, repId, trId, trFiles, storageFiles);
            CommitAclEntries(orgId, repId, trId, trFiles, storageFiles);
            CommitAclInheritanceEntries(orgId, repId, trId, trFiles, storageFiles);

            // Storage is already committed at this point. A missing list or cache only skips the
            // in-memory refresh.
            if (transactedAcls == null || aclCache == null)
                return;

            foreach (Acl acl in transactedAcls)
            {
                aclCache.UpdateRepositoryAcl(orgId, repId, acl);
            }

            // ACL rows are passed a null mappings file and -1, so they are never recorded in the
            // replication log mappings.
            static void CommitAcls(
                uint orgId,
                RepId repId,
                Guid trId,
                TransactionFiles trFiles,
                StorageFiles storageFiles)
            {
                IMemoryMappedStorageFile trFile;
                if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Acl, out trFile))
                    return;

                try
                {
                    CommitObject(
                        trFile,
                        storageFiles.GetRepositoryAclFile(orgId, repId),
                        ObjectStructSize.GetSize(TransactionFiles.ObjectType.Acl),
                        null,
                        -1);
                }
                finally
                {
                    // Closed in finally so the mapping is released even when the copy throws. The
                    // exception still propagates, and the File.Delete below is then skipped,
                    // leaving the staged file on disk.
                    trFile.Close();
                }

                // Deleted only after Close, because the file path must not be removed while the
                // staged file is still open.
                File.Delete(trFile.FilePath);
            }

            static void CommitAclEntries(
                uint orgId,
                RepId repId,
                Guid trId,
                TransactionFiles trFiles,
                StorageFiles storageFiles)
            {
                IMemoryMappedStorageFile trFile;
                if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.AclEntry, out trFile))
                    return;

                try
                {
                    CommitObject(
                        trFile,
                        storageFiles.GetRepositoryAclEntryFile(orgId, repId),
                        ObjectStructSize.GetSize(TransactionFiles.ObjectType.AclEntry),
                        null,
                        -1);
                }
                finally
                {
                    trFile.Close();
                }

                File.Delete(trFile.FilePath);
            }

            static void CommitAclInheritanceEntries(
                uint orgId,
                RepId repId,
                Guid trId,
                TransactionFiles trFiles,
                StorageFiles storageFiles)
            {
                IMemoryMappedStorageFile trFile;
                if (!trFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.AclInheritanceEntry, out trFile))
                {
                    return;
                }

                try
                {
                    CommitObject(
                        trFile,
                        storageFiles.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                        ObjectStructSize.GetSize(TransactionFiles.ObjectType.AclInheritanceEntry),
                        null,
                        -1);
                }
                finally
                {
                    trFile.Close();
                }

                File.Delete(trFile.FilePath);
            }
        }

        /// <summary>
        /// Items use CommitObject, which reads row ids only when a mappings file exists. No ACL ids
        /// are cached for items.
        /// </summary>
        static void CommitItems(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Item, out trFile))
                return;

            try
            {
                CommitObject(
                    trFile,
                    storageFiles.GetRepositoryItemsFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.Item),
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Goes through CommitObjectWithAcl, which always reads the row ids, writes them to the
        /// mappings when a log exists, appends the bytes, and then caches each row's ACL id.
        /// </summary>
        static void CommitAttributes(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Attribute, out trFile))
                return;

            try
            {
                CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryAttributesFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.Attribute),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        static void CommitLinks(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Link, out trFile))
                return;

            try
            {
                CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryLinksFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.Link),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        static void CommitAttributeRealizations(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(
                trId, TransactionFiles.ObjectType.AttributeRealization, out trFile))
            {
                return;
            }

            try
            {
                CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.AttributeRealization),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Plain row append with no replication mappings and no ACL caching.
        /// </summary>
        static void CommitRevisionMerges(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(
                trId, TransactionFiles.ObjectType.RevisionMerge, out trFile))
            {
                return;
            }

            try
            {
                CommitObject(
                    trFile,
                    storageFiles.GetRepositoryRevisionMergesFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.RevisionMerge),
                    null,
                    -1);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Same pattern as attributes, applied to link realizations.
        /// </summary>
        static void CommitLinkRealizations(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(
                trId, TransactionFiles.ObjectType.LinkRealization, out trFile))
            {
                return;
            }

            try
            {
                CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.LinkRealization),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Besides the usual append, reports how many branch rows were added. That count is the
        /// number of rows in the staged file as read by ReadObjectIds.
        /// </summary>
        static void CommitBranches(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Branch, out trFile))
                return;

            int branchesAdded;
            try
            {
                // Assigned inside try. If the commit throws, the exception leaves the method
                // before the count is used.
                branchesAdded = CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryBranchesFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.Branch),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
            // Usage is reported only after the append succeeded and the staged file is gone.
            ServerPartialUsage.AddBranches(orgId, repId, branchesAdded);
        }

        /// <summary>
        /// Same flow as CommitBranches, but the row count is reported as added changesets.
        /// </summary>
        static void CommitChangesets(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Changeset, out trFile))
                return;

            int changesetsAdded;
            try
            {
                changesetsAdded = CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryChangesetsFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.Changeset),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
            // Runs only when the whole append and the delete above succeeded.
            ServerPartialUsage.AddChangesets(orgId, repId, changesetsAdded);
        }

        static void CommitLabels(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Label, out trFile))
                return;

            try
            {
                CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryLabelsFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.Label),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Reviews are appended here. Later changes to existing reviews come from a separate staged
        /// file handled in CommitReviewsUpdate.
        /// </summary>
        static void CommitReviews(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Review, out trFile))
                return;

            try
            {
                CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryReviewsFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.Review),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Review user rows are appended without replication mappings or ACL caching.
        /// </summary>
        static void CommitReviewUsers(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.ReviewUser, out trFile))
                return;

            try
            {
                CommitObject(
                    trFile,
                    storageFiles.GetRepositoryReviewUsersFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.ReviewUser),
                    null,
                    -1);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }


        /// <summary>
        /// Review comments are appended here. Later edits come through CommitReviewCommentsUpdate.
        /// </summary>
        static void CommitReviewComments(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(
                trId, TransactionFiles.ObjectType.ReviewComment, out trFile))
            {
                return;
            }

            try
            {
                CommitObjectWithAcl(
                    orgId,
                    repId,
                    trFile,
                    storageFiles.GetRepositoryReviewCommentsFile(orgId, repId),
                    ObjectStructSize.GetSize(TransactionFiles.ObjectType.ReviewComment),
                    aclIdCache,
                    replLogMappingsFile,
                    replLogOffset);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Appends the staged revision rows to the revisions data file and then writes index
        /// entries. The index receives the ids in the order the rows were appended, contiguously
        /// from revsDataOffset. Usage counts for revisions and for files over the size threshold
        /// are reported at the end.
        /// </summary>
        static void CommitRevisions(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Revision, out trFile))
                return;

            int filesBigger100MBCount;
            List<int> revIds;
            long revsDataOffset;
            IMemoryMappedStorageFile revsDataFile;
            try
            {
                // The data file is fetched inside try so the staged file is closed even if this
                // lookup throws.
                revsDataFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);
                revIds = CommitRevisionsData(
                    trFile, revsDataFile, out revsDataOffset, out filesBigger100MBCount);
            }
            finally
            {
                trFile.Close();
            }

            // Uses the ids already in memory, so the staged file may be closed by this point.
            if (replLogMappingsFile != null)
                CommitReplicatedObjectIds(revIds, replLogOffset, replLogMappingsFile);

            IMemoryMappedStorageFile revsIndexFile =
                storageFiles.GetRepositoryRevisionsIndexFile(orgId, repId);

            // A null index cache means WriteRevisionIndexes gets null and only the index file is
            // updated.
            ThreadSafeCache<int, long> idx = revisionIndexCache == null ? null :
                revisionIndexCache.GetRepositoryCacheToUpdate(orgId, repId);

            RevisionWriter.WriteRevisionIndexes(revIds, revsDataOffset, revsIndexFile, idx);

            // The staged file is deleted only after both the data and the index have been written.
            File.Delete(trFile.FilePath);

            // revIds.Count equals the number of rows copied, since exactly one id is added per
            // row.
            ServerPartialUsage.AddRevisions(orgId, repId, revIds.Count);
            ServerPartialUsage.AddFilesOver100Mb(orgId, repId, filesBigger100MBCount);
        }

        /// <summary>
        /// Unlike CommitBytes, this copies whole RevisionRow structs so that each row's Id and Size
        /// can be read on the way. It returns the ids in file order and outputs the append offset
        /// and the count of oversized files.
        /// </summary>
        static unsafe List<int> CommitRevisionsData(
            IMemoryMappedStorageFile trFile,
            IMemoryMappedStorageFile storageFile,
            out long revsDataOffset,
            out int filesBigger100MBCount)
        {
            filesBigger100MBCount = 0;

            long trFileOffset;
            byte* trPointer = trFile.AcquireReadPointer(out trFileOffset);

            try
            {
                // The staged data length in bytes, which is also the size reserved at the end of
                // the storage file.
                long length = trFileOffset - HEADER_SIZE;
                // Pre-sizes the list to the row count. For an end offset of 10 this is 0 and the
                // loop below never runs.
                List<int> ids = new List<int>((int)(length / REVISION_ROW_SIZE));

                // revsDataOffset is set by this call. The returned pointer is the mapping base, so
                // the offset is added on the next line.
                byte* storagePointer = storageFile.AcquireAppendPointer(length, out revsDataOffset);
                try
                {
                    RevisionRow* storageRecords = (RevisionRow*)(storagePointer + revsDataOffset);
                    for (
                        long sourceOffset = HEADER_SIZE;
                        sourceOffset < trFileOffset;
                        sourceOffset += REVISION_ROW_SIZE)
                    {
                        // Copied into a local first, so Id and Size are read from the same
                        // snapshot that was written to storage.
                        RevisionRow record = *((RevisionRow*)(trPointer + sourceOffset));

                        *storageRecords = record;
                        ++storageRecords;

                        ids.Add(record.Id);

                        // Compared as long against the threshold, so a Size of exactly 104,857,600
                        // is not counted.
                        if (record.Size > FILE_SIZE_100MB)
                            filesBigger100MBCount++;
                    }

                    return ids;
                }
                catch
                {
                    // On failure, zero is passed to ReleaseAppendPointer instead of the reserved
                    // length, and the original exception is rethrown.
                    length = 0;
                    throw;
                }
                finally
                {
                    // Always releases the append pointer. On success it passes the full reserved
                    // length.
                    storageFile.ReleaseAppendPointer(length);
                }
            }
            finally
            {
                // The read pointer is released last, after the storage pointer, whether or not the
                // copy threw.
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Handles four independent staged inputs in order: raw reference bytes appended to the
        /// references file, a list of reference ids passed to ReferenceWriter.Fix, revision ids
        /// whose parent references are fixed in the revisions data file, and changeset id pairs
        /// whose parent references are fixed in the changesets file. Each input is skipped when its
        /// file is absent and deleted after it is applied.
        /// </summary>
        static void CommitReferences(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;
            // No early return here, so the fix-up files below are still applied when no reference
            // bytes were staged.
            if (trFiles.TryGetTransactedFile(trId, TransactionFiles.ObjectType.Reference, out trFile))
            {
                try
                {
                    CommitBytes(trFile, storageFiles.GetRepositoryReferencesFile(orgId, repId));
                }
                finally
                {
                    trFile.Close();
                }

                File.Delete(trFile.FilePath);
            }

            string transactedFile = trFiles.GetTransactedFixedReferencesFilePath(trId);
            if (File.Exists(transactedFile))
            {
                List<int> fixIds = ReferenceIdsSerializer.Deserialize(transactedFile);
                // Runs after the reference bytes are appended, so the references file already
                // holds this transaction's new references.
                ReferenceWriter.Fix(fixIds, storageFiles.GetRepositoryReferencesFile(orgId, repId));
                File.Delete(transactedFile);
            }

            transactedFile = trFiles.GetTransactedRevisionReferencesFilePath(trId);
            if (File.Exists(transactedFile))
            {
                List<int> revIdsToFix = ReferenceIdsSerializer.Deserialize(transactedFile);
                RevisionWriter.FixParentReferences(revIdsToFix, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
                File.Delete(transactedFile);
            }

            transactedFile = trFiles.GetTransactedChangesetReferencesFilePath(trId);
            if (File.Exists(transactedFile))
            {
                // Each key and value pair is handed to FixParentReferences as is. Keys are unique
                // because they come from a dictionary.
                Dictionary<int, int> changesetIdsToFix = KeyValuePairSerializer.Deserialize(transactedFile);
                ChangesetWriter.FixParentReferences(changesetIdsToFix, storageFiles.GetRepositoryChangesetsFile(orgId, repId));
                File.Delete(transactedFile);
            }
        }

        /// <summary>
        /// Row ids are read only when a mappings file exists. The mappings are written before the
        /// bytes are appended, and both reads use the same still-open staged file.
        /// </summary>
        static void CommitObject(
            IMemoryMappedStorageFile trFile,
            IMemoryMappedStorageFile storageFile,
            int objStructSize,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            if (replLogMappingsFile != null)
            {
                List<int> objIds = ReadObjectIds(trFile, objStructSize);
                CommitReplicatedObjectIds(objIds, replLogOffset, replLogMappingsFile);
            }

            CommitBytes(trFile, storageFile);
        }

        /// <summary>
        /// Returns the number of rows committed. That is why ids are read even when no replication
        /// log exists. The staged file is read three times (ids, bytes, ACL ids), so the caller
        /// must keep it open until this returns; each caller closes it in finally.
        /// </summary>
        static int CommitObjectWithAcl(
            uint orgId,
            RepId repId,
            IMemoryMappedStorageFile trFile,
            IMemoryMappedStorageFile storageFile,
            int objStructSize,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile repLogMappingsFile,
            long replLogOffset)
        {
            List<int> objIds = ReadObjectIds(trFile, objStructSize);

            if (repLogMappingsFile != null)
                CommitReplicatedObjectIds(objIds, replLogOffset, repLogMappingsFile);

            CommitBytes(trFile, storageFile);

            // Runs after the append, so the cache is only updated for rows that made it into
            // storage.
            CacheAclIds(orgId, repId, trFile, objStructSize, aclIdCache);

            return objIds.Count;
        }

        /// <summary>
        /// Each pair's key and value are passed to UpdateBranchHead on the branches file. This runs
        /// after CommitBranches and CommitChangesets in Commit.
        /// </summary>
        static void CommitBranchHeads(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string transactedFile = trFiles.GetTransactedBranchHeadsFilePath(trId);
            if (!File.Exists(transactedFile))
                return;

            Dictionary<int, int> defaultHeadBranchesToFix =
                KeyValuePairSerializer.Deserialize(transactedFile);
            IMemoryMappedStorageFile branchesStorageFile =
                storageFiles.GetRepositoryBranchesFile(orgId, repId);
            foreach (KeyValuePair<int, int> pair in defaultHeadBranchesToFix)
            {
                BranchWriter.UpdateBranchHead(pair.Key, pair.Value, branchesStorageFile);
            }
            File.Delete(transactedFile);
        }

        /// <summary>
        /// Each staged pair is passed to UpdateChangesetAsComplete. This runs after the other
        /// changeset changes, as the note in Commit requires.
        /// </summary>
        static void CommitChangesetAsComplete(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string transactedFile = trFiles.GetTransactedChangesetAsCompleteFilePath(trId);
            if (!File.Exists(transactedFile))
                return;

            Dictionary<int, int> completeChangesets = KeyValuePairSerializer.Deserialize(transactedFile);
            IMemoryMappedStorageFile changesetsStorageFile =
                storageFiles.GetRepositoryChangesetsFile(orgId, repId);
            foreach (KeyValuePair<int, int> pair in completeChangesets)
            {
                ChangesetWriter.UpdateChangesetAsComplete(pair.Key, pair.Value, changesetsStorageFile);
            }
            File.Delete(transactedFile);
        }

        /// <summary>
        /// Converts the staged pairs into LabeledCset records, with the key as LabelId and the
        /// value as ChangesetId, and writes them in one batch. Dictionary keys make each label
        /// appear at most once.
        /// </summary>
        static void CommitLabeledCsets(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string transactedFile = trFiles.GetTransactedLabeledCsetsToUpdate(trId);
            if (!File.Exists(transactedFile))
                return;

            Dictionary<int, int> labelChangesetsToFix = KeyValuePairSerializer.Deserialize(transactedFile);

            List<LabeledCset> labelChangesets = new List<LabeledCset>();
            foreach (KeyValuePair<int, int> labelChgeset in labelChangesetsToFix)
            {
                LabeledCset labelChangeset = new LabeledCset();
                labelChangeset.LabelId = labelChgeset.Key;
                labelChangeset.ChangesetId = labelChgeset.Value;
                labelChangesets.Add(labelChangeset);
            }
            LabelWriter.UpdateLabelChangesets(
                labelChangesets, storageFiles.GetRepositoryLabelsFile(orgId, repId));
            File.Delete(transactedFile);
        }

        /// <summary>
        /// Each staged operation rewrites one attribute realization by Id with a new ValueOffset
        /// and UtcTimeTicks. This runs after CommitAttributeRealizations has appended the new rows.
        /// </summary>
        static void CommitAttributeRealizationsUpdate(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string transactedFile = trFiles.GetTransactedAttributeRealizationUpdate(trId);
            if (!File.Exists(transactedFile))
                return;

            IMemoryMappedStorageFile metainfoStorageFile =
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId);

            List<AttributeRealizationUpdateSerializer.UpdateOperation> updateOps =
                AttributeRealizationUpdateSerializer.Deserialize(transactedFile);
            foreach (AttributeRealizationUpdateSerializer.UpdateOperation op in updateOps)
            {
                AttributeRealizationWriter.UpdateAttributeRealization(
                    op.Id, op.ValueOffset, op.UtcTimeTicks, metainfoStorageFile);
            }

            File.Delete(transactedFile);
        }

        /// <summary>
        /// The staged move realizations are not opened through TryGetTransactedFile. The file path
        /// is checked with File.Exists and read through a LockedStorageFile, then written with
        /// MoveRealizationWriter instead of a raw byte copy.
        /// </summary>
        static void CommitMoveRealizations(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            string transactedFile = trFiles.GetTransactedMoveRealizationsFilePath(trId);
            if (!File.Exists(transactedFile))
                return;

            LockedStorageFile lockedFile = LockedStorageFile.Build(
                transactedFile,
                1,
                SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            List<MoveRealizationRow> moveIdsAndData = MoveRealizationReader.ReadAll(lockedFile);

            // Ids are gathered only to write the replication mappings, and they keep the order
            // rows were read in.
            if (replLogMappingsFile != null)
            {
                List<int> moveIds = new List<int>(moveIdsAndData.Count);
                foreach (MoveRealizationRow row in moveIdsAndData)
                {
                    moveIds.Add(row.Id);
                }
                CommitReplicatedObjectIds(moveIds, replLogOffset, replLogMappingsFile);
            }

            MoveRealizationWriter.Write(
                moveIdsAndData, storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId));

            // Deleted only after MoveRealizationWriter.Write has returned.
            File.Delete(transactedFile);
        }

        /// <summary>
        /// Applies each staged review row to the stored reviews through ReviewWriter.Update. The
        /// storage file is looked up before try, so if that lookup throws, the staged file is left
        /// open and not deleted.
        /// </summary>
        static void CommitReviewsUpdate(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;

            if (!trFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.ReviewUpdate, out trFile))
            {
                return;
            }

            IMemoryMappedStorageFile storageFile =
                storageFiles.GetRepositoryReviewsFile(orgId, repId);

            try
            {
                List<ReviewRow> reviewRows = ReviewReader.ReadAll(trFile);

                foreach (ReviewRow reviewRow in reviewRows)
                {
                    // A foreach iteration variable is read-only and cannot be passed by ref, so
                    // each row is copied into a local first.
                    ReviewRow aux = reviewRow;
                    ReviewWriter.Update(ref aux, storageFile);
                }
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Same flow as CommitReviewsUpdate, for review comment rows.
        /// </summary>
        static void CommitReviewCommentsUpdate(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;

            if (!trFiles.TryGetTransactedFile(
                    trId, TransactionFiles.ObjectType.ReviewCommentUpdate, out trFile))
            {
                return;
            }

            IMemoryMappedStorageFile storageFile =
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

            try
            {
                List<ReviewCommentRow> commentRows = ReviewCommentReader.ReadAll(trFile);

                foreach (ReviewCommentRow commentRow in commentRows)
                {
                    ReviewCommentRow aux = commentRow;
                    ReviewCommentWriter.Update(ref aux, storageFile);
                }
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Reads every staged review user row and closes the staged file, then deletes each
        /// matching stored row found by user id, type and review id. The staged rows are kept in
        /// memory, so the staged file is closed before storage is touched.
        /// </summary>
        static void CommitDeletedReviewUsers(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(
                trId, TransactionFiles.ObjectType.ReviewUserDelete, out trFile))
            {
                return;
            }

            List<ReviewUserRow> reviewUsersToDelete;
            try
            {
                reviewUsersToDelete = ReviewUserReader.ReadAll(trFile);
            }
            finally
            {
                trFile.Close();
            }

            // An empty staged file is removed without opening the review users storage file.
            if (reviewUsersToDelete.Count == 0)
            {
                File.Delete(trFile.FilePath);
                return;
            }

            IMemoryMappedStorageFile storageFile =
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId);

            foreach (ReviewUserRow review in reviewUsersToDelete)
            {
                ReviewUserWriter.Delete(
                    new FindByReviewUserIdTypeAndReviewId (
                        review.UserId, review.Type, review.ReviewId),
                    storageFile,
                    true);
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Reads the staged review user rows, closes the staged file, then updates each row in
        /// storage in file order. Runs after CommitDeletedReviewUsers in Commit.
        /// </summary>
        static void CommitReviewUsersUpdate(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;

            if (!trFiles.TryGetTransactedFile(
                trId, TransactionFiles.ObjectType.ReviewUserUpdate, out trFile))
            {
                return;
            }

            List<ReviewUserRow> reviewUsers;

            try
            {
                reviewUsers = ReviewUserReader.ReadAll(trFile);
            }
            finally
            {
                trFile.Close();
            }

            // Same empty-file shortcut as for deletions: the staged file is removed and storage is
            // not opened.
            if (reviewUsers.Count == 0)
            {
                File.Delete(trFile.FilePath);
                return;
            }

            IMemoryMappedStorageFile storageFile =
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId);

            foreach (ReviewUserRow review in reviewUsers)
            {
                // Copied to a local because the foreach variable cannot be passed by ref.
                ReviewUserRow aux = review;
                ReviewUserWriter.Update(ref aux, storageFile);
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Appends the staged replication log bytes and returns the storage offset where they
        /// start. Every committer records its object ids against that offset. It returns -1 when no
        /// replication log was staged, and Commit then passes a null mappings file downstream.
        /// </summary>
        static long CommitReplicationLog(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile;
            if (!trFiles.TryGetTransactedFile(
                trId, TransactionFiles.ObjectType.ReplicationLog, out trFile))
            {
                return -1;
            }

            long repLogHeaderOffset;
            try
            {
                // The returned value is the offset from AcquireAppendPointer, where the first byte
                // after the staged header lands.
                repLogHeaderOffset = CommitBytes(
                    trFile, storageFiles.GetRepositoryReplicationLogFile(orgId, repId));
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);

            return repLogHeaderOffset;
        }

        /// <summary>
        /// Copies the staged bytes between HEADER_SIZE and the staged end offset, one byte at a
        /// time, to a freshly reserved region at the end of the storage file, and returns where
        /// that region starts. For example, a staged end offset of 110 appends 100 bytes at the
        /// returned offset.
        /// </summary>
        static unsafe long CommitBytes(
            IMemoryMappedStorageFile trFile,
            IMemoryMappedStorageFile storageFile)
        {
            long trFileOffset;
            byte* trPointer = trFile.AcquireReadPointer(out trFileOffset);

            try
            {
                long length = trFileOffset - HEADER_SIZE;

                long storageFileOffset;
                // The reservation is exactly the data length, so the copy below fills it
                // completely.
                byte* storagePointer = storageFile.AcquireAppendPointer(length, out storageFileOffset);
                try
                {
                    // The append pointer is the mapping base. Adding the offset moves it to the
                    // reserved region, and skipping the header on the source keeps both pointers
                    // in step while sourceOffset only bounds the loop.
                    storagePointer += storageFileOffset;
                    trPointer += HEADER_SIZE;

                    for (
                        int sourceOffset = HEADER_SIZE;
                        sourceOffset < trFileOffset;
                        sourceOffset++)
                    {
                        *storagePointer = *trPointer;
                        storagePointer++;
                        trPointer++;
                    }

                    return storageFileOffset;
                }
                catch
                {
                    // On failure, zero is passed to ReleaseAppendPointer instead of the reserved
                    // length before the exception is rethrown.
                    length = 0;
                    throw;
                }
                finally
                {
                    storageFile.ReleaseAppendPointer(length);
                }
            }
            finally
            {
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Walks the staged rows with the caller's struct size, reads each row's start as an
        /// AclObjectRow, and stores the Id and AclId pair in the cache. This only yields correct
        /// values when every ACL-bearing row type keeps Id and AclId where AclObjectRow has them. A
        /// null cache returns before the staged file is read.
        /// </summary>
        static unsafe void CacheAclIds(
            uint orgId,
            RepId repId,
            IMemoryMappedStorageFile trFile,
            int structSize,
            AclIdCache aclIdCAche)
        {
            if (aclIdCAche == null)
                return;

            long trFileOffset;
            byte* trPointer = trFile.AcquireReadPointer(out trFileOffset);
            try
            {
                for (long sourceOffset = HEADER_SIZE;
                    sourceOffset < trFileOffset;
                    sourceOffset += structSize)
                {
                    AclObjectRow record = *((AclObjectRow*)(trPointer + sourceOffset));
                    aclIdCAche.UpdateRepositoryObjectAclId(orgId, repId, record.Id, record.AclId);
                }
            }
            finally
            {
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Reads the first int of each staged row as that row's id, stepping by the row's struct
        /// size. For example, a struct size of 20 and an end offset of 70 give rows at 10, 30 and
        /// 50, so three ids.
        /// </summary>
        static unsafe List<int> ReadObjectIds(IMemoryMappedStorageFile trFile, int structSize)
        {
            long trFileOffset;
            byte* trPointer = trFile.AcquireReadPointer(out trFileOffset);

            try
            {
                // The capacity equals the number of whole rows; integer division drops any
                // trailing partial row from the estimate.
                List<int> objIds = new List<int>(
                    (int)((trFileOffset - HEADER_SIZE) / structSize));

                for (long sourceOffset = HEADER_SIZE;
                    sourceOffset < trFileOffset;
                    sourceOffset += structSize)
                {
                    int* record = ((int*)(trPointer + sourceOffset));
                    objIds.Add(*record);
                }

                return objIds;
            }
            finally
            {
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Skips writing when the offset is -1, the value Commit uses when no replication log was
        /// staged, and which the ACL and revision merge committers pass directly. Callers check for
        /// a null mappings file before calling.
        /// </summary>
        static void CommitReplicatedObjectIds(
            List<int> ids,
            long replicationLogOffset,
            IMemoryMappedStorageFile mappingsFile)
        {
            if (replicationLogOffset == -1)
                return;

            ReplicationLogWriter.WriteReplicationLogMappings(
                ids, replicationLogOffset, mappingsFile);
        }
    }
}
