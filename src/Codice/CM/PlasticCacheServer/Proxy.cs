/*
 * Serves reads of revision data segments from an on-disk cache under a base path, downloading
 * missing segments from a server before reading them. ReadData removes duplicate requests and
 * checks which segment files exist, recording each hit in the shared LRU. It downloads the misses
 * through an injected downloader, coordinated through the DownloadList, then reads every requested
 * segment from disk into an ISaveResult, retrying up to three times. Deletion methods remove
 * segment files together with their LRU entries. ProxySavePackageResult adapts ISaveResult onto a
 * DataPacketBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// The constructor is private, so Build is the only way to get an instance, and it guarantees
    /// the base directory exists.
    /// </summary>
    internal class Proxy
    {
        readonly string mBaseCachePath;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly AutoCleanCacheContent mAutoCleanCache;
        /// <summary>
        /// One DownloadList per Proxy, shared by every concurrent ReadData call on this instance so
        /// they can see each other's in-flight downloads.
        /// </summary>
        readonly DownloadList mDownloadList = new DownloadList();

        Proxy(
            string dataPath,
            ProxyLeastRecentlyUsed lru,
            AutoCleanCacheContent autoCleanCache
            )
        {
            mBaseCachePath = dataPath;

            mLru = lru;
            mAutoCleanCache = autoCleanCache;
        }

        internal static Proxy Build(
            string dataPath,
            ProxyLeastRecentlyUsed lru,
            AutoCleanCacheContent autoCleanCache)
        {
            if (!Directory.Exists(dataPath))
                Directory.CreateDirectory(dataPath);

            return new Proxy(dataPath, lru, autoCleanCache);
        }

        internal string BasePath { get { return mBaseCachePath; } }
        internal ProxyLeastRecentlyUsed LruCache { get { return mLru; } }

        /// <summary>
        /// Read data and force to download it if segment doesn't exist.
        /// </summary>
        /// <param name="server">Server which the data will be downloaded</param>
        /// <param name="repId">The repository identifier of the repository to read</param>
        /// <param name="requests">A list with the data id and segment to read</param>
        /// <param name="downloadDataFromServer">A delegate that allows download the missing data from server</param>
        /// <param name="saveResult">A delegate that allows save blobs and missing requests</param>
        /// <param name="user">The user whom executes this action</param>
        internal void ReadData(
            string server,
            RepId repId,
            List<ReadDataObjIdPlusSegment> requests,
            IDownloadDataFromServer downloadDataFromServer,
            ISaveResult saveResult,
            SEID user)
        {
            int start = Environment.TickCount;
            int countMiss = 0;
            // Starts empty so that when nothing is missing TryRead gets an empty no-data list and
            // the log reports 0 Mb downloaded; it is not reset between retries, so a later attempt
            // with no misses reuses the previous attempt's result.
            DownloadResult response = new DownloadResult();
            try
            {
                string repoPath = CacheRepositoryPath.Get(server, repId, mBaseCachePath);

                // Note: Request CAN content 2 requests that only differ in the RequestedOffset value.
                //       Below the duplicateRequests are removed before reading the revisions.
                List<DataObjIdPlusSegment> instanceRequests =
                    FilterDuplicatedRequests(requests.Select(r => r.Data).ToList());

                // In order to handle the failure case scenario where the cache is accessed while another
                // thread/process is doing a cleanup, we try up to 3 times. The last attempt continues
                // even if some files are missing.
                for (int retry = 0; retry < 3; retry++)
                {
                    // Check if missing data, if not loop is not executed
                    //
                    // On a retry, checking if data is in cache again is important since a previous
                    // TryRead may have failed on missing data.

                    List<DataObjIdPlusSegment> notInCacheRequests =
                        CheckIfDataExistsInCache(server, repId, instanceRequests, repoPath, mLru);

                    // Download missing data only if there is something missing
                    if (notInCacheRequests.Count > 0)
                    {
                        // DownloadMissingAndCache also checks if data not already available in the
                        // cache through CheckIfDataExistsInCache
                        response = DownloadMissingAndCache(
                            server, repId,
                            notInCacheRequests,
                            repoPath,
                            mDownloadList, mLru, downloadDataFromServer, mAutoCleanCache,
                            user);
                    }

                    // Accumulates across retries, so a segment missing in two attempts counts
                    // twice; the log compares this against the undeduplicated request count, e.g.
                    // 4 requests with 1 miss logs "mixed", 0 misses "cache", 4 misses "downl".
                    countMiss += notInCacheRequests.Count;

                    // Read from disk. On the last attempt try to read as much
                    // as possible even if some data is missing
                    if (ReadFromDisk.TryRead(
                            requests,
                            response.RequestsThatReturnedNoData,
                            repoPath,
                            FlexibleBufferPool.Shared,
                            retry == 2 ? ReadFromDisk.ReadMode.ContinueOnFileMissing
                                : ReadFromDisk.ReadMode.FailOnFileMissing,
                            saveResult))
                    {
                        // Any exception thrown in the loop (other than a missing file during
                        // reading) skips the retries and propagates after the finally block logs.
                        return;  // done
                    }

                    mLog.InfoFormat(
                        "Failed to read data from disk cache. Maybe a cache cleanup was happening. Will " +
                        "sleep 500ms and retry. Retry number: {0}", retry);

                    Thread.Sleep(500);
                }
            }
            finally
            {
                mLog.InfoFormat(
                    "Type: {0, 5}. Files requested: {1, 4}. Cache misses: {2, 5}. Total time: {3, 5} ms. " +
                    "Downloaded: {4:f2} Mb from {5}@{6}. Total returned: {7:f2} Mb.",
                    countMiss == 0 ? "cache" : requests.Count == countMiss ? "downl" : "mixed",
                    requests.Count,
                    countMiss,
                    Environment.TickCount - start,
                    response.Size / (1024f * 1024f),
                    repId, server, saveResult.GetResultSizeInBytes() / (1024f * 1024f));
            }
        }

        /// <summary>
        /// This deletes the given revisions of the repository.
        /// </summary>
        /// <param name="server">Server which the data were downloaded</param>
        /// <param name="repId">The repository identifier of the repository</param>
        /// <param name="revIds">A list with revisions ids to delete</param>
        internal void DeleteRevisions(string server, RepId repId, HashSet<long> revIds)
        {
            // If the repository directory or the matching files are absent, the method returns
            // before touching the LRU, so its entries for those revisions stay.
            string repoData = CacheRepositoryPath.Get(server, repId, mBaseCachePath);
            if (!Directory.Exists(repoData))
                return;

            var revFiles = FindCacheRevisionFiles.Find(repoData, revIds);
            if (revFiles.Count == 0)
                return;

            foreach (string revFile in revFiles)
            {
                TryDeleteFile(revFile);
            }

            mLru.RemoveRevEntries(server, repId, revIds);
        }

        /// <summary>
        /// This deletes a segment of a revision.
        /// </summary>
        /// <param name="server">Server which the data were downloaded</param>
        /// <param name="repId">The repository identifier of the repository</param>
        /// <param name="revId">A revId to delete</param>
        /// <param name="segment">A segment to delete</param>
        internal void DeleteData(string server, RepId repId, long revId, ulong segment)
        {
            // Segment is stored in the LRU and file paths as a signed long, so the ulong is cast
            // the same way here as in CheckIfDataExistsInCache.
            mLru.Remove(server, repId, revId, (long)segment);

            TryDeleteFile(
                CacheRevisionPath.GetFullPathToRead(
                    CacheRepositoryPath.Get(server, repId, mBaseCachePath),
                    revId,
                    (long)segment));
        }

        /// <summary>
        /// Size is the number of bytes downloaded; RequestsThatReturnedNoData lists segments the
        /// server had nothing for, which ReadFromDisk tolerates as missing even in
        /// FailOnFileMissing mode.
        /// </summary>
        internal class DownloadResult
        {
            internal long Size = 0;
            internal List<DataObjIdPlusSegment> RequestsThatReturnedNoData =
                new List<DataObjIdPlusSegment>();
        }

        /// <summary>
        /// Walks from the last element down to index 1 and drops an item if an equal one appears
        /// earlier, so the first occurrence is kept and removing at idx never shifts the lower
        /// indices still to be checked. The list is copied only on the first duplicate, so with
        /// none (or with zero or one items) the same list instance comes back. Example: [A, B, A]
        /// checks idx 2 (A matches idx 0, removed), then idx 1 (B, kept), giving [A, B].
        /// </summary>
        static List<DataObjIdPlusSegment> FilterDuplicatedRequests(
            List<DataObjIdPlusSegment> requests)
        {
            if (requests.Count == 1)
                return requests;

            List<DataObjIdPlusSegment> result = null;

            for (int idx = requests.Count - 1; idx > 0; idx--)
            {
                if (!IsDuplicatedRequest(requests[idx], requests, idx))
                    continue;

                if (result == null)
                    result = new List<DataObjIdPlusSegment>(requests);

                result.RemoveAt(idx);
            }

            return result ?? requests;
        }

        static bool IsDuplicatedRequest(
            DataObjIdPlusSegment request,
            List<DataObjIdPlusSegment> requests,
            int beforeIndex)
        {
            // Scans the original list, not the copy being trimmed, which is safe because indices
            // below beforeIndex are never removed first.
            for (int idx = 0; idx < beforeIndex; idx++)
            {
                if (requests[idx].Equals(request))
                    return true;
            }

            return false;
        }

        static DownloadResult DownloadMissingAndCache(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> request,
            string repoDataPath,
            DownloadList downloadList,
            ProxyLeastRecentlyUsed lru,
            IDownloadDataFromServer downloadDataFromServer,
            AutoCleanCacheContent autoCleanCache,
            SEID user)
        {
            List<DataObjIdPlusSegment> downloadRequests = null;
            List<DataObjIdPlusSegment> pendingDownloads = null;
            DownloadResult downloadResult;
            try
            {
                // The DownloadList splits the misses into items this call must download, returned,
                // and items already being downloaded by another caller, handed back in
                // pendingDownloads.
                downloadRequests = downloadList.NotifyItemsToDownload(
                    server,
                    repId,
                    request,
                    out pendingDownloads);

                // Checked again because another caller may have finished caching some of these
                // segments between the first check and this point.
                List<DataObjIdPlusSegment> notInCacheRequests = CheckIfDataExistsInCache(
                    server,
                    repId,
                    downloadRequests,
                    repoDataPath,
                    lru);

                downloadResult = downloadDataFromServer.DownloadAndCache(
                    server,
                    repId,
                    notInCacheRequests,
                    repoDataPath,
                    lru,
                    user);
            }
            catch (AggregateException ex)
            {
                // An IOException wrapped in the AggregateException starts a background cache
                // cleanup before the exception propagates to ReadData.
                if (ex.InnerException is IOException)
                    autoCleanCache.RunCacheCleanupOnBackground();

                throw;
            }
            finally
            {
                // Always releases this call's items so waiters on them are not blocked, even when
                // the download failed; downloadRequests is still null if NotifyItemsToDownload
                // itself threw.
                downloadList.NotifyItemsDownloaded(
                    server,
                    repId,
                    downloadRequests);
            }

            // Waits for other callers' downloads only after its own succeeded; the returned result
            // covers just what this call downloaded.
            if (pendingDownloads != null)
                downloadList.WaitForPendingDownloads(
                    server,
                    repId,
                    pendingDownloads);

            return downloadResult;
        }

        /// <summary>
        /// Returns the requests whose segment file does not exist, in input order; each existing
        /// file is recorded in the LRU with the current UTC time and its actual length, which
        /// refreshes its eviction age.
        /// </summary>
        static List<DataObjIdPlusSegment> CheckIfDataExistsInCache(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> request,
            string repoDataPath,
            ProxyLeastRecentlyUsed lru)
        {
            List<DataObjIdPlusSegment> notInCacheRequests = new List<DataObjIdPlusSegment>();

            foreach (DataObjIdPlusSegment req in request)
            {
                long segment = (long)req.Segment;
                string fullPath = CacheRevisionPath.GetFullPathToRead(repoDataPath, req.ObjId, segment);
                FileInfo fileInfo = new FileInfo(fullPath);
                if (fileInfo.Exists)
                {
                    lru.Use(server, repId, req.ObjId, segment, DateTime.UtcNow, fileInfo.Length);
                    continue;
                }

                notInCacheRequests.Add(req);
            }
            return notInCacheRequests;
        }

        /// <summary>
        /// Logs and swallows any failure so DeleteRevisions keeps deleting the remaining files and
        /// still updates the LRU.
        /// </summary>
        static void TryDeleteFile(string revFile)
        {
            try
            {
                File.Delete(revFile);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Can't delete {0}. {1}", revFile, ex.Message);
                mLog.Debug(ex.Message);
            }
        }

        internal interface IDownloadDataFromServer
        {
            DownloadResult DownloadAndCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string repDataPath,
                ProxyLeastRecentlyUsed lru,
                SEID user);
        }

        /// <summary>
        /// A result sink filled by ReadFromDisk; ResetResult is called after any failed or aborted
        /// attempt so a retry starts from an empty result.
        /// </summary>
        internal interface ISaveResult
        {
            void SaveBlob(long objId, byte[] data, int dataSize, bool bUpdateObjId);
            void SaveMissingBlob(long objId, ulong segment);

            bool IsEmpty();

            // Size in bytes of the result data saved.
            long GetResultSizeInBytes();

            void ResetResult();
        }

        static class ReadFromDisk
        {
            /// <summary>
            /// Returns false after resetting the result when a required file is missing, or when
            /// nothing was saved and the requests do not match, in order, the list the server
            /// reported as having no data. Example: every segment missing but the server reported
            /// all of them as empty is accepted. Other exceptions are logged, the result reset and
            /// the exception rethrown.
            /// </summary>
            internal static bool TryRead(
                List<ReadDataObjIdPlusSegment> requests,
                List<DataObjIdPlusSegment> requestsThatReturnedNoData,
                string repoDataPath,
                FlexibleBufferPool bufferPool,
                ReadMode readMode,
                ISaveResult saveResult)
            {
                try
                {
                    if (!TrySaveResult(
                            requests,
                            requestsThatReturnedNoData,
                            repoDataPath,
                            bufferPool,
                            readMode,
                            saveResult))
                    {
                        saveResult.ResetResult();
                        return false;
                    }

                    if (saveResult.IsEmpty())
                    {
                        if (!requests.Select(r => r.Data).SequenceEqual(requestsThatReturnedNoData))
                        {
                            saveResult.ResetResult();
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error: {0}", ex.Message);
                    saveResult.ResetResult();
                    throw;
                }
                return true;
            }

            static bool TrySaveResult(
                List<ReadDataObjIdPlusSegment> requests,
                List<DataObjIdPlusSegment> requestsThatReturnedNoData,
                string repoDataPath,
                FlexibleBufferPool bufferPool,
                ReadMode readMode,
                ISaveResult saveResult)
            {
                // One 5 MiB pooled buffer is reused for every segment, so each blob must be
                // consumed by SaveBlob before the next read overwrites it; the finally block
                // returns it to the pool on every path.
                byte[] cacheObj = bufferPool.TakeBufferUsingConfiguredWaitTime(5 * 1024 * 1024);
                try
                {
                    int len = 0;
                    foreach (ReadDataObjIdPlusSegment request in requests)
                    {
                        DataObjIdPlusSegment req = request.Data;
                        if (!TryReadDataFromCache(repoDataPath, req, cacheObj, out len))
                        {
                            // In FailOnFileMissing mode a missing file aborts the attempt unless
                            // the server already said it had no data for it; otherwise the miss is
                            // reported under the caller's ObjId.
                            if (readMode == ReadMode.FailOnFileMissing
                                && !requestsThatReturnedNoData.Contains(req))
                                return false;

                            saveResult.SaveMissingBlob(request.ObjId, req.Segment);
                            continue;
                        }

                        // Update if object requested (passed ObjId) doesn't correspond to
                        // the objId of the segment returned
                        bool bUpdateObjId = (request.ObjId == req.ObjId) ? false : true;

                        // If they don't match, update ObjId with request.ObjId so the caller can match it
                        saveResult.SaveBlob(
                            request.ObjId,
                            cacheObj,
                            len,
                            bUpdateObjId);
                    }

                    return true;
                }
                finally
                {
                    bufferPool.ReturnBuffer(cacheObj);
                }
            }

            /// <summary>
            /// Reads with a single Read call of up to the buffer size; a missing file or missing
            /// directory, as after a cleanup, yields false with len 0, while any other error is
            /// logged and rethrown.
            /// </summary>
            static bool TryReadDataFromCache(
                string repoDataPath,
                DataObjIdPlusSegment req,
                byte[] buffer,
                out int len)
            {
                string repoDataFilePath = CacheRevisionPath.GetFullPathToRead(
                    repoDataPath,
                    req.ObjId,
                    (long)req.Segment);

                FileStream fs = null;
                try
                {
                    fs = new FileStream(repoDataFilePath, FileMode.Open, FileAccess.Read);

                    len = fs.Read(buffer, 0, buffer.Length);

                    return true;
                }
                catch (FileNotFoundException)
                {
                    return ProcessItemNotFound(req, out len);
                }
                catch (DirectoryNotFoundException)
                {
                    return ProcessItemNotFound(req, out len);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "\t\tRevId:{0} segment:{1} cannot be read. Error: {2}",
                        req.ObjId,
                        req.Segment,
                        ex.Message);
                    throw;
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }

            static bool ProcessItemNotFound(DataObjIdPlusSegment req, out int len)
            {
                mLog.DebugFormat(
                    "\t\tRevId:{0} segment:{1} not found in cache.",
                    req.ObjId,
                    req.Segment);

                len = 0;
                return false;
            }

            /// <summary>
            /// FailOnFileMissing is used on the first two attempts and ContinueOnFileMissing on the
            /// third, which returns whatever could be read.
            /// </summary>
            internal enum ReadMode
            {
                FailOnFileMissing,
                ContinueOnFileMissing
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }

    /// <summary>
    /// Found blobs are appended to the packet builder's writer; missing ones are added to its
    /// Unsolved list as data requests.
    /// </summary>
    internal class ProxySavePackageResult : Proxy.ISaveResult
    {
        void Proxy.ISaveResult.SaveBlob(long objId, byte[] data, int dataSize, bool bUpdateObjId)
        {
            if (bUpdateObjId)
            {
                // MemoryStream over an existing array writes into that array, so the object id is
                // overwritten in place at offset 0 of the caller's buffer before the bytes are
                // written out.
                using (MemoryStream ms = new MemoryStream(data))
                {
                    // create a binary writer and overwrite objId
                    PlasticBinaryWriter writer = new PlasticBinaryWriter(ms);
                    DataPacketWriter.OverwriteObjectIdFromDataOffset(objId, 0, writer);
                    writer.Close();
                }
            }
            mPacketBuilder.GetWriter().WriteData(data, dataSize);
        }

        void Proxy.ISaveResult.SaveMissingBlob(long objId, ulong segment)
        {
            DataRequest request = new DataRequest();
            request.objId = objId;
            request.segment = segment;
            request.type = EnumDataType.enData;
            mPacketBuilder.Unsolved.Add(request);
        }

        bool Proxy.ISaveResult.IsEmpty()
        {
            return mPacketBuilder.GetWriter().IsEmpty();
        }

        long Proxy.ISaveResult.GetResultSizeInBytes()
        {
            long size = mPacketBuilder.GetWriter().GetSize();
            // A negative size from the writer is reported as 0 so the megabyte figure in
            // ReadData's log never goes negative.
            return size >= 0 ? size : 0;
        }

        void Proxy.ISaveResult.ResetResult()
        {
            mPacketBuilder.Reset();
        }

        internal ProxySavePackageResult(DataPacketBuilder packetBuilder)
        {
            mPacketBuilder = packetBuilder;
        }

        readonly DataPacketBuilder mPacketBuilder;
    }
}
