using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using Codice;
using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal class UploadWriteCacheToCloud
    {
        /// <summary>
        /// Splits a batch into succeeded and failed requests; if it throws instead, the whole batch
        /// is treated as failed and requeued.
        /// </summary>
        internal interface IUploadToCloud
        {
            UploadResult TryUpload(List<UploadRequest> requests);
        }

        internal struct UploadResult
        {
            internal readonly List<UploadRequest> SuccessRequests;
            internal readonly List<UploadRequest> FailedRequests;

            internal UploadResult(List<UploadRequest> successRequests, List<UploadRequest> failedRequests)
            {
                SuccessRequests = successRequests;
                FailedRequests = failedRequests;
            }
        }

        /// <summary>
        /// Identifies one cached segment file; CopyToReadCache decides whether the file is moved
        /// into the read cache or just deleted once uploaded.
        /// </summary>
        internal readonly struct UploadRequest
        {
            internal readonly uint OrgId;
            internal readonly RepId RepId;
            internal readonly long RevId;
            internal readonly ulong Segment;
            internal readonly string CachedFilePath;
            internal readonly bool CopyToReadCache;

            internal UploadRequest(
                uint orgId,
                RepId repId,
                long revId,
                ulong segment,
                string cachedFilePath,
                bool copyToReadCache = true)
            {
                OrgId = orgId;
                RepId = repId;
                RevId = revId;
                Segment = segment;
                CachedFilePath = cachedFilePath;
                CopyToReadCache = copyToReadCache;
            }
        };

        /// <summary>
        /// The only way to build an instance, since the constructor is private. The scan thread is
        /// not kept, so Stop only joins the upload thread.
        /// </summary>
        internal static UploadWriteCacheToCloud StartNew(
            string writeCacheBasePath,
            Proxy readCache,
            IUploadToCloud uploadToCloud,
            bool copyToReadCache)
        {
            UploadWriteCacheToCloud uploader = new UploadWriteCacheToCloud(
                writeCacheBasePath,
                readCache,
                uploadToCloud,
                copyToReadCache);

            Thread enqueueWriteCacheFromDiskThread = new Thread(uploader.EnqueueWriteCacheContent);
            enqueueWriteCacheFromDiskThread.IsBackground = true;
            enqueueWriteCacheFromDiskThread.Name = ENQUEUE_WRITE_CACHE_FROM_DISK_THREAD_NAME;
            enqueueWriteCacheFromDiskThread.Start();

            uploader.mUploadThread.Start();

            return uploader;
        }

        /// <summary>
        /// Setting the flag under the lock and pulsing wakes an upload thread that is waiting on an
        /// empty queue. Join may return on timeout while a batch is still uploading. Queued
        /// requests are dropped from memory, but their files stay on disk and are found again by
        /// the next startup scan.
        /// </summary>
        internal void Stop(TimeSpan timeout)
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.PulseAll(mSyncLock);
            }

            mUploadThread.Join(timeout);
        }

        /// <summary>
        /// Uses the instance-wide copy setting given to StartNew.
        /// </summary>
        internal void Upload(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            string filePath)
        {
            EnqueueUploadRequest(new UploadRequest(
                orgId,
                repId,
                revId,
                segment,
                filePath,
                mbCopyToReadCache));
        }

        internal void UploadWithoutCopyingToReadCache(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            string filePath)
        {
            EnqueueUploadRequest(new UploadRequest(
                orgId,
                repId,
                revId,
                segment,
                filePath,
                false));
        }

        /// <summary>
        /// mProcessing holds the batch currently being uploaded, so a request counts as pending
        /// from enqueue until its batch finishes.
        /// </summary>
        internal bool HasPendingRequestsForOrganization(uint orgId)
        {
            lock (mSyncLock)
            {
                return mPending.Any(r => r.OrgId == orgId) || mProcessing.Any(r => r.OrgId == orgId);
            }
        }

        internal bool HasPendingRequestsForOrganizationAndRepository(uint orgId, RepId repId)
        {
            lock (mSyncLock)
            {
                return mPending.Any(r => r.OrgId == orgId && r.RepId.Equals(repId))
                    || mProcessing.Any(r => r.OrgId == orgId && r.RepId.Equals(repId));
            }
        }

        /// <summary>
        /// Pending requests for the revisions are removed at once, but a batch already being
        /// uploaded cannot be stopped. The method therefore waits, up to the timeout, until no such
        /// request is in mProcessing. Monitor.Wait releases the lock so the upload thread can
        /// finish and pulse.
        /// </summary>
        internal bool CancelUploadsForRevisions(uint orgId, RepId repId, HashSet<long> revIds, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;

            lock (mSyncLock)
            {
                while (true)
                {
                    // This runs again after every wake because a finished batch puts its failed
                    // requests back into mPending before it releases the lock.
                    mPending.RemoveAll(r => IsRevisionRequest(r, orgId, repId, revIds));

                    if (!mProcessing.Any(r => IsRevisionRequest(r, orgId, repId, revIds)))
                        return true;

                    // The remaining time is recomputed on each pass, so several wakes share one
                    // deadline; e.g. with 5 s and a wake after 2 s, the next wait is at most 3 s.
                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                        return false;

                    Monitor.Wait(mSyncLock, remaining);
                }
            }
        }

        /// <summary>
        /// Returns an integer percentage truncated toward zero, e.g. 25 GB free of 200 GB gives 12.
        /// Returns -1 when the folder is missing, the drive reports zero size, or reading the drive
        /// fails.
        /// </summary>
        internal int GetWriteCacheDiskFreeSpacePercentage()
        {
            try
            {
                if (!Directory.Exists(mWriteCacheBasePath))
                    return -1;
                DriveInfo drive = new DriveInfo(mWriteCacheBasePath);
                return drive.TotalSize > 0 ? (int)((drive.AvailableFreeSpace * 100) / drive.TotalSize): -1;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error retrieving write cache disk free space: {0}",
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// The upload thread is created but not started here; StartNew starts it after the scan
        /// thread.
        /// </summary>
        private UploadWriteCacheToCloud(
            string writeCacheBasePath,
            Proxy readCache,
            IUploadToCloud uploadToCloud,
            bool copyToReadCache)
        {
            mWriteCacheBasePath = writeCacheBasePath;
            mReadCache = readCache;
            mUploadToCloud = uploadToCloud;
            mUploadThread = new Thread(UploadPending);
            mUploadThread.Name = UPLOAD_THREAD_NAME;
            mUploadThread.IsBackground = true;
            mbCopyToReadCache = copyToReadCache;
        }

        /// <summary>
        /// After Stop, requests are silently ignored rather than queued.
        /// </summary>
        private void EnqueueUploadRequest(UploadRequest request)
        {
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                mPending.Add(request);
                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// Expects the layout organization folder / repository folder / shard folder / files
        /// matching "*-*". Each file name is parsed into a revision and a segment. Repositories
        /// with an invalid id and files whose names do not parse are skipped. Any exception ends
        /// the scan and is logged, but repositories already queued stay queued.
        /// </summary>
        private void EnqueueWriteCacheContent()
        {
            try
            {
                DirectoryInfo cacheBasePath = new DirectoryInfo(mWriteCacheBasePath);

                if (!cacheBasePath.Exists)
                {
                    mLog.ErrorFormat("Write cache directory doesn't exist: {0}", mWriteCacheBasePath);
                    return;
                }

                // On a multi-instance server, existing files are queued only if this instance
                // becomes the only one running within the wait time; otherwise they are left on
                // disk.
                if (ServerConf.Get().IsMultiInstanceServer() &&
                    !WaitForSingleRunningInstance.TryWait(
                        TimeSpan.FromMinutes(UPLOAD_WRITE_CACHE_THREAD_RUN_WAIT_TIME_IN_MINUTES),
                        new GetRunningInstances(),
                        CancellationToken.None))
                {
                    mLog.WarnFormat(
                        "Another instance is still running after {0} minutes. Won't upload the existing " +
                        "content on the cache as it belongs to the other instance(s).",
                        UPLOAD_WRITE_CACHE_THREAD_RUN_WAIT_TIME_IN_MINUTES);
                    return;
                }

                foreach (DirectoryInfo orgDir in cacheBasePath.GetDirectories())
                {
                    uint orgId = OrganizationFolder.Parse(orgDir.Name.AsSpan());

                    foreach (DirectoryInfo repoDir in orgDir.GetDirectories())
                    {
                        RepId repId = RepIdFromString.Get(repoDir.Name.AsSpan());

                        if (repId.Equals(RepId.Invalid))
                            continue;

                        IEnumerable<FileInfo> directoryFiles = repoDir.GetDirectories().SelectMany(shardDir => shardDir.GetFiles("*-*"));

                        List<UploadRequest> newRequests = new List<UploadRequest>();
                        foreach (FileInfo dataFileInfo in directoryFiles)
                        {
                            if (!RevIdAndSegmentFromString.TryGet(
                                    dataFileInfo.Name.AsSpan(), out uint revId, out long segment))
                                continue;

                            newRequests.Add(new UploadRequest(
                                orgId,
                                repId,
                                revId,
                                (uint)segment,
                                dataFileInfo.FullName,
                                mbCopyToReadCache));
                        }

                        if (newRequests.Count == 0)
                            continue;

                        // Requests are merged one repository at a time, so the upload thread can
                        // start on earlier repositories while the scan continues.
                        lock (mSyncLock)
                        {
                            if (mbIsFinished)
                                return;
                            AddNewRequests(newRequests, mPending);

                            Monitor.PulseAll(mSyncLock);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Error enqueueing the write-cache content from disk. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Loops until Stop: it takes a batch under the lock, uploads and moves files without the
        /// lock, then clears mProcessing and requeues failures under the lock again.
        /// </summary>
        private void UploadPending()
        {
            while (true)
            {
                List<UploadRequest> requestsToUpload;
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;

                    if (mPending.Count == 0)
                    {
                        Monitor.Wait(mSyncLock);
                        continue;
                    }

                    // A small queue is handed over whole instead of copied. A large one is split,
                    // e.g. 25000 pending gives batches of 10000, 10000 and 5000, with requeued
                    // failures added after them.
                    if (mPending.Count <= MAX_BULK_DELETE_SIZE)
                    {
                        requestsToUpload = mPending;
                        mPending = new List<UploadRequest>(requestsToUpload.Count);
                    }
                    else
                    {
                        requestsToUpload = mPending.Take(MAX_BULK_DELETE_SIZE).ToList();
                        mPending = mPending.Skip(MAX_BULK_DELETE_SIZE).ToList();
                    }

                    // A copy is kept so the query and cancel methods can see the in-flight batch
                    // while the lock is released.
                    mProcessing = new List<UploadRequest>(requestsToUpload);
                }

                UploadResult uploadResult;
                try
                {
                    int start = Environment.TickCount;
                    uploadResult = mUploadToCloud.TryUpload(requestsToUpload);
                    mLog.InfoFormat(
                        "write cache upload - total: {0}, succeeded: {1}, failed: {2} in {3} ms",
                        requestsToUpload.Count,
                        uploadResult.SuccessRequests.Count,
                        uploadResult.FailedRequests.Count,
                        Environment.TickCount - start);
                    FakeBlobsFor50KUsersTest.LogUploadedBlobs(uploadResult.SuccessRequests);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "{0} requests cannot be uploaded, requeueing them. Error:{1}",
                        requestsToUpload.Count,
                        ex.Message);
                    // Marking every request as failed sends the whole batch back to the pending
                    // list. Because that list is then non-empty, the loop tries again without
                    // waiting.
                    uploadResult = new UploadResult(new List<UploadRequest>(0), requestsToUpload);
                }

                int copyStart = Environment.TickCount;
                // Runs outside the lock, so Upload and the startup scan can keep queueing while
                // files are moved.
                ProcessUploadedRequests(uploadResult.SuccessRequests, mReadCache);
                mLog.InfoFormat(
                    "write cache copy2read - total: {0} in {1} ms",
                    uploadResult.SuccessRequests.Count,
                    Environment.TickCount - copyStart);

                lock (mSyncLock)
                {
                    // Clearing and pulsing wakes any CancelUploadsForRevisions waiter. After Stop,
                    // the failed requests are not requeued.
                    mProcessing = new List<UploadRequest>(0);
                    Monitor.PulseAll(mSyncLock);

                    if (mbIsFinished)
                        break;

                    mPending.AddRange(uploadResult.FailedRequests);
                }
            }
        }

        /// <summary>
        /// New requests are compared only with the entries present before the merge, so duplicates
        /// inside requestsFromDisk are not filtered. The cost is up to (existing × new)
        /// comparisons. Capacity is grown once to avoid repeated reallocation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddNewRequests(List<UploadRequest> requestsFromDisk, List<UploadRequest> pendingToUpload)
        {
            if (pendingToUpload.Count == 0)
            {
                pendingToUpload.AddRange(requestsFromDisk);
                return;
            }

            int preExistingRequestsCount = pendingToUpload.Count;
            pendingToUpload.Capacity += requestsFromDisk.Count;
            foreach (UploadRequest requestFromDisk in requestsFromDisk)
            {
                if (ContainRequest(requestFromDisk, pendingToUpload, preExistingRequestsCount))
                    continue;
                pendingToUpload.Add(requestFromDisk);
            }
        }

        private static bool IsRevisionRequest(UploadRequest request, uint orgId, RepId repId, HashSet<long> revIds)
        {
            return request.OrgId == orgId &&
                   request.RepId.Equals(repId) &&
                   revIds.Contains(request.RevId);
        }

        /// <summary>
        /// Two requests match on organization, repository, revision and segment; the file path and
        /// the copy flag are not compared.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ContainRequest(UploadRequest requestToCheck, List<UploadRequest> requests, int sizeToCheck)
        {
            for (int i = 0; i < sizeToCheck; ++i)
            {
                UploadRequest currentRequest = requests[i];

                if (requestToCheck.RevId == currentRequest.RevId &&
                    requestToCheck.Segment == currentRequest.Segment &&
                    requestToCheck.RepId.Equals(currentRequest.RepId) &&
                    requestToCheck.OrgId == currentRequest.OrgId)
                {
                    return true;
                }
            }

            return false;
        }

        private static void ProcessUploadedRequests(List<UploadRequest> requests, Proxy readCache)
        {
            foreach (UploadRequest request in requests)
                TryMoveWriteCacheFileToReadCache(request, readCache);
        }

        /// <summary>
        /// A missing file is skipped, since it has already been moved or deleted. The file is first
        /// moved to a temporary path derived from the destination, then renamed to the final path.
        /// The final name therefore appears only after the whole file is in place. Any failure
        /// deletes the write-cache copy, because the data is already in the cloud.
        /// </summary>
        private static void TryMoveWriteCacheFileToReadCache(UploadRequest request, Proxy readCache)
        {
            string absoluteFilePathOnReadCache = null;
            try
            {
                FileInfo fileInfo = new FileInfo(request.CachedFilePath);
                if (!fileInfo.Exists)
                    return;

                if (!request.CopyToReadCache)
                {
                    TryDeleteWriteCacheFile(request.CachedFilePath);
                    return;
                }

                string orgFolder = OrganizationFolder.Get(request.OrgId);
                long segment = (long)request.Segment;

                absoluteFilePathOnReadCache = CacheRevisionPath.GetFullPathToWrite(
                    CacheRepositoryPath.Get(orgFolder, request.RepId, readCache.BasePath),
                    request.RevId,
                    segment);

                // It's impossible we receive twice the same from the daemon (to ensure it doesn't somehow happen)
                if (File.Exists(absoluteFilePathOnReadCache))
                    readCache.DeleteData(orgFolder, request.RepId, request.RevId, request.Segment);

                string tempFile = CacheTmpFilePath.GetForRevision(absoluteFilePathOnReadCache);

                File.Move(request.CachedFilePath, tempFile);
                File.Move(tempFile, absoluteFilePathOnReadCache);

                // The length comes from the FileInfo state loaded by the Exists check before the
                // moves, so it is the size of the moved file.
                readCache.LruCache.Use(
                    orgFolder,
                    request.RepId,
                    request.RevId,
                    segment,
                    DateTime.UtcNow,
                    fileInfo.Length);
            }
            catch (Exception moveEx)
            {
                LogMoveError(request.CachedFilePath, absoluteFilePathOnReadCache, moveEx);
                TryDeleteWriteCacheFile(request.CachedFilePath);
            }
        }

        /// <summary>
        /// Logs at debug level when the read cache already holds the file, and at info level when
        /// the file will have to be downloaded later.
        /// </summary>
        private static void LogMoveError(string writeCacheFilePath, string readCacheFilePath, Exception moveEx)
        {
            if (readCacheFilePath != null && File.Exists(readCacheFilePath))
            {
                mLog.DebugFormat(
                    "File '{0}' cannot be moved from the write-cache to the read-cache. But it's already " +
                    "on the read-cache. Error: {1}{2}{3}",
                    writeCacheFilePath,
                    moveEx.Message,
                    Environment.NewLine,
                    moveEx.StackTrace);
                return;
            }

            mLog.InfoFormat(
                "File '{0}' cannot be moved from the write-cache to the read-cache. It will be " +
                "download from the cloud. Error: {1}{2}{3}",
                writeCacheFilePath,
                moveEx.Message,
                Environment.NewLine,
                moveEx.StackTrace);
        }

        /// <summary>
        /// Existence is checked again after a failure, so a file removed by someone else at the
        /// same time is not reported as an error.
        /// </summary>
        private static void TryDeleteWriteCacheFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                if (!File.Exists(filePath))
                    return;
                mLog.WarnFormat(
                    "Cannot delete file '{0}' from write cache. Error: {1}",
                    filePath, ex.Message);
            }
        }

        readonly object mSyncLock = new object();

        /// <summary>
        /// These lists are not readonly because the upload thread swaps them for new lists; they
        /// must only be read or replaced while holding mSyncLock.
        /// </summary>
        List<UploadRequest> mPending = new List<UploadRequest>();
        List<UploadRequest> mProcessing = new List<UploadRequest>();

        readonly string mWriteCacheBasePath;
        readonly Proxy mReadCache;
        readonly IUploadToCloud mUploadToCloud;
        readonly Thread mUploadThread;
        readonly bool mbCopyToReadCache;

        /// <summary>
        /// Volatile because it is set by Stop on another thread; most reads also happen under
        /// mSyncLock.
        /// </summary>
        volatile bool mbIsFinished;

        const string UPLOAD_THREAD_NAME = "UploadWriteCache";
        const string ENQUEUE_WRITE_CACHE_FROM_DISK_THREAD_NAME = "EnqueueWriteCache";
        const int UPLOAD_WRITE_CACHE_THREAD_RUN_WAIT_TIME_IN_MINUTES = 5;
        /// <summary>
        /// Caps how many upload requests go to TryUpload in one batch.
        /// </summary>
        const int MAX_BULK_DELETE_SIZE = 10000;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
