/*
 * Deletes revision blobs from three places in a fixed order: the local write cache folder, cloud
 * storage through IDeleteRevisionBlobs, and the read cache. DeleteFiles only logs write cache
 * files it cannot delete. DeleteFilesImmediately retries them and throws if one still exists. Also
 * holds archive helpers that clear read cache segments and detect segments whose files are still
 * in the write cache.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal static class CloudDeleteBlobs
    {
        internal static void DeleteFiles(
            uint orgId,
            RepId repId,
            List<long> revIds,
            string writeCachePath,
            IDeleteRevisionBlobs deleteRevisionBlobs,
            Proxy readCache,
            bool bKeepDataInReadCache)
        {
            string orgFolder = OrganizationFolder.Get(orgId);

            string writeCacheRepPath = CacheRepositoryPath.Get(
                orgFolder, repId, writeCachePath);

            // The boolean result is ignored here; failed write cache deletions have already been
            // logged as warnings.
            DeleteRevisionsFromWriteCache(writeCacheRepPath, revIds);
            deleteRevisionBlobs.DeleteRevisions(orgId, repId, revIds);

            // When the flag is set, read cache copies remain.
            if (bKeepDataInReadCache)
                return;

            HashSet<long> revIdsToRemove = new HashSet<long>(revIds);

            readCache.DeleteRevisions(orgFolder, repId, revIdsToRemove);
        }

        internal static void DeleteFilesImmediately(
            uint orgId,
            RepId repId,
            List<long> revIds,
            string writeCachePath,
            IDeleteRevisionBlobs deleteRevisionBlobs,
            Proxy readCache)
        {
            string orgFolder = OrganizationFolder.Get(orgId);

            string writeCacheRepPath = CacheRepositoryPath.Get(
                orgFolder, repId, writeCachePath);

            // Here the result matters: a false value triggers a second, stricter pass after the
            // cloud and read cache deletions.
            bool deleteLocalCacheFilesSucceeded = DeleteRevisionsFromWriteCache(
                writeCacheRepPath, revIds);

            deleteRevisionBlobs.DeleteRevisionsImmediately(orgId, repId, revIds);

            readCache.DeleteRevisions(orgFolder, repId, new HashSet<long>(revIds));

            if (deleteLocalCacheFilesSucceeded)
                return;

            // Lists the revision files again and deletes whatever remains. A failure is rethrown
            // only if the file still exists; a file that vanished in the meantime is ignored.
            List<string> remainingCacheFilesToRemove =
                FindCacheRevisionFiles.Find(writeCacheRepPath, revIds);

            foreach (string file in remainingCacheFilesToRemove)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    if (File.Exists(file))
                        throw;
                }
            }
        }

        internal static void DeleteArchiveSegmentsFromReadCache(
            string server,
            RepId repId,
            ArchiveSegment[] segments,
            Proxy readCache)
        {
            foreach (ArchiveSegment segment in segments)
            {
                readCache.DeleteData(server, repId, segment.RevId, segment.Segment);
            }
        }

        /// <summary>
        /// Returns true as soon as any segment has a file at its read path in the write cache; an
        /// empty array returns false.
        /// </summary>
        internal static bool ExistArchiveSegmentInWriteCache(
            ArchiveSegment[] segments, string writeCacheRepPath)
        {
            foreach (ArchiveSegment segment in segments)
            {
                string fileAddressToWrite = CacheRevisionPath.GetFullPathToRead(
                    writeCacheRepPath, segment.RevId, (long)segment.Segment);
                if (File.Exists(fileAddressToWrite))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tries each file found for the revisions. One failure makes the result false, but the
        /// loop still attempts the rest.
        /// </summary>
        private static bool DeleteRevisionsFromWriteCache(
            string repFolder,
            List<long> revIds)
        {
            bool allFoldersRemoved = true;

            List<string> revisionFolders = FindCacheRevisionFiles.Find(repFolder, revIds);
            foreach (string revisionFolder in revisionFolders)
            {
                if (!TryDeleteFileFromWriteCache(revisionFolder))
                    allFoldersRemoved = false;
            }

            return allFoldersRemoved;
        }

        /// <summary>
        /// Never throws: any exception is logged as a warning and reported as false.
        /// </summary>
        private static bool TryDeleteFileFromWriteCache(string file)
        {
            try
            {
                File.Delete(file);
                return true;
            }
            catch (System.Exception ex)
            {
                mLog.WarnFormat(
                    "Cannot delete file '{0}' from write cache. Error: {1}",
                    file, ex.Message);
                return false;
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
