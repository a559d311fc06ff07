/*
 * Trims a workspace repository's history in stages. Apply keeps the first complete non-shelve
 * changeset and the last numRevisionsToKeep, and soft-deletes the ones in between. It then deletes
 * the revisions chosen by GetRevisionIdsToDeleteByRetentionPolicy and hard-deletes soft-deleted
 * changesets that FindEmptySoftDeletedChangesets reports as empty. The caches passed in are
 * updated alongside the storage files. Apply returns false only when it stops before writing
 * anything, and true once writing has started, even when cancellation cuts the later stages short.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Server;

using DatalayerFs.DataQueries;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;
using DatalayerFs.WritingActivity;

namespace DatalayerFs.WorkspaceRetention
{
    internal static class WorkspaceRetentionPolicy
    {
        /// <summary>
        /// Returns true when the workspace needs no work or the work has started, and false when it
        /// gave up before any write. The scheduler deletes the persisted request only on true, so a
        /// false result leaves the request to be retried.
        /// </summary>
        internal static bool Apply(
            uint orgId,
            RepId workspaceRepId,
            int numRevisionsToKeep,
            StorageFiles storageFiles,
            IDeleteChangesetFileBlobs deleteFileBlobs,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            TreeCache treeCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            RegisterWritingActivity registerWritingActivity,
            CancellationToken cancellationToken)
        {
            int startTimeMs = Environment.TickCount;

            // A repository that already carries the attribute with this guid is not trimmed, and
            // it is reported as done so that its request is discarded.
            int attributeId = AttributeQuery.FindAttributeIdByGuid(
                orgId,
                workspaceRepId,
                Codice.CM.Common.InternalAttributes.WorkbenchSyncChangeset.Guid,
                storageFiles);

            if(attributeId != -1)
                return true;

            IMemoryMappedStorageFile changesetsFile = storageFiles.GetRepositoryChangesetsFile(orgId, workspaceRepId);

            // Only complete changesets take part, and shelves are excluded. The list order drives
            // every Skip and Take below.
            List<ChangesetRow> nonGarbageChangesets = ChangesetReader.Read(new FindOnlyCompleteChangesets(bIncludeShelves: false), changesetsFile);

            // With 10 to keep, a repository with 11 or fewer changesets has nothing in the middle
            // to soft-delete, so it counts as done.
            if (nonGarbageChangesets.Count <= numRevisionsToKeep + 1)
                return true;

            // This is the last point where cancelling leaves the repository unchanged and returns
            // false.
            if (cancellationToken.IsCancellationRequested)
                return false;

            IMemoryMappedStorageFile revisionsDataFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, workspaceRepId);
            LockedStorageFile moveRealizationsFile = storageFiles.GetRepositoryMoveRealizationsFile(orgId, workspaceRepId);

            // These are the last numRevisionsToKeep changesets in read order, reversed so that the
            // final one comes first.
            List<ChangesetRow> changesetsToKeepRevs = nonGarbageChangesets
                .TakeLast(numRevisionsToKeep).Reverse().ToList();

            // This drops the first changeset and the last numRevisionsToKeep. With 15 changesets
            // and 10 kept, indices 1 to 4 are soft-deleted and index 0 survives.
            HashSet<int> softDeletedCsetIds = nonGarbageChangesets
                .Skip(1).SkipLast(numRevisionsToKeep).Select(x => x.ChangesetId).ToHashSet();

            // This skips numRevisionsToKeep + 1 from the start, so it has as many entries as the
            // soft-deleted set but takes them from the tail. With 15 changesets and 10 kept, it
            // holds indices 11 to 14.
            HashSet<int> softDeletedCsetFirstRevIds = nonGarbageChangesets
                .Skip(numRevisionsToKeep + 1).Select(x => x.ChangesetId).ToHashSet();

            // A false result stops here before any write, so Apply returns false and the caller
            // keeps the request.
            if(!GetRevisionIdsToDeleteByRetentionPolicy.TryGet(
                   orgId,
                   workspaceRepId,
                   numRevisionsToKeep,
                   changesetsToKeepRevs,
                   softDeletedCsetFirstRevIds,
                   revisionsDataFile,
                   moveRealizationsFile,
                   storageFiles,
                   treeCache,
                   childItemIndexCache,
                   cancellationToken,
                   out HashSet<int> revIdsToDelete))
                return false;

            // The writing activity is recorded before the first mutation of this repository.
            registerWritingActivity?.For(orgId, workspaceRepId);

            SoftDeleteChangesets(
                orgId,
                workspaceRepId,
                softDeletedCsetIds,
                changesetsFile,
                treeCache);

            // DeleteRevisions reads a repository cache from this object without a null check, so a
            // null argument is replaced here by a freshly built cache.
            revisionIndexCache ??= RevisionIndexCache.Build(
                storageFiles, new CachesContainer(), ServerConf.Get().IsMultiInstanceServer());

            DeleteRevisions(
                orgId,
                workspaceRepId,
                revIdsToDelete,
                revisionsDataFile,
                moveRealizationsFile,
                revisionIndexCache,
                childItemIndexCache,
                getBlobReferenceCache,
                getWorkspaceGitLfsRevisionsCache,
                getWorkspaceUvcsBlobMappingCache,
                deleteFileBlobs,
                storageFiles);

            // Returning true on cancellation means the request is treated as finished. The
            // soft-deleted changesets left behind here are not cleaned up until a later run finds
            // them.
            if (cancellationToken.IsCancellationRequested)
            {
                mLog.DebugFormat("Partial applied retention policy for workspace {0}@{1} in {2} ms " +
                                 "({3} soft-deleted changesets & {4} deleted revisions). " +
                                 "No soft-deleted changeset clean up.",
                             workspaceRepId, orgId, Environment.TickCount - startTimeMs,
                             softDeletedCsetIds.Count, revIdsToDelete.Count);
                return true;
            }

            // This searches the whole changesets file, so it also returns empty soft-deleted
            // changesets left behind by earlier partial runs.
            HashSet<int> emptySoftDeletedCsetIds = FindEmptySoftDeletedChangesets.Find(
                changesetsFile, revisionsDataFile, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                mLog.DebugFormat("Partial applied retention policy for workspace {0}@{1} in {2} ms " +
                                 "({3} soft-deleted changesets & {4} deleted revisions). " +
                                 "Pending deletion of {5} empty soft-deleted changesets.",
                             workspaceRepId, orgId, Environment.TickCount - startTimeMs,
                             softDeletedCsetIds.Count, revIdsToDelete.Count, emptySoftDeletedCsetIds.Count);
                return true;
            }

            // This may delete fewer changesets than were found if cancellation arrives mid-loop.
            // The log below then shows "deleted/found".
            int numDeletedCsets = DeleteChangesets(
                orgId,
                workspaceRepId,
                emptySoftDeletedCsetIds,
                changesetsFile,
                storageFiles,
                deleteFileBlobs,
                getWorkspaceGitLfsRevisionsCache,
                getWorkspaceUvcsBlobMappingCache,
                childItemIndexCache,
                revisionIndexCache,
                getBlobReferenceCache,
                registerWritingActivity,
                cancellationToken);

            mLog.DebugFormat("Applied retention policy for workspace {0}@{1} in {2} ms " +
                             "({3} soft-deleted changesets, {4} deleted revisions " +
                             "& {5}{6} deleted empty soft-deleted changesets).",
                             workspaceRepId, orgId, Environment.TickCount - startTimeMs,
                             softDeletedCsetIds.Count, revIdsToDelete.Count,
                             numDeletedCsets,
                             numDeletedCsets == emptySoftDeletedCsetIds.Count?
                                 "" : $"/{emptySoftDeletedCsetIds.Count}");
            return true;
        }

        /// <summary>
        /// Hard-deletes each changeset one at a time and returns how many were deleted, which can
        /// be fewer than requested after cancellation.
        /// </summary>
        static int DeleteChangesets(
             uint orgId,
             RepId workspaceRepId,
             HashSet<int> emptySoftDeletedCsetIds,
             IMemoryMappedStorageFile changesetsFile,
             StorageFiles storageFiles,
             IDeleteChangesetFileBlobs deleteFileBlobs,
             GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
             GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
             ChildItemIndexCache childItemIndexCache,
             RevisionIndexCache revisionIndexCache,
             GetBlobReferenceCache getBlobReferenceCache,
             RegisterWritingActivity registerWritingActivity,
             CancellationToken cancellationToken)
        {
            // An empty set returns 0 without reading the changesets file.
            if (emptySoftDeletedCsetIds.Count == 0)
                return 0;

            // The rows are looked up in any state because every target is already marked
            // soft-deleted.
            List<ChangesetRow> emptySoftDeletedCsets = ChangesetReader.Read(
                new FindByChangesetIdsAnyState(emptySoftDeletedCsetIds), changesetsFile);

            int numDeletedCsets = 0;

            foreach(ChangesetRow cset in emptySoftDeletedCsets)
            {
                // Changesets deleted before cancellation stay deleted; the count returned reports
                // how far the loop got.
                if(cancellationToken.IsCancellationRequested)
                    return numDeletedCsets;

                ChangesetStore.DeleteChangeset(
                    orgId,
                    workspaceRepId,
                    cset.Id,
                    cset.ChangesetId,
                    cset.BranchId,
                    cset.ParentId,
                    storageFiles,
                    childItemIndexCache,
                    revisionIndexCache,
                    null,
                    getBlobReferenceCache,
                    getWorkspaceGitLfsRevisionsCache,
                    getWorkspaceUvcsBlobMappingCache,
                    deleteFileBlobs);

                numDeletedCsets++;
            }

            return numDeletedCsets;
        }

        /// <summary>
        /// Marks each changeset as soft-deleted, links its children past it through
        /// UpdateChangesetParents, and drops its root revision from the tree cache. It is internal,
        /// so callers outside Apply can reuse it.
        /// </summary>
        internal static void SoftDeleteChangesets(
            uint orgId,
            RepId workspaceRepId,
            IEnumerable<int> csetIds,
            IMemoryMappedStorageFile changesetsFile,
            TreeCache treeCache)
        {
            // The tree cache stays null when no treeCache was given or when
            // TryGetRepositoryTreeCacheToUpdate finds nothing, and in that case only the file is
            // updated.
            RepositoryTreeCache rootRevIdCache = null;
            treeCache?.TryGetRepositoryTreeCacheToUpdate(orgId, workspaceRepId, out rootRevIdCache);

            foreach (int csetId in csetIds)
            {
                ChangesetRow cset = ChangesetWriter.SetChangesetAsSoftDeleted(csetId, changesetsFile);

                // An empty row returned by the writer is skipped, so neither the parents nor the
                // cache are touched for that id.
                if (ChangesetRow.IsEmpty(ref cset))
                    continue;

                // The row returned by the writer supplies the ParentId that the children are
                // linked to.
                ChangesetWriter.UpdateChangesetParents(cset.ChangesetId, cset.ParentId, changesetsFile);

                rootRevIdCache?.CleanChangeset(cset.ChangesetId, cset.RootRevId);
            }
        }

        /// <summary>
        /// Deletes the given revisions together with their index, child-item, move-realization,
        /// blob-reference, Git LFS and UVCS mapping entries. It then re-points surviving revisions
        /// at the nearest ancestor that was not deleted.
        /// </summary>
        static void DeleteRevisions(
            uint orgId,
            RepId workspaceRepId,
            HashSet<int> candidateRevIds,
            IMemoryMappedStorageFile revisionsDataFile,
            LockedStorageFile moveRealizationsFile,
            RevisionIndexCache revisionIndexCache,
            ChildItemIndexCache childItemIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            IDeleteChangesetFileBlobs deleteFileBlobs,
            StorageFiles storageFiles)
        {
            // An empty candidate set returns before any storage file is opened.
            if (candidateRevIds.Count == 0)
                return;

            IMemoryMappedStorageFile revisionsIndexFile = storageFiles.GetRepositoryRevisionsIndexFile(
                orgId, workspaceRepId);

            IMemoryMappedStorageFile childItemIndexFile = storageFiles.GetRepositoryChildItemIndexFile(
                orgId, workspaceRepId);

            // This may yield no file, since it uses the TryGet form, and it is passed on
            // unchanged.
            IMemoryMappedStorageFile blobReferencesFile = storageFiles.TryGetRepositoryBlobReferencesFile(
                orgId, workspaceRepId);

            // revisionIndexCache must not be null here; Apply guarantees this with its ??=
            // assignment.
            ThreadSafeCache<int, long> revisionIndexCacheToUpdate = revisionIndexCache.GetRepositoryCache(
                orgId, workspaceRepId);

            List<RevisionRow> candidateRevs = RevisionReader.Read(
                new FindByRevisionIds(candidateRevIds), revisionsDataFile);

            // The ancestor remapping is worked out from the in-memory rows, so it does not depend
            // on the revision rows that the deletion below removes.
            Dictionary<int, int> oldParentIdsByNewOnes = CalculateNewParentIdsForDeletedOnes(candidateRevs);

            // The related entries are gathered first and then removed in one
            // TryDeleteRevisionsRelatedInfo call.
            ChangesetStore.RevisionsRelatedInfo revsRelatedInfo = ChangesetStore.FindRevisionsRelatedInfo(
                candidateRevs,
                revisionsIndexFile,
                revisionsDataFile,
                childItemIndexFile,
                moveRealizationsFile,
                revisionIndexCacheToUpdate);

            // Each optional cache accessor is null-conditional, so a missing cache passes null and
            // only the files are changed.
            WorkspaceGitLfsRevisionsCache.RepositoryIndex workspaceGitLfsRevisionsCache =
                getWorkspaceGitLfsRevisionsCache?.GetRepositoryCache(orgId, workspaceRepId);

            ChangesetStore.TryDeleteRevisionsRelatedInfo(
                orgId,
                workspaceRepId,
                revsRelatedInfo,
                "while applying the retention policy for rep:" +
                workspaceRepId + "@" + orgId,
                revisionsIndexFile,
                revisionsDataFile,
                childItemIndexFile,
                moveRealizationsFile,
                blobReferencesFile,
                storageFiles.TryGetWorkspaceGitLfsRevisionsFile(orgId, workspaceRepId),
                storageFiles.TryGetWorkspaceUvcsBlobMappingsFile(orgId, workspaceRepId),
                revisionIndexCacheToUpdate,
                childItemIndexCache?.GetRepositoryCacheToUpdate(orgId, workspaceRepId),
                getBlobReferenceCache?.GetRepositoryCache(orgId, workspaceRepId),
                workspaceGitLfsRevisionsCache,
                getWorkspaceUvcsBlobMappingCache?.GetRepositoryCache(orgId, workspaceRepId),
                deleteFileBlobs);

            // We need to update the parent id of all those revisions that have a parent that is being deleted
            // or would be deleted when the deletion of the changeset the parent of the revision belongs to
            // happens later on if the loop is broken.
            RevisionWriter.UpdateParents(oldParentIdsByNewOnes, revisionsDataFile);
        }

        /// <summary>
        /// Maps each revision id in the list to its nearest ancestor that is not in the list. For
        /// revisions 5 (parent 4) and 4 (parent 2), where 2 is not in the list, the result is 5→2
        /// and 4→2.
        /// </summary>
        static Dictionary<int, int> CalculateNewParentIdsForDeletedOnes(List<RevisionRow> revs)
        {
            // ToDictionary throws ArgumentException if the same revision id appears twice in the
            // list.
            Dictionary<int, RevisionRow> revsById = revs.ToDictionary(rev => rev.Id, rev => rev);

            Dictionary<int, int> result = new Dictionary<int, int>();

            foreach (var rev in revs)
            {
                int parentId = rev.ParentId;

                // The walk also stops at a parent id of 0 or less, so a chain that runs out of
                // ancestors maps to that value.
                while (parentId > 0 && revsById.TryGetValue(parentId, out RevisionRow parent))
                {
                    parentId = parent.ParentId;
                }

                result[rev.Id] = parentId;
            }

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
