/*
 * Works out which file revisions of one repository a queued purge request may remove, and writes
 * them as purge revision rows. TryCalculate moves the request's status in the purges file from
 * CalculationQueued to CalculatingRevisions and then to ready, or back when something fails.
 * TryCalculateRevisionsToPurge runs the pipeline. It maps the request's file types to extension
 * strings, then walks the trees of changesets referenced by branches and labels to find matching
 * files and the revisions those trees show. Next it sweeps files no walked tree reached, and
 * finally scans every revision row for other revisions of the chosen files. The tree walks share
 * sets of walked directory revisions, judged item ids and discarded name offsets, so each
 * directory revision and each item is settled once, by the first tree that reaches it. Revisions
 * are kept when a walked tree shows them, when their changeset is incomplete, or when their
 * changeset is later than the file type's time cut-off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.Serializers.Names;

using Path = System.IO.Path;

namespace DatalayerFs.Purge
{
    /// <summary>
    /// Instance state is the injected caches, the size provider and the per-request error counts;
    /// every calculation step is static and receives what it needs as parameters.
    /// </summary>
    internal class CalculateRevisionsToPurge
    {
        /// <summary>
        /// Supplies the storage size of each revision chosen for purging, keyed by revision id.
        /// SavePurgeRevisions writes 0 for any revision the returned dictionary leaves out. It is
        /// called once the revision list is final and before any row is written, and cancellation
        /// is checked again right after it.
        /// </summary>
        public interface IGetStorageDataSize
        {
            Dictionary<int, long> FromRevisions(
                uint orgId,
                RepId repId,
                List<RevisionRow> revisionsToPurge,
                CancellationToken cancellationToken);
        }

        /// <summary>
        /// Any of the five index and tree caches may be null; TryCalculate then builds a full
        /// private set instead of using these. maxCachedTrees and shareFolder are only used to
        /// build that private TreeCache.
        /// </summary>
        internal CalculateRevisionsToPurge(
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            BlobIndexCache blobIndexCache,
            PurgeExtensionCache purgeExtensionCache,
            ShareFolder shareFolder,
            int maxCachedTrees,
            IGetStorageDataSize getStorageDataSize)
        {
            mStorageFiles = storageFiles;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mTreeCache = treeCache;
            mBlobIndexCache = blobIndexCache;
            mPurgeExtensionCache = purgeExtensionCache;
            mMaxCachedTrees = maxCachedTrees;

            mShareFolder = shareFolder;
            mGetStorageDataSize = getStorageDataSize;
        }

        /// <summary>
        /// Processes one purge request end to end. Returns true when nothing more is to be done for
        /// it: it is gone, deleted, already past calculation, calculated and marked ready, or
        /// marked PurgeFailed after repeated errors. Returns false when its status could not be
        /// moved to CalculatingRevisions, when the calculation was cancelled, or when an exception
        /// left it requeued.
        /// </summary>
        internal bool TryCalculate(
            uint orgId,
            Guid purgeId,
            CancellationToken cancellationToken)
        {
            try
            {
                // All status reads and writes for this request go through the organization's
                // purges file.
                IMemoryMappedStorageFile purgesFile = mStorageFiles.GetPurgesFile(orgId);

                PurgeRow purgeRow = PurgeReader.Read(purgeId, purgesFile);

                // A missing row means the request was removed, so it is reported as handled.
                if (PurgeRow.IsEmpty(ref purgeRow))
                {
                    mLog.DebugFormat(
                        "Skip purge request {0} at {1} because the purge no longer exists.",
                        purgeId,
                        orgId);
                    return true;
                }

                if (purgeRow.Status == (int)PurgeStatus.Deleted)
                {
                    mLog.DebugFormat(
                        "Skip purge request {0} at {1} because it's going to be deleted.",
                        purgeId,
                        orgId,
                        purgeRow.Status);
                    return true;
                }

                // Relies on the numeric order of PurgeStatus: any value at or beyond PurgeQueued
                // means calculation already finished, so nothing is recalculated.
                if (purgeRow.Status >= (int)PurgeStatus.PurgeQueued)
                {
                    mLog.DebugFormat(
                        "Skip purge request {0} at {1} because its already processed ('{2}').",
                        purgeId,
                        orgId,
                        purgeRow.Status);
                    return true;
                }

                // A request on retry is requeued only on a single-instance server, or when
                // WaitForSingleRunningInstance.TryWait returns true within its one-minute limit.
                // Otherwise the row keeps OnRetry, and the move below, which names
                // CalculationQueued as the current status, is not expected to match.
                if (purgeRow.Status == (int)PurgeStatus.OnRetry)
                {
                    if (!ServerConf.Get().IsMultiInstanceServer() ||
                        WaitForSingleRunningInstance.TryWait(TimeSpan.FromMinutes(1), new GetRunningInstances(), cancellationToken))
                    {
                        PurgeWriter.UpdatePurgeStatus(
                            purgeId,
                            (PurgeStatus)purgeRow.Status,
                            PurgeStatus.CalculationQueued,
                            purgesFile);
                    }
                }

                // The move to CalculatingRevisions names CalculationQueued as the expected current
                // status, so a request in any other status does not start here. On refusal the row
                // is read again to tell a deletion that raced with this call (reported true) from
                // any other status (reported false).
                if (!PurgeWriter.UpdatePurgeStatus(
                    purgeId,
                    PurgeStatus.CalculationQueued,
                    PurgeStatus.CalculatingRevisions,
                    purgesFile))
                {
                    purgeRow = PurgeReader.Read(purgeId, purgesFile);

                    if (PurgeRow.IsEmpty(ref purgeRow) || purgeRow.Status == (int)PurgeStatus.Deleted)
                    {
                        mLog.DebugFormat(
                            "Skip purge request {0} at {1} because it was deleted.",
                            purgeId,
                            orgId,
                            purgeRow.Status);
                        return true;
                    }

                    mLog.DebugFormat(
                        "Skip purge request {0} at {1} because its status {2} is not CalculationQueued",
                        purgeId,
                        orgId,
                        purgeRow.Status);
                    return false;
                }

                // Local copies let the fallback below swap in freshly built caches without
                // touching the shared fields.
                ChildItemIndexCache childItemIndexCache = mChildItemIndexCache;
                RevisionIndexCache revisionIndexCache = mRevisionIndexCache;
                TreeCache treeCache = mTreeCache;
                PurgeExtensionCache purgeExtensionCache = mPurgeExtensionCache;
                BlobIndexCache blobIndexCache = mBlobIndexCache;

                // If even one injected cache is null, all five are rebuilt together in one new
                // CachesContainer, so the walk never mixes shared and private caches. The item
                // name cache is always the injected one.
                if (AreFsCacheDisabled(childItemIndexCache, revisionIndexCache, treeCache,
                    purgeExtensionCache, blobIndexCache))
                {
                    CachesContainer cachesContainer = new CachesContainer();

                    childItemIndexCache = ChildItemIndexCache.Build(
                        mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());
                    revisionIndexCache = RevisionIndexCache.Build(
                        mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());
                    treeCache = TreeCache.Build(
                        mMaxCachedTrees, cachesContainer, mShareFolder,
                        ServerConf.Get().IsMultiInstanceServer());
                    purgeExtensionCache = PurgeExtensionCache.Build(
                        mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());
                    blobIndexCache = BlobIndexCache.Build(
                        mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());
                }

                // TickCount only feeds the debug timing; beginDtm, taken before the calculation
                // starts, is the time SetAsReadyToPurge stores.
                int beginTime = Environment.TickCount;
                DateTime beginDtm = DateTime.UtcNow;

                if (!TryCalculateRevisionsToPurge(
                     orgId,
                     purgeId,
                     new RepId(purgeRow.RepId, purgeRow.RepModuleId),
                     cancellationToken,
                     mStorageFiles,
                     mItemNameCache,
                     childItemIndexCache,
                     revisionIndexCache,
                     treeCache,
                     blobIndexCache,
                     purgeExtensionCache,
                     mGetStorageDataSize))
                {
                    // A cancelled or aborted calculation moves the request from
                    // CalculatingRevisions back to CalculationQueued and reports false.
                    PurgeWriter.UpdatePurgeStatus(
                        purgeId,
                        PurgeStatus.CalculatingRevisions,
                        PurgeStatus.CalculationQueued,
                        purgesFile);
                    return false;
                }

                mLog.DebugFormat(
                    "Calculated revision for purge request {0} at {1} in {2}ms",
                    purgeId,
                    orgId,
                    Environment.TickCount - beginTime);

                // Marks the request ready with the calculation start time in ticks. This also runs
                // when nothing to purge was found, because the inner method reports success in
                // that case.
                PurgeWriter.SetAsReadyToPurge(purgeId, beginDtm.Ticks, purgesFile);

                // A success clears the error count, so the PurgeFailed threshold counts exceptions
                // since the last success.
                mNumErrorsForPurge.Remove(purgeId);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Calulate revisions to purge from request {0} at {1} failed due to error: {2}",
                    purgeId,
                    orgId,
                    ex.Message);

                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                // Error counts live only in this instance's dictionary and start at 0 for a purge
                // id not seen before.
                if (!mNumErrorsForPurge.TryGetValue(purgeId, out int numErrors))
                    numErrors = 0;

                mNumErrorsForPurge[purgeId] = ++numErrors;

                // Example: exceptions one to five each requeue the request. The sixth makes
                // numErrors 6, which exceeds 5, so the request is moved to PurgeFailed and
                // reported as handled. If that status write fails, the request is requeued instead
                // and false is returned.
                if (numErrors > 5 && TryUpdatePurgeRequestStatusOnError(
                    orgId, purgeId, PurgeStatus.PurgeFailed, mStorageFiles))
                {
                    return true;
                }

                TryUpdatePurgeRequestStatusOnError(
                    orgId, purgeId, PurgeStatus.CalculationQueued, mStorageFiles);

                return false;
            }
        }

        /// <summary>
        /// Moves a request from CalculatingRevisions, named as the expected current status, to the
        /// given status. Any exception is turned into an error log and false, because this already
        /// runs inside an error handler.
        /// </summary>
        static bool TryUpdatePurgeRequestStatusOnError(
            uint orgId,
            Guid purgeId,
            PurgeStatus status,
            StorageFiles storageFiles)
        {
            try
            {
                return PurgeWriter.UpdatePurgeStatus(
                    purgeId,
                    PurgeStatus.CalculatingRevisions,
                    status,
                    storageFiles.GetPurgesFile(orgId));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Calulate revisions to purge from request {0} at {1} cannot bediscarded due to error: {2}",
                    purgeId,
                    orgId,
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Runs the calculation for one repository. Returns false only when cancellation is seen at
        /// one of its checkpoints. An empty result at any stage (no resolvable extension, no
        /// matching file, no revision left) returns true with nothing written. Exceptions are not
        /// caught here and reach TryCalculate's handler.
        /// </summary>
        static bool TryCalculateRevisionsToPurge(
            uint orgId,
            Guid purgeId,
            RepId repId,
            CancellationToken cancellationToken,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            BlobIndexCache blobIndexCache,
            PurgeExtensionCache purgeExtensionCache,
            IGetStorageDataSize getStorageDataSize)
        {
            List<PurgeFileTypeRow> fileTypes = PurgeFileTypeReader.ReadAll(
                new FindPurgeFileTypeByPurgeId(purgeId),
                storageFiles.GetPurgeFileTypesFile(orgId));

            // Only file types whose extension offset resolves to a string in the organization's
            // purge extension cache take part; if none resolve, nothing is purged.
            Dictionary<string, uint> purgeExtensionOffsetByExtension = GetExtensionsToPurge(
                fileTypes, purgeExtensionCache.GetOrganizationCache(orgId));

            if (purgeExtensionOffsetByExtension.Count == 0)
                return true;

            // Changesets not yet Complete are excluded both from the sweep of unreached files and
            // from the final revision scan.
            HashSet<int> incompleteCsetIds = GetIncompleteCsetIds(
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (cancellationToken.IsCancellationRequested)
                return false;

            // Filled by the tree walks. revisionIdsToKeep holds the file revisions shown by walked
            // trees, and purgeItemsInfoByItemId holds each file to purge with its path and purge
            // extension offset.
            HashSet<int> revisionIdsToKeep = new HashSet<int>();
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId =
                new Dictionary<int, PurgeItemInfo>();

            FindItemsToPurgeAndRevisionsToKeep(
                orgId,
                repId,
                purgeExtensionOffsetByExtension,
                revisionIdsToKeep,
                purgeItemsInfoByItemId,
                incompleteCsetIds,
                storageFiles,
                itemNameCache,
                childItemIndexCache,
                revisionIndexCache,
                treeCache,
                cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return false;

            if (purgeItemsInfoByItemId.Count == 0)
                return true;

            // Scans every revision row for other revisions of the collected items;
            // GetAfterCsetIdsByPurgeItemId supplies the per-type time cut-off.
            List<RevisionRow> revisionsToPurge = FindRevisionsToPurge(
                orgId,
                repId,
                fileTypes,
                revisionIdsToKeep,
                purgeItemsInfoByItemId,
                incompleteCsetIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            // Items that ended with no revision to purge are dropped, so their paths are not
            // written to the purge paths file.
            FilterItemsWithouRevisionToPurge(revisionsToPurge, purgeItemsInfoByItemId);

            if (revisionsToPurge.Count == 0)
                return true;

            if (cancellationToken.IsCancellationRequested)
                return false;

            int beginTime = Environment.TickCount;

            Dictionary<int, long> storageSizeByRevisionId = getStorageDataSize.FromRevisions(
                orgId, repId, revisionsToPurge, cancellationToken);

            int purgeTime = Environment.TickCount - beginTime;

            // Only sizing that takes 100 ms or more is logged.
            if (purgeTime >= 100)
                mLog.DebugFormat(
                    "Time calcualting the size of {0} revision to purge at {1}@{2}@{3} {4}ms",
                    revisionsToPurge.Count,
                    purgeId,
                    repId,
                    orgId,
                    purgeTime);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // Writes the paths first and then the purge revision rows; the request status is
            // changed by the caller after this returns.
            SavePurgeRevisions(
                orgId, purgeId, revisionsToPurge, storageSizeByRevisionId,
                purgeItemsInfoByItemId, storageFiles);

            return true;
        }

        /// <summary>
        /// Builds the extension-to-offset map used to test file names. Offsets unknown to the cache
        /// are skipped, and two types resolving to the same string keep the last offset. Keys are
        /// compared, case sensitively, with Path.GetExtension output, which includes the leading
        /// dot, so '.PSD' and '.psd' are different keys.
        /// </summary>
        static Dictionary<string, uint> GetExtensionsToPurge(
            List<PurgeFileTypeRow> fileTypes,
            ThreadSafeBidirectionalCache<string, uint> repPurgeExtensionCache)
        {
            Dictionary<string, uint> extensions = new Dictionary<string, uint>(
                fileTypes.Count, StringComparer.InvariantCulture);

            foreach (PurgeFileTypeRow type in fileTypes)
            {
                if (!repPurgeExtensionCache.TryGetReverse(type.ExtensionOffset, out string ext))
                    continue;

                extensions[ext] = type.ExtensionOffset;
            }

            return extensions;
        }

        /// <summary>
        /// Walks the memory-mapped changesets file from offset 10 in 53-byte strides, reading each
        /// position as a ChangesetRow and skipping rows with a negative Id. Returns the ChangesetId
        /// of every remaining row whose State is not Complete, so the set collects changeset ids.
        /// The read pointer is released in finally even if a read throws.
        /// </summary>
        static unsafe HashSet<int> GetIncompleteCsetIds(IMemoryMappedStorageFile changesetsFile)
        {
            long fileSize;
            byte* basePt = changesetsFile.AcquireReadPointer(out fileSize);

            try
            {
                HashSet<int> revisionIdsToKeep = new HashSet<int>();

                for (long offset = 10;
                    offset < fileSize;
                    offset += 53)
                {
                    ChangesetRow row = *(ChangesetRow*)(basePt + offset);

                    if (row.Id < 0)
                        continue;

                    if (row.State == (int)ChangesetRow.ChangesetState.Complete)
                        continue;

                    revisionIdsToKeep.Add(row.ChangesetId);
                }

                return revisionIdsToKeep;
            }
            finally
            {
                changesetsFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Runs two passes that share the processed and discarded sets, so the second pass skips
        /// everything the first settled. The first pass walks the trees of changesets referenced by
        /// branches and labels, newest first. The second handles files those trees never reached.
        /// </summary>
        static void FindItemsToPurgeAndRevisionsToKeep(
            uint orgId,
            RepId repId,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            HashSet<int> revisionIdsToKeep,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            HashSet<int> incompleteCsetIds,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            CancellationToken cancellationToken)
        {
            // processedFileItemIds holds items already judged. discardedFileNameOffsets holds name
            // offsets whose extension is not purged, letting later files with the same name skip
            // the string lookup. processedDirRevIds holds directory revisions already walked in
            // any tree.
            HashSet<int> processedFileItemIds = new HashSet<int>();
            HashSet<uint> discardedFileNameOffsets = new HashSet<uint>();
            HashSet<int> processedDirRevIds = new HashSet<int>();

            ThreadSafeCache<int, long> repChildrenIndex =
                childItemIndexCache.GetRepositoryCache(orgId, repId);

            ThreadSafeBidirectionalCache<string, uint> repItemNameCache =
                itemNameCache.GetRepositoryCache(orgId, repId);

            ThreadSafeCache<int, long> repRevisionsIndex =
                revisionIndexCache.GetRepositoryCache(orgId, repId);

            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache =
                treeCache.GetRepositoryTreeCache(orgId, repId).GetNodeByRevIdCache();

            ProcessTreesToPreserveLoadedRevisions(
                orgId,
                repId,
                extensionOffsetToPurgeByExtension,
                processedFileItemIds,
                discardedFileNameOffsets,
                processedDirRevIds,
                revisionIdsToKeep,
                purgeItemsInfoByItemId,
                storageFiles,
                repChildrenIndex,
                repItemNameCache,
                repRevisionsIndex,
                repNodeByRevIdCache,
                cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return;

            ProcessNotLoadedItemsOnTheTreesToPreserve(
                orgId,
                repId,
                extensionOffsetToPurgeByExtension,
                processedFileItemIds,
                discardedFileNameOffsets,
                processedDirRevIds,
                purgeItemsInfoByItemId,
                incompleteCsetIds,
                storageFiles,
                repChildrenIndex,
                repItemNameCache,
                repRevisionsIndex,
                repNodeByRevIdCache,
                cancellationToken);
        }

        /// <summary>
        /// Walks each branch and label tree in turn. Revisions of purge items met in these trees go
        /// into revisionIdsToKeep, so the versions those trees show survive. Trees are taken newest
        /// first, and the path recorded for a purge item comes from the first tree that registers
        /// it.
        /// </summary>
        static void ProcessTreesToPreserveLoadedRevisions(
            uint orgId,
            RepId repId,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            HashSet<int> processedFileItemIds,
            HashSet<uint> discardedFileNameOffsets,
            HashSet<int> processedDirRevIds,
            HashSet<int> revisionIdsToKeep,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            StorageFiles storageFiles,
            ThreadSafeCache<int, long> repChildrenIndex,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache,
            ThreadSafeCache<int, long> repRevisionsIndex,
            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache,
            CancellationToken cancellationToken)
        {
            List<ChangesetRow> subTreeChangesetsOrderedByRecent = GetChangesetsOfTheTreeToPreserveSortByRecent(
                orgId, repId, storageFiles);

            if (subTreeChangesetsOrderedByRecent.Count == 0)
                return;

            IMemoryMappedStorageFile revisionsFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);
            IMemoryMappedStorageFile childrenFile = storageFiles.GetRepositoryChildItemDataFile(orgId, repId);

            // Cancellation is checked between trees and inside each walk. A cancelled walk leaves
            // partial sets, and the caller then returns false without using them.
            foreach (ChangesetRow cset in subTreeChangesetsOrderedByRecent)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                int beginTime = Environment.TickCount;

                ProcessTree(
                    cset.RootRevId,
                    extensionOffsetToPurgeByExtension,
                    processedDirRevIds,
                    processedFileItemIds,
                    revisionIdsToKeep,
                    purgeItemsInfoByItemId,
                    discardedFileNameOffsets,
                    repChildrenIndex,
                    repItemNameCache,
                    repRevisionsIndex,
                    repNodeByRevIdCache,
                    childrenFile,
                    revisionsFile,
                    cancellationToken);

                int totalTreeTime = Environment.TickCount - beginTime;

                if (totalTreeTime > 100)
                    mLog.DebugFormat(
                        "Process slow tree (to preserve loaded revisions) for {0}@{1}@{2} in {3} ms",
                        cset.ChangesetId,
                        repId,
                        orgId,
                        totalTreeTime);
            }
        }

        /// <summary>
        /// Second pass, for files no walked tree reached. It takes each such file's last non-empty
        /// revision and drops those the tree cache proves to have a non-purged extension. It then
        /// walks the trees of the changesets holding the rest. Kept revisions from these walks go
        /// into the local revIdsToKeep, so only purge item info and the shared processed and
        /// discarded sets carry out of this pass.
        /// </summary>
        static void ProcessNotLoadedItemsOnTheTreesToPreserve(
            uint orgId,
            RepId repId,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            HashSet<int> processedFileItemIds,
            HashSet<uint> discardedFileNameOffsets,
            HashSet<int> processedDirRevIds,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            HashSet<int> incompleteCsetIds,
            StorageFiles storageFiles,
            ThreadSafeCache<int, long> repChildrenIndex,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache,
            ThreadSafeCache<int, long> repRevisionsIndex,
            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache,
            CancellationToken cancellationToken)
        {
            IMemoryMappedStorageFile revisionsFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);

            List<RevisionRow> lastRevisionForNotProcessedFiles =
                GetLastNonEmptyRevisionForNotProcessedFiles(
                    revisionsFile, processedFileItemIds, incompleteCsetIds);

            if (lastRevisionForNotProcessedFiles.Count == 0)
                return;

            if (cancellationToken.IsCancellationRequested)
                return;

            lastRevisionForNotProcessedFiles = FilterNotPurgedItemsFromTreeCache(
                lastRevisionForNotProcessedFiles,
                extensionOffsetToPurgeByExtension,
                processedFileItemIds,
                discardedFileNameOffsets,
                repItemNameCache,
                repNodeByRevIdCache);

            if (lastRevisionForNotProcessedFiles.Count == 0)
                return;

            if (cancellationToken.IsCancellationRequested)
                return;

            // These are the changesets holding those last revisions. Each one's root tree is
            // walked, and directories already walked are skipped through the shared
            // processedDirRevIds.
            List<ChangesetRow> changesetToPreserve = ChangesetReader.Read(
                new FindByChangesetIds(lastRevisionForNotProcessedFiles.Select(r => r.ChangesetId).ToHashSet()),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            IMemoryMappedStorageFile childrenFile = storageFiles.GetRepositoryChildItemDataFile(orgId, repId);

            HashSet<int> revIdsToKeep = new HashSet<int>();

            foreach (ChangesetRow cset in changesetToPreserve)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                int beginTime = Environment.TickCount;
                ProcessTree(
                    cset.RootRevId,
                    extensionOffsetToPurgeByExtension,
                    processedDirRevIds,
                    processedFileItemIds,
                    revIdsToKeep,
                    purgeItemsInfoByItemId,
                    discardedFileNameOffsets,
                    repChildrenIndex,
                    repItemNameCache,
                    repRevisionsIndex,
                    repNodeByRevIdCache,
                    childrenFile,
                    revisionsFile,
                    cancellationToken);

                int totalTreeTime = Environment.TickCount - beginTime;

                if (totalTreeTime > 100)
                    mLog.DebugFormat(
                        "Process slow tree (for not loaded items) for {0}@{1}@{2} in {3} ms",
                        cset.ChangesetId,
                        repId,
                        orgId,
                        totalTreeTime);
            }
        }

        /// <summary>
        /// Uses the tree cache to settle revisions without walking trees, and returns the input
        /// list unchanged when that cache is empty. A revision with no cached node stays in the
        /// list for the walk. A cached node whose name lacks a purge extension marks its item
        /// processed, discards its name offset when the name is in the name cache, and is dropped.
        /// Matching names stay in the list.
        /// </summary>
        static List<RevisionRow> FilterNotPurgedItemsFromTreeCache(
            List<RevisionRow> lastRevisionForNotProcessedFiles,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            HashSet<int> processedFileItemIds,
            HashSet<uint> discardedFileNameOffsets,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache,
            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache)
        {
            if (repNodeByRevIdCache.IsEmpty())
                return lastRevisionForNotProcessedFiles;

            List<RevisionRow> revisionIdsToNotFilter = new List<RevisionRow>(
                lastRevisionForNotProcessedFiles.Count);

            foreach(RevisionRow row in lastRevisionForNotProcessedFiles)
            {
                if(!repNodeByRevIdCache.TryGetRevisionNode(row.Id, out TreeNode node))
                {
                    // Tree cache is not complete but be can't discard
                    // the item until we fully explore the tree nodes
                    revisionIdsToNotFilter.Add(row);
                    continue;
                }

                if (!TryGetExtensionOffsetToPurge(
                    node.Name, extensionOffsetToPurgeByExtension, out _))
                {
                    // Marking the item processed keeps the later tree walks from judging it again.
                    processedFileItemIds.Add((int)node.RevInfo.ItemId);

                    if (repItemNameCache.TryGetDirect(
                            node.Name, out uint nameOffset))
                        discardedFileNameOffsets.Add(nameOffset);

                    continue;
                }

                revisionIdsToNotFilter.Add(row);
            }

            return revisionIdsToNotFilter;
        }

        /// <summary>
        /// Scans the revisions file from offset 10 in 74-byte strides, reading each position as a
        /// RevisionRow and keeping, per item, the row seen last in file order. It skips deleted
        /// rows (negative Id), directories, xlinks, empty revisions, rows with a negative changeset
        /// id, rows in incomplete changesets and items already processed. Example: rows for item 7
        /// with sizes 10, 0 and 20, in that order, leave the third row.
        /// </summary>
        static unsafe List<RevisionRow> GetLastNonEmptyRevisionForNotProcessedFiles(
            IMemoryMappedStorageFile revisionsFile,
            HashSet<int> processedFileItemIds,
            HashSet<int> incompleteCsetIds)
        {
            long fileSize;
            byte* basePt = revisionsFile.AcquireReadPointer(out fileSize);

            try
            {
                Dictionary<int, RevisionRow> lastRevisionForNotProcessedFiles =
                    new Dictionary<int, RevisionRow>();

                for (long offset = 10;
                    offset < fileSize;
                    offset += 74)
                {
                    RevisionRow current = *(RevisionRow*)(basePt + offset);

                    if (current.Id < 0)
                        continue;

                    if (current.Type == (int)EnumRevisionType.enDirectory
                        || current.Type == (int)EnumRevisionType.enXLink)
                        continue;

                    if (current.Size == 0)
                        continue;

                    if (current.ChangesetId < 0)
                        continue;

                    if (incompleteCsetIds.Contains(current.ChangesetId))
                        continue;

                    if (processedFileItemIds.Contains(current.ItemId))
                        continue;

                    lastRevisionForNotProcessedFiles[current.ItemId] = current;
                }

                return new List<RevisionRow>(lastRevisionForNotProcessedFiles.Values);
            }
            finally
            {
                revisionsFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Breadth-first walk of one tree from its root directory revision. Directories whose node
        /// is in the tree cache go to ProcessSubTreeFromCache; the rest are read from the child
        /// items file through the children index. File revisions whose item id the tree cache
        /// cannot give are resolved in one pass at the end by ProcessPendingFiles, which
        /// cancellation skips.
        /// </summary>
        static void ProcessTree(
            int rootRevId,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            HashSet<int> processedDirRevIds,
            HashSet<int> processedFileItemIds,
            HashSet<int> revisionIdsToKeep,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            HashSet<uint> discardedFileNameOffsets,
            ThreadSafeCache<int, long> repChildrenIndex,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache,
            ThreadSafeCache<int, long> repRevisionsIndex,
            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache,
            IMemoryMappedStorageFile childrenFile,
            IMemoryMappedStorageFile revisionsFile,
            CancellationToken cancellationToken)
        {
            // The root is only checked here, not added; processedDirRevIds is filled with child
            // directories.
            if (processedDirRevIds.Contains(rootRevId))
                return;

            List<int> notPurgedRevIdsToSolveItemId = new List<int>();
            Dictionary<int, PendingPurgeItemInfo> purgedItemsToSolveItemIdByRevId =
                new Dictionary<int, PendingPurgeItemInfo>();

            Dictionary<int, DirInfo> dirInfoByRevId = new Dictionary<int, DirInfo>();
            // ParentRevId -1 marks the root, where path building stops and adds the leading '/';
            // the root's name offset is never read.
            DirInfo rootDir = new DirInfo(-1, rootRevId, 0);
            dirInfoByRevId[rootDir.RevId] = rootDir;

            Queue<DirInfo> pendingDirectories = new Queue<DirInfo>();
            pendingDirectories.Enqueue(rootDir);

            using (ChildItemReader childItemReader =
                ChildItemReader.Build(childrenFile))
            {
                while (pendingDirectories.Count > 0)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    DirInfo processDirInfo = pendingDirectories.Dequeue();

                    // When the tree cache holds this directory's node, its contents are taken from
                    // the cache instead of the child items file. Cached subdirectories are walked
                    // there and not enqueued here, and a cached directory with no children needs
                    // nothing.
                    if (repNodeByRevIdCache.TryGetRevisionNode(processDirInfo.RevId, out TreeNode subTree))
                    {
                        if (subTree.ChildrenCount != 0)
                            ProcessSubTreeFromCache(
                                subTree,
                                extensionOffsetToPurgeByExtension,
                                processedDirRevIds,
                                processedFileItemIds,
                                revisionIdsToKeep,
                                purgeItemsInfoByItemId,
                                discardedFileNameOffsets,
                                dirInfoByRevId,
                                repNodeByRevIdCache,
                                repItemNameCache);

                        continue;
                    }

                    // A directory revision with no entry in the children index is skipped, and its
                    // contents are left unexamined.
                    if (!repChildrenIndex.TryGet(processDirInfo.RevId, out long childIndex))
                        continue;

                    List<ChildItemRow> childItemRow = childItemReader.ReadDirectoryChildren(childIndex);

                    for (int i = 0; i < childItemRow.Count; i++)
                    {
                        ChildItemRow child = childItemRow[i];

                        if (child.ChildType == ChildType.Xlink)
                        {
                            // the xlink revision won't be purged.
                            // NOTE: loading xlink trees can make the whole
                            // process too slow if the xlink tree is big
                            continue;
                        }

                        if (child.ChildType == ChildType.Directory)
                        {
                            // Add returns false for a directory revision already walked in this or
                            // an earlier tree, so a shared subtree is walked only once in the
                            // whole run.
                            if (!processedDirRevIds.Add(child.RevisionId))
                                continue;

                            // The child's DirInfo records this directory as its parent along with
                            // its own name offset, which is one step of GetPath's climb.
                            DirInfo dirInfo = new DirInfo(
                                processDirInfo.RevId, child.RevisionId, child.NameOffset);
                            dirInfoByRevId[dirInfo.RevId] = dirInfo;

                            pendingDirectories.Enqueue(dirInfo);
                            continue;
                        }

                        ProcessFileChild(
                            processDirInfo.RevId,
                            ref child,
                            extensionOffsetToPurgeByExtension,
                            processedFileItemIds,
                            revisionIdsToKeep,
                            purgeItemsInfoByItemId,
                            discardedFileNameOffsets,
                            notPurgedRevIdsToSolveItemId,
                            purgedItemsToSolveItemIdByRevId,
                            dirInfoByRevId,
                            repNodeByRevIdCache,
                            repItemNameCache);
                    }
                }
            }

            if (cancellationToken.IsCancellationRequested)
                return;

            // Runs after the walk so that every revision needing an item id is read in a single
            // pass over the revisions file, with dirInfoByRevId complete for path building.
            ProcessPendingFiles(
                notPurgedRevIdsToSolveItemId,
                purgedItemsToSolveItemIdByRevId,
                dirInfoByRevId,
                processedFileItemIds,
                purgeItemsInfoByItemId,
                repItemNameCache,
                repRevisionsIndex,
                revisionsFile);
        }

        /// <summary>
        /// Breadth-first walk over a cached subtree, applying the rules ProcessFileChild uses for
        /// files whose item id is known. parentNodeByRevId maps each enqueued directory's revision
        /// id to the node it was found under, so GetPathFromCachedSubTree can climb back to
        /// subTree. Nodes without revision info and symlinks are skipped. Directories already
        /// walked anywhere are not entered again, and empty directories are marked but not
        /// enqueued.
        /// </summary>
        static void ProcessSubTreeFromCache(
            TreeNode subTree,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            HashSet<int> processedDirRevIds,
            HashSet<int> processedFileItemIds,
            HashSet<int> revisionIdsToKeep,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            HashSet<uint> discardedFileNameOffsets,
            Dictionary<int, DirInfo> dirInfoByRevId,
            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache)
        {
            Dictionary<long, TreeNode> parentNodeByRevId = new Dictionary<long, TreeNode>();
            Queue<TreeNode> subTreeExplorationPending = new Queue<TreeNode>();
            subTreeExplorationPending.Enqueue(subTree);

            while (subTreeExplorationPending.Count > 0)
            {
                TreeNode parentNode = subTreeExplorationPending.Dequeue();

                foreach (TreeNode node in parentNode.Children)
                {
                    if (node.RevInfo == null)
                        continue;

                    if (node.RevInfo.Type == EnumRevisionType.enSymLink)
                    {
                        // the symlink revision won't be purged.
                        continue;
                    }

                    if (node.RevInfo.Type == EnumRevisionType.enDirectory)
                    {
                        if (!processedDirRevIds.Add((int)node.RevInfo.Id))
                            continue;

                        if (node.ChildrenCount == 0)
                            continue;

                        parentNodeByRevId[node.RevInfo.Id] = parentNode;
                        subTreeExplorationPending.Enqueue(node);
                        continue;
                    }

                    // For a file, a revision already kept ends here. A revision of an item already
                    // chosen for purging is kept, because it is the version this tree shows.
                    // Otherwise the item is judged only the first time it is met.
                    int revId = (int)node.RevInfo.Id;

                    if (revisionIdsToKeep.Contains(revId))
                        continue;

                    int itemId = (int)node.RevInfo.ItemId;

                    if (purgeItemsInfoByItemId.ContainsKey(itemId))
                    {
                        revisionIdsToKeep.Add(revId);
                        continue;
                    }

                    if (!processedFileItemIds.Add(itemId))
                        continue;

                    // A name missing from the name cache leaves the item marked processed but
                    // neither kept nor purged.
                    if (!repItemNameCache.TryGetDirect(
                            node.Name, out uint nameOffset))
                        continue;

                    if (discardedFileNameOffsets.Contains(nameOffset))
                        continue;

                    // A name without a purged extension has its offset discarded, so later files
                    // with the same name skip the extension test.
                    if (!TryGetExtensionOffsetToPurge(
                        node.Name, extensionOffsetToPurgeByExtension, out uint extensionOffset))
                    {
                        discardedFileNameOffsets.Add(nameOffset);
                        continue;
                    }

                    // The first revision met of a new purge item is kept, and its path is resolved
                    // now, while the chain of parent nodes is known.
                    revisionIdsToKeep.Add(revId);

                    purgeItemsInfoByItemId.Add(
                        itemId,
                        new PurgeItemInfo(
                            GetPathFromCachedSubTree(
                                parentNode,
                                revId,
                                node.Name,
                                subTree,
                                parentNodeByRevId,
                                dirInfoByRevId,
                                repItemNameCache),
                            extensionOffset));
                }
            }
        }

        /// <summary>
        /// Builds the '/'-rooted path of a file found in a cached subtree. It climbs cached parents
        /// from dirNode up to subTree, then places subTree through dirInfoByRevId: at the root it
        /// prefixes '/', otherwise GetPath supplies subTree's own path. Example: subTree 'src' sits
        /// under the root and holds 'img' with 'a.psd'. The climb gives 'img/a.psd', GetPath gives
        /// '/src', and the result is '/src/img/a.psd'.
        /// </summary>
        static string GetPathFromCachedSubTree(
            TreeNode dirNode,
            int fileRevId,
            string fileName,
            TreeNode subTree,
            Dictionary<long, TreeNode> parentNodeByRevId,
            Dictionary<int, DirInfo> dirInfoByRevId,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache)
        {
            string path = fileName;

            // Nodes are compared by reference, so the climb stops at the exact node the cached
            // walk started from; a missing cached parent logs and returns the partial path without
            // the leading '/'.
            while (dirNode != subTree)
            {
                path = dirNode.Name + "/" + path;

                if (!parentNodeByRevId.TryGetValue(dirNode.RevInfo.Id, out TreeNode parent))
                {
                    mLog.ErrorFormat(
                        "Path for revId {0} cannot be resolved (partial resolution: {1}). Missing parent for directory revId {2}.",
                        fileRevId,
                        path,
                        dirNode.RevInfo.Id);
                    return path;
                }

                dirNode = parent;
            }

            if (!dirInfoByRevId.TryGetValue((int)subTree.RevInfo.Id, out DirInfo subTreeDirInt))
            {
                mLog.ErrorFormat(
                    "Path for revId {0} cannot be resolved (partial resolution: {1}). Missing info for directory revId {2}.",
                    fileRevId,
                    path,
                    subTree.RevInfo.Id);
            }

            if (subTreeDirInt.ParentRevId == -1)
                return Path.AltDirectorySeparatorChar + path;

            string partialParentPath = GetPath(
                subTreeDirInt.ParentRevId,
                (int)subTree.RevInfo.Id,
                subTree.Name,
                dirInfoByRevId,
                repItemNameCache);

            return partialParentPath + Path.AltDirectorySeparatorChar + path;
        }

        /// <summary>
        /// Resolves the item ids the tree cache could not give. Each collected revision id becomes
        /// a revisions-file offset through the revisions index (ids without an entry are dropped),
        /// and the row is read there and its item marked processed. A pending purge revision whose
        /// item is not yet registered registers it, with its path from GetPath. Revisions with
        /// discarded names only mark their items processed. The pending purge revisions were
        /// already put in revisionIdsToKeep by ProcessFileChild.
        /// </summary>
        static unsafe void ProcessPendingFiles(
            List<int> notPurgedRevIdsToSolveItemId,
            Dictionary<int, PendingPurgeItemInfo> purgedItemsToSolveItemIdByRevId,
            Dictionary<int, DirInfo> dirInfoByRevId,
            HashSet<int> processedFileItemIds,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache,
            ThreadSafeCache<int, long> repRevisionsIndex,
            IMemoryMappedStorageFile revisionsFile)
        {
            List<long> revisionOffsetsToFind = new List<long>(
                notPurgedRevIdsToSolveItemId.Count + purgedItemsToSolveItemIdByRevId.Count);

            foreach (int revId in notPurgedRevIdsToSolveItemId)
            {
                if (repRevisionsIndex.TryGet(revId, out long index))
                    revisionOffsetsToFind.Add(index);
            }

            foreach (int revId in purgedItemsToSolveItemIdByRevId.Keys)
            {
                if (repRevisionsIndex.TryGet(revId, out long index))
                    revisionOffsetsToFind.Add(index);
            }

            long fileSize;
            byte* basePt = revisionsFile.AcquireReadPointer(out fileSize);

            try
            {
                foreach (long revisionOffset in revisionOffsetsToFind)
                {
                    if (revisionOffset > fileSize)
                        continue;

                    RevisionRow rev = *(RevisionRow*)(basePt + revisionOffset);

                    processedFileItemIds.Add(rev.ItemId);

                    // If an earlier tree or another file of this walk already registered the item,
                    // its first path stays.
                    if (!purgeItemsInfoByItemId.ContainsKey(rev.ItemId) &&
                        purgedItemsToSolveItemIdByRevId.TryGetValue(rev.Id, out PendingPurgeItemInfo info))
                    {
                        purgeItemsInfoByItemId[rev.ItemId] = new PurgeItemInfo(
                        GetPath(
                            info.DirRevId,
                            info.FileRevId,
                            info.Name,
                            dirInfoByRevId,
                            repItemNameCache),
                        info.purgeExtensionOffset);
                    }
                }
            }
            finally
            {
                revisionsFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Judges one file child read from disk, and ends at once for a revision already kept. When
        /// the tree cache cannot give the item id, the decision rests on the name alone and the
        /// item id is deferred to ProcessPendingFiles. A matching name keeps the revision and
        /// records pending info, while any other name queues the revision only so its item gets
        /// marked processed. When the item id is known, the rules of the cached walk apply.
        /// </summary>
        static void ProcessFileChild(
            int dirRevId,
            ref ChildItemRow child,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            HashSet<int> processedFileItemIds,
            HashSet<int> revisionIdsToKeep,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            HashSet<uint> discardedFileNameOffsets,
            List<int> notPurgedRevIdsToSolveItemId,
            Dictionary<int, PendingPurgeItemInfo> purgedItemsToSolveItemIdByRevId,
            Dictionary<int, DirInfo> dirInfoByRevId,
            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache)
        {
            if (revisionIdsToKeep.Contains(child.RevisionId))
                return;

            if (!repNodeByRevIdCache.TryGetRevisionItem(
                    child.RevisionId, out long itemId))
            {
                if (discardedFileNameOffsets.Contains(child.NameOffset))
                {
                    notPurgedRevIdsToSolveItemId.Add(child.RevisionId);
                    return;
                }

                // An unresolvable or empty name is treated like a non-matching extension: its
                // offset is discarded and the item is not purged.
                if (!repItemNameCache.TryGetReverse(child.NameOffset, out string name) ||
                    string.IsNullOrEmpty(name) ||
                    !TryGetExtensionOffsetToPurge(
                        name, extensionOffsetToPurgeByExtension, out uint extensionOffset))
                {
                    notPurgedRevIdsToSolveItemId.Add(child.RevisionId);

                    discardedFileNameOffsets.Add(child.NameOffset);
                    return;
                }

                revisionIdsToKeep.Add(child.RevisionId);
                purgedItemsToSolveItemIdByRevId[child.RevisionId] = new PendingPurgeItemInfo(
                    dirRevId, child.RevisionId, extensionOffset, name);
                return;
            }

            int itemIdInt = (int)itemId;

            // The item was already chosen in an earlier tree or elsewhere in this one, so this
            // revision is kept too, as the version this tree shows.
            if (purgeItemsInfoByItemId.ContainsKey(itemIdInt))
            {
                revisionIdsToKeep.Add(child.RevisionId);
                return;
            }

            // An item is judged once, by the name it has in the first tree that reaches it. A
            // later tree adds a kept revision only when the item was chosen.
            if (!processedFileItemIds.Add(itemIdInt))
                return;

            // The item is marked processed before the name test, so a file with a discarded name
            // stays settled.
            if (discardedFileNameOffsets.Contains(child.NameOffset))
                return;

            if (!repItemNameCache.TryGetReverse(child.NameOffset, out string itemName) ||
                string.IsNullOrEmpty(itemName) ||
                !TryGetExtensionOffsetToPurge(
                    itemName, extensionOffsetToPurgeByExtension, out uint purgeExtensionOffset))
            {
                discardedFileNameOffsets.Add(child.NameOffset);
                return;
            }

            revisionIdsToKeep.Add(child.RevisionId);
            purgeItemsInfoByItemId.Add(
                itemIdInt,
                new PurgeItemInfo(
                    GetPath(
                        dirRevId,
                        child.RevisionId,
                        itemName,
                        dirInfoByRevId,
                        repItemNameCache),
                    purgeExtensionOffset));
        }

        /// <summary>
        /// Matches on the final extension only, as Path.GetExtension returns it with its leading
        /// dot: 'a.tar.gz' is tested as '.gz'. A name with no extension yields an empty string,
        /// which never matches and reports offset 0.
        /// </summary>
        static bool TryGetExtensionOffsetToPurge(
            string name,
            Dictionary<string, uint> extensionOffsetToPurgeByExtension,
            out uint purgeExtensionOffset)
        {
            string extension = Path.GetExtension(name);

            if (string.IsNullOrEmpty(extension))
            {
                purgeExtensionOffset = 0;
                return false;
            }

            return extensionOffsetToPurgeByExtension.TryGetValue(
                extension, out purgeExtensionOffset);
        }

        /// <summary>
        /// Builds a '/'-rooted path by climbing DirInfo parents from dirRevId and prefixing each
        /// directory's name from the name cache. Example: root R (parent -1) holds directory D,
        /// named 'docs', which holds 'a.psd'. The first step gives 'docs/a.psd', and the next
        /// reaches R and returns '/docs/a.psd'. A missing name or directory entry logs an error and
        /// returns the partial path without the leading '/'. revId only appears in those log
        /// messages.
        /// </summary>
        static string GetPath(
            int dirRevId,
            int revId,
            string name,
            Dictionary<int, DirInfo> dirInfoByRevId,
            ThreadSafeBidirectionalCache<string, uint> repItemNameCache)
        {
            string path = name;
            while (dirInfoByRevId.TryGetValue(dirRevId, out DirInfo info))
            {
                if (info.ParentRevId == -1)
                    return Path.AltDirectorySeparatorChar + path;

                if (!repItemNameCache.TryGetReverse(info.NameOffset, out string dirName))
                {
                    mLog.ErrorFormat(
                        "Path for revId {0} cannot be resolved (partial resolution: {1}). Child name offset {2} not found.",
                        revId,
                        path,
                        info.NameOffset);
                    return path;
                }

                dirRevId = info.ParentRevId;
                path = dirName + Path.AltDirectorySeparatorChar + path;
            }

            mLog.ErrorFormat(
                "Path for revId {0} cannot be resolved (partial resolution: {1}). Missing info for directory revId {2}.",
                revId,
                path,
                dirRevId);

            return path;
        }

        /// <summary>
        /// Collects the changeset ids referenced by any branch row or label row, drops id 0, reads
        /// those changesets and reverses the order ChangesetReader returns them in. The caller
        /// walks them in that reversed order, which the method name calls newest first.
        /// </summary>
        static List<ChangesetRow> GetChangesetsOfTheTreeToPreserveSortByRecent(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            HashSet<int> subTreesBaseChangesets = new HashSet<int>(BranchReader.ReadAll(
                storageFiles.GetRepositoryBranchesFile(orgId, repId))
                .Select(br => br.ChangesetId));

            subTreesBaseChangesets.UnionWith(LabelReader.ReadAll(
                storageFiles.GetRepositoryLabelsFile(orgId, repId))
                .Select(lb => lb.ChangesetId));

            subTreesBaseChangesets.Remove(0); // no root

            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetIds(subTreesBaseChangesets),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            csets.Reverse();

            return csets;
        }

        /// <summary>
        /// Combines the per-item changeset cut-offs with the revisions file scan. The result is the
        /// revision list before items without revisions are dropped.
        /// </summary>
        static List<RevisionRow> FindRevisionsToPurge(
            uint orgId,
            RepId repId,
            List<PurgeFileTypeRow> fileTypes,
            HashSet<int> revisionIdsToKeep,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            HashSet<int> incompleteCsetIds,
            ThreadSafeCache<DataRequest, long> blobIndexCache,
            StorageFiles storageFiles)
        {
            Dictionary<int, HashSet<int>> afterCsetIdsByPurgeItemId = GetAfterCsetIdsByPurgeItemId(
                fileTypes, purgeItemsInfoByItemId, storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return ReadRevisionToPurge(
                revisionIdsToKeep,
                afterCsetIdsByPurgeItemId,
                incompleteCsetIds,
                blobIndexCache,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
        }

        /// <summary>
        /// For each purge item, gives the set of changesets later than its file type's cut-off,
        /// whose revisions must not be purged. fileTypes must be non-empty, since Min throws on an
        /// empty list; the caller only gets here after at least one type resolved. ToDictionary
        /// throws if two types share an ExtensionOffset.
        /// </summary>
        static unsafe Dictionary<int, HashSet<int>> GetAfterCsetIdsByPurgeItemId(
            List<PurgeFileTypeRow> fileTypes,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            IMemoryMappedStorageFile changesetsFile)
        {
            Dictionary<uint, PurgeFileTypeRow> typeByOffset = fileTypes.ToDictionary(t => t.ExtensionOffset);
            // maxTimestampForPrune holds the smallest BeforeTimeStamp among the types. Changesets
            // older than every cut-off can never protect a revision, so they are not collected.
            long maxTimestampForPrune = fileTypes.Min(t => t.BeforeTimeStamp);

            List<ChangesetRow> csets = new List<ChangesetRow>();
            long fileSize;
            byte* basePt = changesetsFile.AcquireReadPointer(out fileSize);

            Dictionary<long, HashSet<int>> csetIdsByAfterTimeStamp;

            try
            {
                // Uses the same 53-byte stride walk as GetIncompleteCsetIds. Only Complete
                // changesets with non-negative ids, stamped at or after the smallest cut-off, are
                // kept.
                for (long offset = 10;
                    offset < fileSize;
                    offset += 53)
                {
                    ChangesetRow current = *(ChangesetRow*)(basePt + offset);

                    if (current.Id < 0)
                        continue;
                    if(current.ChangesetId < 0)
                        continue;
                    if (current.State != (int)ChangesetRow.ChangesetState.Complete)
                        continue;
                    if (current.TimeStamp < maxTimestampForPrune)
                        continue;

                    csets.Add(current);
                }
            }
            finally
            {
                changesetsFile.ReleaseReadPointer();
            }

            csetIdsByAfterTimeStamp = new Dictionary<long, HashSet<int>>();

            // One set is built per distinct cut-off. Example: '.psd' has cut-off 100 and '.mp4'
            // has 200, and changesets are stamped 100, 150 and 250. Cut-off 100 reuses all three
            // ids, while 200 keeps only the changeset stamped 250. So a '.mp4' file keeps its
            // revision from that changeset, and its older revisions become candidates.
            foreach (PurgeFileTypeRow type in fileTypes)
            {
                if (csetIdsByAfterTimeStamp.ContainsKey(type.BeforeTimeStamp))
                    continue;

                csetIdsByAfterTimeStamp[type.BeforeTimeStamp] =
                    type.BeforeTimeStamp == maxTimestampForPrune
                    ? csets.Select(cs => cs.ChangesetId).ToHashSet()
                    : FindChangesetAfterTimeStamp(type.BeforeTimeStamp, csets);
            }

            Dictionary<int, HashSet<int>> afterCsetIdsByPurgeItemId =
                new Dictionary<int, HashSet<int>>(purgeItemsInfoByItemId.Count);

            foreach (var purgeItemInfo in purgeItemsInfoByItemId)
            {
                // An item whose extension offset matches no file type gets no entry, and
                // ReadRevisionToPurge then skips all its revisions.
                if (!typeByOffset.TryGetValue(
                    purgeItemInfo.Value.ExtensionOffset, out PurgeFileTypeRow purgeType))
                {
                    continue;
                }

                if (!csetIdsByAfterTimeStamp.TryGetValue(
                    purgeType.BeforeTimeStamp, out HashSet<int> afterCsetIds))
                {
                    afterCsetIds = new HashSet<int>(0);
                }

                afterCsetIdsByPurgeItemId[purgeItemInfo.Key] = afterCsetIds;
            }

            return afterCsetIdsByPurgeItemId;
        }

        /// <summary>
        /// Only strictly later changesets count: one stamped exactly at the cut-off is not in the
        /// set.
        /// </summary>
        static HashSet<int> FindChangesetAfterTimeStamp(
            long timeStamp, List<ChangesetRow> csets)
        {
            HashSet<int> csetIds = new HashSet<int>();

            foreach (ChangesetRow cset in csets)
            {
                if (cset.TimeStamp <= timeStamp)
                    continue;

                csetIds.Add(cset.ChangesetId);
            }

            return csetIds;
        }

        /// <summary>
        /// Scans every revision row in 74-byte strides from offset 10 and returns those to purge. A
        /// row qualifies only if it is a live, non-empty file revision in a complete changeset and
        /// no tree walk kept it. It must also belong to a purge item, sit outside that item's
        /// after-cut-off changesets, and have no entry in the blob index cache.
        /// </summary>
        static unsafe List<RevisionRow> ReadRevisionToPurge(
            HashSet<int> revisionIdsToKeep,
            Dictionary<int, HashSet<int>> afterCsetIdsByPurgeItemId,
            HashSet<int> incompleteCsetIds,
            ThreadSafeCache<DataRequest, long> blobIndexCache,
            IMemoryMappedStorageFile revisionsFile)
        {
            // One DataRequest is reused for every lookup: segment 0 and type enExternal stay
            // fixed, and only objId changes per row.
            DataRequest dataRequest = new DataRequest();
            dataRequest.segment = 0;
            dataRequest.type = EnumDataType.enExternal;

            List<RevisionRow> revisionsToPurge = new List<RevisionRow>();

            long fileSize;
            byte* basePt = revisionsFile.AcquireReadPointer(out fileSize);

            try
            {
                for (long offset = 10;
                    offset < fileSize;
                    offset += 74)
                {
                    RevisionRow current = *(RevisionRow*)(basePt + offset);

                    if (current.Id < 0)
                        continue;

                    if (current.Type == (int)EnumRevisionType.enDirectory
                        || current.Type == (int)EnumRevisionType.enXLink)
                        continue;

                    if (current.Size == 0)
                        continue;

                    if (current.ChangesetId < 0)
                        continue;

                    if (incompleteCsetIds.Contains(current.ChangesetId))
                        continue;

                    if (revisionIdsToKeep.Contains(current.Id))
                        continue;

                    if (!afterCsetIdsByPurgeItemId.TryGetValue(
                        current.ItemId, out HashSet<int> afterCsetIds))
                    {
                        continue;
                    }

                    if (afterCsetIds.Contains(current.ChangesetId))
                        continue;

                    dataRequest.objId = current.Id;
                    if (blobIndexCache.Contains(dataRequest))
                        continue;

                    revisionsToPurge.Add(current);
                }

                return revisionsToPurge;
            }
            finally
            {
                revisionsFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Removes from purgeItemsInfoByItemId every item with no revision in revisionsToPurge.
        /// Keys are collected first, because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        static void FilterItemsWithouRevisionToPurge(
            List<RevisionRow> revisionsToPurge,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId)
        {
            HashSet<int> processedItemIds = revisionsToPurge.Select(r => r.ItemId).ToHashSet();

            List<int> itemIdsToRemove = new List<int>();

            foreach (int itemId in purgeItemsInfoByItemId.Keys)
            {
                if (processedItemIds.Contains(itemId))
                    continue;

                itemIdsToRemove.Add(itemId);
            }

            foreach (int itemIdToRemove in itemIdsToRemove)
            {
                purgeItemsInfoByItemId.Remove(itemIdToRemove);
            }
        }

        /// <summary>
        /// Writes each distinct item path once to the purge paths file, pairing NameWriter.Write's
        /// returned offsets with the paths by index. It then writes one PurgeRevisionRow per
        /// revision: path offset, the item's extension offset, revision and changeset ids, storage
        /// size and a final false. Revisions whose item or path is missing are skipped, and a
        /// missing size is written as 0.
        /// </summary>
        static void SavePurgeRevisions(
            uint orgId,
            Guid purgeId,
            List<RevisionRow> revisionsToPurge,
            Dictionary<int, long> storageSizeByRevisionId,
            Dictionary<int, PurgeItemInfo> purgeItemsInfoByItemId,
            StorageFiles storageFiles)
        {
            List<PurgeRevisionRow> purgeRevisions = new List<PurgeRevisionRow>(
                revisionsToPurge.Count);

            // Distinct, so items sharing a path also share one stored name and offset.
            List<string> paths = purgeItemsInfoByItemId.Values
                .Select(item => item.Path)
                .Distinct()
                .ToList();

            List<long> pathOffsets = NameWriter.Write(
                paths, storageFiles.GetPurgePathsFile(orgId));

            Dictionary<string, long> purgePathOffsetByPaths = new Dictionary<string, long>(paths.Count);

            for (int i = 0; i < paths.Count; i++)
            {
                purgePathOffsetByPaths[paths[i]] = pathOffsets[i];
            }

            foreach (RevisionRow revision in revisionsToPurge)
            {
                if (!purgeItemsInfoByItemId.TryGetValue(revision.ItemId, out PurgeItemInfo item))
                    continue;

                if (!purgePathOffsetByPaths.TryGetValue(item.Path, out long pathOffset))
                    continue;

                if (!storageSizeByRevisionId.TryGetValue(
                        revision.Id, out long storageSize))
                {
                    storageSize = 0;
                }

                purgeRevisions.Add(new PurgeRevisionRow(
                    purgeId,
                    pathOffset,
                    item.ExtensionOffset,
                    revision.Id,
                    revision.ChangesetId,
                    storageSize,
                    false));
            }

            PurgeRevisionWriter.Write(
                purgeRevisions,
                storageFiles.GetPurgeRevisionsFile(orgId));
        }

        /// <summary>
        /// True when any of the caches is null; a single null is enough to make TryCalculate
        /// rebuild all five.
        /// </summary>
        static bool AreFsCacheDisabled(
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            PurgeExtensionCache purgeExtensionCache,
            BlobIndexCache blobIndexCache)
        {
            return childItemIndexCache == null ||
                revisionIndexCache == null ||
                treeCache == null ||
                purgeExtensionCache == null ||
                blobIndexCache == null;
        }

        /// <summary>
        /// Holds one item to purge: its path, taken from the first tree that registered it, and the
        /// matched extension offset, which finds the item's file type and cut-off.
        /// </summary>
        struct PurgeItemInfo
        {
            internal readonly string Path;
            internal readonly uint ExtensionOffset;

            internal PurgeItemInfo(string path, uint extensionOffset)
            {
                Path = path;
                ExtensionOffset = extensionOffset;
            }

            internal static readonly PurgeItemInfo Empty = new PurgeItemInfo(null, 0);
        }

        /// <summary>
        /// Holds one directory revision reached in a disk walk: the revision it sits under (-1 for
        /// the root) and its name offset, which are the links GetPath climbs.
        /// </summary>
        struct DirInfo
        {
            internal readonly int ParentRevId;
            internal readonly int RevId;
            internal readonly uint NameOffset;

            internal DirInfo(int parentRevId, int dirRevId, uint nameOffset)
            {
                ParentRevId = parentRevId;
                RevId = dirRevId;
                NameOffset = nameOffset;
            }
        }

        /// <summary>
        /// Holds a file revision whose name matched a purge extension but whose item id the tree
        /// cache could not give. It waits until ProcessPendingFiles reads the item id from the
        /// revisions file.
        /// </summary>
        struct PendingPurgeItemInfo
        {
            internal readonly int DirRevId;
            internal readonly int FileRevId;
            internal readonly uint purgeExtensionOffset;
            internal readonly string Name;

            internal PendingPurgeItemInfo(
                int dirRevId, int fileRevId, uint extensionOffset, string name)
            {
                DirRevId = dirRevId;
                FileRevId = fileRevId;
                purgeExtensionOffset = extensionOffset;
                Name = name;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// Exceptions counted per purge id since its last success, held only in this instance's
        /// memory.
        /// </summary>
        readonly Dictionary<Guid, int> mNumErrorsForPurge = new Dictionary<Guid, int>();
        readonly StorageFiles mStorageFiles;
        readonly ItemNameCache mItemNameCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly RevisionIndexCache mRevisionIndexCache;
        readonly TreeCache mTreeCache;
        readonly BlobIndexCache mBlobIndexCache;
        readonly PurgeExtensionCache mPurgeExtensionCache;
        readonly int mMaxCachedTrees;

        readonly ShareFolder mShareFolder;
        readonly IGetStorageDataSize mGetStorageDataSize;
    }
}
