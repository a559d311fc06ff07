/*
 * Deletes a changeset and the records stored with it from a repository's storage files, and moves
 * changesets between branches while keeping branch heads right. DeleteChangeset first finds every
 * offset and id it will need: the changeset record, link realizations, revision merges, attribute
 * realizations, blobs, and the revisions with their index, child-item and move entries. Only after
 * that does it delete reviews, move the branch head and remove the changeset record itself.
 * Dependent records are then removed through Try* helpers, which log a failure and go on, so one
 * failing store leaves leftover records but does not stop the rest. The in-memory caches (revision
 * index, child-item index, blob index, blob references, Git LFS revisions, uvcs blob mappings) are
 * cleaned alongside their files, and a null cache or optional file makes its step do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Cloud;

using Codice.LogWrapper;
using Codice.Utils;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Workspaces.GitConnection;
using DatalayerFs.Serializers.Workspaces.UvcsConnection;

using UvcsBlob = DatalayerFs.UvcsBlob;
using IndexGitLfsRevisions = DatalayerFs.Caches.WorkspaceGitLfsRevisionsCache.RepositoryIndex;
using GitLfsRevWriter = DatalayerFs.Serializers.Workspaces.GitConnection.GitLfsRevisionWriter;
using BlobMappingWriter = DatalayerFs.Serializers.Workspaces.UvcsConnection.BlobMappingWriter;

namespace DatalayerFs.DataQueries
{
    internal static class ChangesetStore
    {
        /// <summary>
        /// Every lookup runs before the first write. Moving a lookup after the deletes could make
        /// it miss records that are already gone, such as revisions searched by changeset id or
        /// merges searched by link realization ids.
        /// </summary>
        internal static void DeleteChangeset(
            uint orgId,
            RepId repId,
            int csetObjId,
            int csetId,
            int csetBranchId,
            int csetParentId,
            StorageFiles storageFiles,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            BlobIndexCache blobIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            IDeleteChangesetFileBlobs deleteFileBlobs)
        {
            IMemoryMappedStorageFile cstF = storageFiles.GetRepositoryChangesetsFile(orgId, repId);
            IMemoryMappedStorageFile linkF = storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId);
            IMemoryMappedStorageFile revDataF = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);
            IMemoryMappedStorageFile revIndexF = storageFiles.GetRepositoryRevisionsIndexFile(orgId, repId);
            ThreadSafeCache<int, long> revIndexCacheRep = revisionIndexCache.GetRepositoryCache(orgId, repId);
            IMemoryMappedStorageFile childItemIdxF = storageFiles.GetRepositoryChildItemIndexFile(orgId, repId);
            IMemoryMappedStorageFile mergesF = storageFiles.GetRepositoryRevisionMergesFile(orgId, repId);
            LockedStorageFile moveF = storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId);
            IMemoryMappedStorageFile attrF = storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId);
            IMemoryMappedStorageFile blobIdxF = storageFiles.GetRepositoryBlobIndexFile(orgId, repId);
            // The Try* file getters and the ?. cache getters can yield null here. The helpers
            // further down check those nulls and skip their step.
            IMemoryMappedStorageFile blobReferencesF = storageFiles.TryGetRepositoryBlobReferencesFile(orgId, repId);
            IMemoryMappedStorageFile gitLfsRevisionsF = storageFiles.TryGetWorkspaceGitLfsRevisionsFile(orgId, repId);
            IndexGitLfsRevisions gitLfsRepIndex = getWorkspaceGitLfsRevisionsCache?.GetRepositoryCache(orgId, repId);
            IMemoryMappedStorageFile uvcsBlobMappingsF = storageFiles.TryGetWorkspaceUvcsBlobMappingsFile(orgId, repId);
            ThreadSafeCache<int, UvcsBlob> uvcsBlobMappingRepCache = getWorkspaceUvcsBlobMappingCache?.GetRepositoryCache(
                orgId, repId);

            // An offset of -1 means the changeset object was not found. Nothing has been changed
            // yet when this throws, and the message carries csetId, not csetObjId.
            long csetOffset = ChangesetReader.ReadOffsetByObjectId(csetObjId, cstF);

            if (csetOffset == -1)
                throw new Exception(string.Format(
                    "Changeset ID {0} not found.", csetId));

            // newHeadId stays -1 when the changeset is not the head. Otherwise it is computed from
            // the branch's changesets as they are before the delete, and GetNewBranchHead leaves
            // the deleted head out of that list.
            bool isHead = IsBranchHead(orgId, repId, csetId, csetBranchId, storageFiles);
            int newHeadId = !isHead ? -1 : GetNewBranchHead(
                csetId, csetParentId, ChangesetQuery.GetAllBranchChangesets(orgId, repId, csetBranchId, storageFiles));

            // Merges are found through the deletable link realization ids. Attribute realizations
            // are found by having this changeset object as their source.
            List<int> linkRealIds = LinkQuery.GetDeletableLinkRealizationIds(orgId, repId, csetObjId, storageFiles);
            List<long> linkRealOffsets = LinkRealizationReader.ReadOffsets(linkRealIds, linkF);
            List<long> mergesOffsets = RevisionMergeReader.ReadOffsets(new FindByRevisionMergeLinkRealizationIds(linkRealIds), mergesF);
            List<long> attrOffsets = AttributeRealizationReader.FindAttributeRealizationOffsets(
                new FindByAttributeRealizationSourceId(csetObjId), attrF);

            // The single id is wrapped in a set because both the blob index reader and
            // TryDeleteBlobsFromCache take a set. The same set is reused for both.
            HashSet<int> csetObjIds = new HashSet<int>();
            csetObjIds.Add(csetObjId);
            List<long> csetBlobsOffsets = BlobReader.ReadOffsetsFromIndexByObjectId(csetObjIds, blobIdxF);

            List<RevisionRow> csetRevs = RevisionReader.Read(new FindByRevisionChangesetId(csetId), revDataF);

            RevisionsRelatedInfo revsRelatedInfo = FindRevisionsRelatedInfo(
                csetRevs, revIndexF, revDataF, childItemIdxF, moveF, revIndexCacheRep);

            // This text is appended to every error logged during the delete. The org part is left
            // out when orgId is 0, giving, for example, "when the changeset cs:5@rep:3 was
            // deleted".
            string deleteOperationMsg = orgId == 0 ?
                $"when the changeset cs:{csetId}@rep:{repId} was deleted" :
                $"when the changeset cs:{csetId}@rep:{repId}@org:{orgId} was deleted";

            // These review steps and the head update are not wrapped in try. An exception from any
            // of them propagates before the changeset record is removed.
            ReviewCommentWriter.ResetAppliedInChangesetId(csetId, storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            ReviewStore.DeleteReviewsForCondition(
                orgId, repId, new FindByReviewTargetId(csetId, ObjectType.ChangeSet), storageFiles, blobIndexCache);

            ReviewStore.DeleteReviewCommentsForCondition(
                orgId, repId, new FindByReviewCommentChangesetId(csetId), storageFiles, blobIndexCache);

            if (isHead)
            {
                BranchWriter.UpdateBranchHead(
                    csetBranchId, newHeadId, storageFiles.GetRepositoryBranchesFile(orgId, repId));
            }

            // The main record removal is also unguarded, so if it throws, no dependent record is
            // touched. From here on, each removal logs its error and continues.
            ObjectRemover.Delete(csetOffset, cstF);

            TryDeleteObjects(mergesOffsets, mergesF, "revisionmerges", deleteOperationMsg);
            TryDeleteObjects(linkRealOffsets, linkF, "linkrealizations", deleteOperationMsg);
            TryDeleteObjects(attrOffsets, attrF, "attributerealizations", deleteOperationMsg);

            // The blob index cache entries for the changeset object are dropped before their blob
            // index file records are deleted.
            TryDeleteBlobsFromCache(csetObjIds,
                blobIndexCache?.GetRepositoryCacheToUpdate(orgId, repId), deleteOperationMsg);
            TryDeleteObjects(csetBlobsOffsets, blobIdxF, "blobs", deleteOperationMsg);

            // The child-item and blob-reference caches are fetched only at this point, through ?.
            // on their containers, so a null container passes a null cache that the helpers skip.
            TryDeleteRevisionsRelatedInfo(
                orgId,
                repId,
                revsRelatedInfo,
                deleteOperationMsg,
                revIndexF,
                revDataF,
                childItemIdxF,
                moveF,
                blobReferencesF,
                gitLfsRevisionsF,
                uvcsBlobMappingsF,
                revIndexCacheRep,
                childItemIndexCache?.GetRepositoryCacheToUpdate(orgId, repId),
                getBlobReferenceCache?.GetRepositoryCache(orgId, repId),
                gitLfsRepIndex,
                uvcsBlobMappingRepCache,
                deleteFileBlobs);
        }

        /// <summary>
        /// Snapshot of everything tied to the changeset's revisions, collected before any removal.
        /// CsetRevIds holds every revision, and FileRevIds holds the subset whose Type is not 0.
        /// </summary>
        internal struct RevisionsRelatedInfo
        {
            public readonly HashSet<int> CsetRevIds;
            public readonly List<long> CsetRevsDataOffsets;
            public readonly List<long> CsetRevsIndexOffsets;
            public readonly List<long> DirChildItemIndexOffsets;
            public readonly List<long> MoveRealOffsets;
            public readonly HashSet<int> FileRevIds;
            public readonly int NumFilesOver100Mb;

            internal RevisionsRelatedInfo(
                HashSet<int> csetRevIds,
                List<long> csetRevsDataOffsets,
                List<long> csetRevsIndexOffsets,
                List<long> dirChildItemIndexOffsets,
                List<long> moveRealOffsets,
                HashSet<int> fileRevIds,
                int numFilesOver100Mb)
            {
                CsetRevIds = csetRevIds;
                CsetRevsDataOffsets = csetRevsDataOffsets;
                CsetRevsIndexOffsets = csetRevsIndexOffsets;
                DirChildItemIndexOffsets = dirChildItemIndexOffsets;
                MoveRealOffsets = moveRealOffsets;
                FileRevIds = fileRevIds;
                NumFilesOver100Mb = numFilesOver100Mb;
            }
        }

        /// <summary>
        /// Builds the revision id set once and uses it to find data offsets (cache first, see
        /// GetRevisionDataOffsets), revision index entries, child-item index entries and move
        /// realizations.
        /// </summary>
        internal static RevisionsRelatedInfo FindRevisionsRelatedInfo(
            List<RevisionRow> csetRevs,
            IMemoryMappedStorageFile revisionsIndexFile,
            IMemoryMappedStorageFile revisionsDataFile,
            IMemoryMappedStorageFile childItemIndexFile,
            LockedStorageFile moveRealizationsFile,
            ThreadSafeCache<int, long> revisionRepIndexCache)
        {
            HashSet<int> csetRevIds = BuildRevisionsIdsHash(csetRevs);

            List<long> csetRevsDataOffsets = GetRevisionDataOffsets(
                csetRevs, csetRevIds, revisionRepIndexCache, revisionsDataFile);

            List<long> csetRevsIndexOffsets = RevisionReader.ReadIndexOffsets(
                csetRevIds, revisionsIndexFile);

            List<long> dirChildItemIndexOffsets = IdOffsetIndexReader.FindIdOffsetEntryOffsets(
                csetRevIds, childItemIndexFile);

            // Picks up move realizations that name any of the revisions as source or destination.
            List<long> moveRealOffsets = MoveRealizationReader.ReadOffsets(
                new FindByMoveRealizationSrcOrDstIds(csetRevIds), moveRealizationsFile);

            HashSet<int> fileRevIds = BuildFileRevisionsIdsHash(csetRevs);

            // 104857600 is 100 × 1024 × 1024 bytes. The test uses >=, so a file of exactly that
            // size is counted.
            int numFilesOver100Mb = csetRevs.Count(r => r.Size >= 104857600L);
            RevisionsRelatedInfo info = new RevisionsRelatedInfo(
                csetRevIds,
                csetRevsDataOffsets,
                csetRevsIndexOffsets,
                dirChildItemIndexOffsets,
                moveRealOffsets,
                fileRevIds,
                numFilesOver100Mb);
            return info;
        }

        /// <summary>
        /// Each step logs its own failure and lets the next run. The revision index cache is
        /// cleared before TryDeleteBlobsReferences reads it, so the deleted revisions already count
        /// as absent there. The set that helper returns, not all file revisions, then decides which
        /// file blobs, Git LFS revisions and uvcs mappings are deleted.
        /// </summary>
        internal static void TryDeleteRevisionsRelatedInfo(
            uint orgId,
            RepId repId,
            RevisionsRelatedInfo info,
            string deleteOperationMsg,
            IMemoryMappedStorageFile revisionsIndexFile,
            IMemoryMappedStorageFile revisionsDataFile,
            IMemoryMappedStorageFile childItemIndexFile,
            LockedStorageFile moveRealizationsFile,
            IMemoryMappedStorageFile blobReferencesFile,
            IMemoryMappedStorageFile gitLfsRevisionsFile,
            IMemoryMappedStorageFile uvcsBlobMappingsFile,
            ThreadSafeCache<int, long> revisionRepIndexCache,
            ThreadSafeCache<int, long> childItemRepIndexCache,
            ThreadSafeCache<int, int> getBlobReferenceRepCache,
            IndexGitLfsRevisions gitLfsRepIndex,
            ThreadSafeCache<int, UvcsBlob> uvcsBlobMappingRepCache,
            IDeleteChangesetFileBlobs deleteFileBlobs)
        {
            TryDeleteMoveRealizations(moveRealizationsFile,
                info.MoveRealOffsets, deleteOperationMsg);

            TryDeleteIdsFromIndexCache(
                info.CsetRevIds, revisionRepIndexCache, "revision index", deleteOperationMsg);

            TryDeleteObjects(info.CsetRevsIndexOffsets,
                revisionsIndexFile, "revisions index", deleteOperationMsg);

            TryDeleteObjects(info.CsetRevsDataOffsets,
                revisionsDataFile, "revisions", deleteOperationMsg);

            // The revision counter is lowered by the number of all revisions in the changeset, not
            // only file revisions.
            TryRemoveRevisionsUsage(orgId, repId, info.CsetRevIds.Count, info.NumFilesOver100Mb, deleteOperationMsg);

            TryDeleteIdsFromIndexCache(
                info.CsetRevIds, childItemRepIndexCache, "childItem index", deleteOperationMsg);

            TryDeleteObjects(info.DirChildItemIndexOffsets,
                childItemIndexFile, "childItem index", deleteOperationMsg);

            HashSet<int> updatedBlobReferencesRevIds = TryDeleteBlobsReferences(
                info.FileRevIds,
                getBlobReferenceRepCache,
                revisionRepIndexCache,
                blobReferencesFile,
                deleteOperationMsg);
            // deleteFileBlobs receives only the revisions whose blob references were actually
            // dropped, plus any extra ids TryDeleteBlobsReferences adds.
            deleteFileBlobs.TryDelete(orgId, repId, updatedBlobReferencesRevIds, deleteOperationMsg);

            TryDeleteGitLfsRevisions(
                updatedBlobReferencesRevIds, gitLfsRevisionsFile, gitLfsRepIndex, deleteOperationMsg);

            TryDeleteUvcsBlobMappings(
                updatedBlobReferencesRevIds, uvcsBlobMappingsFile, uvcsBlobMappingRepCache, deleteOperationMsg);
        }

        /// <summary>
        /// Does nothing when the workspace has no Git LFS revisions file or the set is empty. The
        /// file is updated before the in-memory index, so if the file write throws, the index is
        /// left unchanged.
        /// </summary>
        static void TryDeleteGitLfsRevisions(
            HashSet<int> fileRevIds,
            IMemoryMappedStorageFile gitLfsRevisionsFile,
            IndexGitLfsRevisions gitLfsRepIndex,
            string deleteOperationMsg)
        {
            if (gitLfsRevisionsFile == null || fileRevIds.Count == 0)
                return;

            try
            {
                GitLfsRevWriter.Remove(fileRevIds, gitLfsRevisionsFile);
                gitLfsRepIndex?.Remove(fileRevIds);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Git LFS revisions cannot be deleted {0}. Error: {1}",
                    deleteOperationMsg, ex.Message);
            }
        }

        /// <summary>
        /// Skipped when there is no uvcs blob mappings file or nothing to delete. The writer
        /// receives the cache and handles both the file and the cache itself.
        /// </summary>
        static void TryDeleteUvcsBlobMappings(
            HashSet<int> fileRevIds,
            IMemoryMappedStorageFile uvcsBlobMappingsFile,
            ThreadSafeCache<int, UvcsBlob> uvcsBlobMappingRepCache,
            string deleteOperationMsg)
        {
            if (uvcsBlobMappingsFile == null || fileRevIds.Count == 0)
                return;

            try
            {
                BlobMappingWriter.Delete(fileRevIds, uvcsBlobMappingsFile, uvcsBlobMappingRepCache);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The uvcs blob mappings cannot be deleted {0}. Error: {1}",
                    deleteOperationMsg, ex.Message);
            }
        }

        /// <summary>
        /// Two counters are updated in order. If the first call throws, the second one is skipped
        /// and only the error is logged.
        /// </summary>
        static void TryRemoveRevisionsUsage(uint orgId, RepId repId, int revsCount, int numFilesOver100Mb, string deleteOperationMsg)
        {
            try
            {
                ServerPartialUsage.RemoveRevisions(orgId, repId, revsCount);
                ServerPartialUsage.RemoveFilesOver100Mb(orgId, repId, numFilesOver100Mb);
            }
            catch (Exception ex)
            {
                // No need to take any action
                mLog.ErrorFormat("Revisions usage cannot be deleted {0}. Error: {1}",
                    deleteOperationMsg, ex.Message);
            }
        }

        /// <summary>
        /// Changesets are reassigned to the destination branch first, so the destination and source
        /// head queries below already see the moved changesets on the destination branch. The
        /// source head is rewritten only when it was among the moved changesets.
        /// </summary>
        internal static void MoveChangeset(
            uint orgId,
            RepId repId,
            int firstMovedCsetParentId,
            HashSet<int> csetIdsToMove,
            int srcBranchId,
            int srcBranchHead,
            int dstBranchId,
            StorageFiles storageFiles)
        {
            ChangesetWriter.UpdateChangesetsBranch(
                csetIdsToMove,
                dstBranchId,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            BranchWriter.UpdateBranchHead(dstBranchId,
                GetDestinationBranchHead(orgId, repId, csetIdsToMove, srcBranchHead, dstBranchId, storageFiles),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (!csetIdsToMove.Contains(srcBranchHead))
                return;

            BranchWriter.UpdateBranchHead(
                srcBranchId,
                GetNewSourceBranchHead(orgId, repId, firstMovedCsetParentId, srcBranchId, storageFiles),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));
        }

        /// <summary>
        /// If the moved set includes the old source head, that changeset becomes the destination
        /// head. Otherwise the head is the first childless changeset the query returns for the
        /// destination branch.
        /// </summary>
        static int GetDestinationBranchHead(
            uint orgId,
            RepId repId,
            HashSet<int> csetIdsToMove,
            int oldSrcBranchHead,
            int dstBranchId,
            StorageFiles storageFiles)
        {
            if (csetIdsToMove.Contains(oldSrcBranchHead))
                return oldSrcBranchHead;

            List<ChangesetRow> dstBranchChangesets = ChangesetQuery.GetBranchChangesetsWithoutChildren(
                orgId, repId, dstBranchId, storageFiles);
            return dstBranchChangesets[0].ChangesetId;
        }

        /// <summary>
        /// Runs after the move. With no childless changesets left, the parent of the first moved
        /// changeset becomes the head, and with exactly one, that one does. With several, the
        /// parent wins if it is among them; otherwise the first one returned wins. For example,
        /// with 7 and 9 left and parent 9, the head is 9.
        /// </summary>
        static int GetNewSourceBranchHead(
            uint orgId,
            RepId repId,
            int firstMovedCsetParentId,
            int srcBranchId,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> srcBranchChangesets = ChangesetQuery.GetBranchChangesetsWithoutChildren(
                orgId, repId, srcBranchId, storageFiles);

            if (srcBranchChangesets.Count == 0)
                return firstMovedCsetParentId;

            if (srcBranchChangesets.Count == 1)
                return srcBranchChangesets[0].ChangesetId;

            foreach (ChangesetRow cset in srcBranchChangesets)
            {
                if (cset.ChangesetId != firstMovedCsetParentId)
                    continue;

                return firstMovedCsetParentId;
            }

            return srcBranchChangesets[0].ChangesetId;
        }

        /// <summary>
        /// Rows with Type 0 are skipped. Every other type is collected as a file revision id for
        /// the blob reference, file blob, Git LFS and uvcs cleanup.
        /// </summary>
        static HashSet<int> BuildFileRevisionsIdsHash(List<RevisionRow> csetRevs)
        {
            HashSet<int> fileRevisionIds = new HashSet<int>();
            foreach (RevisionRow row in csetRevs)
            {
                if (row.Type == 0)
                    continue;

                fileRevisionIds.Add(row.Id);
            }

            return fileRevisionIds;
        }

        /// <summary>
        /// Removes the changeset object's entries from the blob index cache, keyed by DataRequest.
        /// A failure here only logs.
        /// </summary>
        static void TryDeleteBlobsFromCache(
            HashSet<int> blobObjectIds,
            ThreadSafeCache<DataRequest, long> indexCache,
            string deleteOperationMsg)
        {
            try
            {
                BlobWriter.DeleteFromCache(blobObjectIds, indexCache);
            }
            catch (Exception ex)
            {
                // Cache entries cannot be cleaned because they are lazily populated: the next query cycle
                // will try to delete them again. They don't break anything
                mLog.ErrorFormat("Blob index cache cannot be cleaned {0}.Error: {1}",
                    deleteOperationMsg, ex.Message);
            }
        }

        /// <summary>
        /// Returns the revision ids whose blob references are gone. When there is no cache, no file
        /// or nothing to delete, it returns fileRevIds unchanged. Example: fileRevIds {10,11},
        /// cached values before {10,11,20}, after {11}. The result is {10}; 20 also left the cache,
        /// so it is added if the revision index cache lacks 20, giving {10,20}.
        /// </summary>
        static HashSet<int> TryDeleteBlobsReferences(
            HashSet<int> fileRevIds,
            ThreadSafeCache<int, int> blobReferenceCache,
            ThreadSafeCache<int, long> revIndexCache,
            IMemoryMappedStorageFile blobsReferenceFile,
            string deleteOperationMsg)
        {
            if (blobReferenceCache == null || fileRevIds.Count == 0 || blobsReferenceFile == null)
                return fileRevIds;

            // The snapshot has to be taken before the delete, because the writer also updates the
            // cache.
            HashSet<int> cachedBlobRevIdsBeforeDelete = new HashSet<int>(blobReferenceCache.GetAllValues());
            try
            {
                BlobReferenceWriter.Delete(fileRevIds, blobsReferenceFile, blobReferenceCache);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Blob references cannot be cleaned {0}. Error: {1}", deleteOperationMsg, ex.Message);
            }
            // This is recomputed even after a failed delete, so only ids that really left the
            // cache are reported.
            HashSet<int> remainingBlobRevIds = new HashSet<int>(blobReferenceCache.GetAllValues());
            HashSet<int> updatedBlobRefIds = fileRevIds.Except(remainingBlobRevIds).ToHashSet();
            // While processing the changeset delete request, there may have been blob references for the revisions
            // which were already present in the index cache before processing the delete. This blob reference won't
            // have worked previously since it did not have the necessary revision information.
            // This entry needs to be forcibly removed from blob reference index cache here
            List<int> deCachedBlobReferences = cachedBlobRevIdsBeforeDelete.Except(remainingBlobRevIds).ToList();
            if (deCachedBlobReferences.Count == 0)
                return updatedBlobRefIds;

            foreach (int blobReference in deCachedBlobReferences)
            {
                // using revision index instead of child item index to maintain a uniform approach
                if (!revIndexCache.Contains(blobReference))
                    updatedBlobRefIds.Add(blobReference);
            }
            return updatedBlobRefIds;
        }

        /// <summary>
        /// Kept separate from TryDeleteObjects because the move realizations file is a
        /// LockedStorageFile, not an IMemoryMappedStorageFile.
        /// </summary>
        static void TryDeleteMoveRealizations(
            LockedStorageFile moveRealizationsFile,
            List<long> moveRealOffsets,
            string deleteOperationMsg)
        {
            try
            {
                ObjectRemover.DeleteMany(moveRealOffsets, moveRealizationsFile);
            }
            catch (Exception ex)
            {
                // Move realizations will be left as ghost records
                mLog.ErrorFormat("moverealizations cannot be deleted {0}. Error: {1}",
                    deleteOperationMsg, ex.Message);
            }
        }

        /// <summary>
        /// Deletes the records at the given offsets in one call. On failure it logs with objectName
        /// and leaves the records in place.
        /// </summary>
        static void TryDeleteObjects(
            List<long> offsets,
            IMemoryMappedStorageFile file,
            string objectName,
            string deleteOperationMsg)
        {
            try
            {
                ObjectRemover.DeleteMany(offsets, file);
            }
            catch (Exception ex)
            {
                // The corresponding type of objects will be left as ghost records
                mLog.ErrorFormat("{0} cannot be deleted {1}. Error: {2}",
                    objectName, deleteOperationMsg, ex.Message);
            }
        }

        /// <summary>
        /// A null cache is a no-op. Ids missing from the cache are passed to Remove like any other
        /// id.
        /// </summary>
        static void TryDeleteIdsFromIndexCache(
            HashSet<int> ids,
            ThreadSafeCache<int, long> indexCache,
            string cacheName,
            string deleteOperationMsg)
        {
            try
            {
                if (indexCache == null)
                    return;

                foreach (int id in ids)
                    indexCache.Remove(id);
            }
            catch (Exception ex)
            {
                // Cache entries cannot be cleaned because they are lazily populated: the next query cycle
                // will try to delete them again. They don't break anything
                mLog.ErrorFormat("'{0}' cache cannot be cleaned {1}. Error: {2}",
                    cacheName, deleteOperationMsg, ex.Message);
            }
        }

        /// <summary>
        /// Cached offsets are used only if every revision has one. A single miss logs a warning for
        /// that id and throws away the cached list in favour of a scan of the data file by id. For
        /// example, with three revisions and one uncached, all three offsets come from the scan.
        /// </summary>
        static List<long> GetRevisionDataOffsets(
            List<RevisionRow> revs,
            HashSet<int> revIds,
            ThreadSafeCache<int, long> revIndexCache,
            IMemoryMappedStorageFile revDataFile)
        {
            List<long> csetRevsDataOffsets = new List<long>(revs.Count);

            bool needsIndexFallback = false;
            foreach (RevisionRow rr in revs)
            {
                if (!revIndexCache.TryGet(rr.Id, out long offset))
                {
                    needsIndexFallback = true;
                    mLog.WarnFormat(
                        "The offset of the revisions {0} cannot be found on the index. " +
                        "The index will not be used to delete the revisions.", rr.Id);
                    continue;
                }
                csetRevsDataOffsets.Add(offset);
            }

            if (!needsIndexFallback)
                return csetRevsDataOffsets;

            return RevisionReader.ReadRevisionOffsetsByObjectId(revIds, revDataFile);
        }

        static HashSet<int> BuildRevisionsIdsHash(List<RevisionRow> csetRevs)
        {
            HashSet<int> revIdsHash = new HashSet<int>();
            foreach (RevisionRow row in csetRevs)
                revIdsHash.Add(row.Id);

            return revIdsHash;
        }

        /// <summary>
        /// A negative branch id returns false without reading the branches file. A branch that is
        /// not found yields an empty row, which also gives false.
        /// </summary>
        static bool IsBranchHead(uint orgId, RepId repId, int csetId, int csetBranchId, StorageFiles storageFiles)
        {
            if (csetBranchId < 0)
                return false;

            BranchRow row = BranchReader.ReadFirst(
                new FindByBranchId(csetBranchId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return !BranchRow.IsEmpty(ref row) && row.ChangesetId == csetId;
        }

        /// <summary>
        /// Candidates are the branch's changesets, other than the deleted head, that no remaining
        /// changeset has as parent. With none, the head's parent is used, and with one, that one.
        /// With several, the parent is used if it is a candidate; otherwise the latest by
        /// timestamp. Example: 4 (parent 3), 5 (parent 4) and head 6 (parent 4) leave candidate 5,
        /// so 5 becomes the head.
        /// </summary>
        static int GetNewBranchHead(int headId, int headParentId, List<ChangesetRow> brCsets)
        {
            List<ChangesetRow> csetsWithoutChildren =
                GetChangesetWithoutChildrenAfterDeleteHead(brCsets, headId);

            if (csetsWithoutChildren.Count == 0)
                return headParentId;

            if (csetsWithoutChildren.Count == 1)
                return csetsWithoutChildren[0].ChangesetId;

            if (IsParentContainedInCsetsCandidates(headParentId, csetsWithoutChildren))
                return headParentId;

            csetsWithoutChildren.Sort(new ChangesetDateComparer());

            return csetsWithoutChildren[csetsWithoutChildren.Count - 1].ChangesetId;
        }

        static List<ChangesetRow> GetChangesetWithoutChildrenAfterDeleteHead(List<ChangesetRow> brCsets, int headId)
        {
            // The head is skipped while parents are gathered, so its own parent can become
            // childless and turn into a candidate.
            HashSet<int> parents = new HashSet<int>();

            foreach (ChangesetRow cs in brCsets)
            {
                if (cs.ChangesetId == headId)
                    continue;

                parents.Add(cs.ParentId);
            }

            List<ChangesetRow> result = new List<ChangesetRow>();

            foreach (ChangesetRow cs in brCsets)
            {
                if (cs.ChangesetId == headId)
                    continue;

                if (parents.Contains(cs.ChangesetId))
                    continue;

                result.Add(cs);
            }
            return result;
        }

        /// <summary>
        /// headParentId is a long, and each int ChangesetId is widened for the comparison.
        /// </summary>
        static bool IsParentContainedInCsetsCandidates(
            long headParentId, IList<ChangesetRow> csetsWithoutChildren)
        {
            foreach (ChangesetRow cs in csetsWithoutChildren)
            {
                if (cs.ChangesetId == headParentId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sorts by ascending TimeStamp, so GetNewBranchHead takes the last element as the newest
        /// changeset.
        /// </summary>
        class ChangesetDateComparer : IComparer<ChangesetRow>
        {
            public int Compare(ChangesetRow x, ChangesetRow y)
            {
                return x.TimeStamp.CompareTo(y.TimeStamp);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
