/*
 * Runs a background thread that uploads queued cloud upload requests in batches and deletes each
 * cached file once its upload succeeds. Producers call Upload, which adds a request to mPending
 * under mSyncLock and waits when the queue is at its limit. The worker swaps out the whole pending
 * list, uploads it outside the lock, and puts failed requests back after a pause of up to a
 * second. WaitForFinish tells the worker no more work is coming and blocks until the queue is
 * drained; Stop ends the worker early and joins it with a timeout. All waits and wake-ups go
 * through Monitor on mSyncLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using static DatalayerFs.Cloud.UploadWriteCacheToCloud;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Loader.JetConvert
{
    class UploadToCloud
    {
        private const int DEFAULT_MAX_BUCKET_REQUESTS = 250;
        private const int MAX_ALLOWED_BUCKET_REQUESTS = 5000;
        private const int FAILED_UPLOAD_RETRY_DELAY_MS = 1000;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly object mSyncLock = new object();

        readonly IUploadToCloud mUploadToCloud;
        readonly Thread mUploadThread;

        readonly int mMaxNumOfBucketUploadRequests;

        volatile bool mbIsFinished;

        /// <summary>
        /// The worker replaces this list with a new one, so it is only read or changed while
        /// holding mSyncLock.
        /// </summary>
        volatile List<UploadRequest> mPending = new List<UploadRequest>();

        volatile bool mbMoreWorkPendingToQueue = true;
        volatile bool mbUploadsFinished;

        /// <summary>
        /// Count of successfully uploaded requests; the worker adds to it with Interlocked, and
        /// GetStatus reads it without the lock.
        /// </summary>
        volatile int mProgressProcessedRequests = 0;

        UploadToCloud(IUploadToCloud uploadToCloud, int maxNumOfBucketUploadRequests)
        {
            mUploadToCloud = uploadToCloud;
            mUploadThread = new Thread(UploadPending);
            mUploadThread.IsBackground = true;
            // Out-of-range limits fall back to the default: 0 or 6000 become 250, while values
            // from 1 to 5000 are kept.
            mMaxNumOfBucketUploadRequests = maxNumOfBucketUploadRequests < 1 ||
                                            maxNumOfBucketUploadRequests > MAX_ALLOWED_BUCKET_REQUESTS ?
                                            DEFAULT_MAX_BUCKET_REQUESTS : maxNumOfBucketUploadRequests;
        }

        internal static UploadToCloud StartNew(IUploadToCloud uploadToCloud, int maxNumOfBucketUploadRequests)
        {
            UploadToCloud result = new UploadToCloud(uploadToCloud, maxNumOfBucketUploadRequests);
            result.mUploadThread.Start();
            return result;
        }

        internal void Stop(TimeSpan timeout)
        {
            lock (mSyncLock)
            {
                // Pulsing wakes every waiter (producers, WaitForFinish and the worker) so each can
                // see the flag.
                mbIsFinished = true;
                Monitor.PulseAll(mSyncLock);
            }

            // Progress is reset, so GetStatus reports 0 once Stop has run.
            Interlocked.Exchange(ref mProgressProcessedRequests, 0);

            // The join is bounded by the timeout; because the thread is a background thread, it
            // can't keep the process alive if it is still in an upload.
            mUploadThread.Join(timeout);
        }

        internal void Upload(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            string filePath)
        {
            UploadRequest request = new UploadRequest(
                orgId, repId, revId, segment, filePath);

            lock (mSyncLock)
            {
                // After Stop, new requests are dropped without notice.
                if (mbIsFinished)
                    return;

                // Blocks until the worker swaps out the list, which pulses after each swap, or
                // until Stop pulses.
                if (mPending.Count >= mMaxNumOfBucketUploadRequests)
                    Monitor.Wait(mSyncLock);

                mPending.Add(request);
                Monitor.PulseAll(mSyncLock);
            }
        }

        internal void WaitForFinish()
        {
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                // With this cleared, the worker leaves its loop once the pending list is empty
                // instead of waiting for more requests.
                mbMoreWorkPendingToQueue = false;
                Monitor.PulseAll(mSyncLock);
            }

            // Loops because PulseAll also wakes this thread for unrelated changes such as new
            // requests; it exits only after the worker sets mbUploadsFinished or Stop sets
            // mbIsFinished.
            while (true)
            {
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;

                    if (mbUploadsFinished)
                        break;

                    Monitor.Wait(mSyncLock);
                }
            }
        }

        internal int GetStatus()
        {
            return mProgressProcessedRequests;
        }

        void UploadPending()
        {
            while (true)
            {
                List<UploadRequest> localList;
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        return;

                    if (mPending.Count == 0)
                    {
                        if (!mbMoreWorkPendingToQueue)
                            break;

                        Monitor.Wait(mSyncLock);
                        continue;
                    }

                    // Swapping the list lets the upload run outside the lock while producers fill
                    // a new one; the pulse wakes producers waiting on a full queue.
                    localList = mPending;
                    mPending = new List<UploadRequest>(localList.Count);

                    Monitor.PulseAll(mSyncLock);
                }

                UploadResult uploadResult;
                try
                {
                    mLog.DebugFormat(
                        "jetconvert: About to upload block of {0} blobs in parallel.", localList.Count);

                    uploadResult = mUploadToCloud.TryUpload(localList);

                    // Only successful requests count toward progress.
                    Interlocked.Add(ref mProgressProcessedRequests, uploadResult.SuccessRequests.Count);

                    mLog.DebugFormat(
                        "jetconvert: Uploaded {0} blobs in parallel. {1} failed",
                        localList.Count, uploadResult.FailedRequests.Count);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat("{0} requests cannot be uploaded, requeueing them. Error:{1}",
                        localList.Count, ex.Message);

                    // An exception from TryUpload marks the whole batch as failed, so it is
                    // requeued instead of lost.
                    uploadResult = new UploadResult(
                        new List<UploadRequest>(0),
                        localList);
                }

                // Cached files are deleted outside the lock, and only for successful requests.
                DeleteUploadedRequests(uploadResult.SuccessRequests);

                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        return;

                    // Failed requests join any newly queued ones and are sent again with the next
                    // batch.
                    mPending.AddRange(uploadResult.FailedRequests);

                    // Failed requests are retried after a pause; Stop wakes this wait.
                    if (uploadResult.FailedRequests.Count > 0)
                    {
                        Monitor.Wait(mSyncLock, FAILED_UPLOAD_RETRY_DELAY_MS);

                        if (mbIsFinished)
                            return;
                    }
                }
            }

            // Reached only through the break, when the list is empty and no more work is coming;
            // this wakes WaitForFinish.
            lock (mSyncLock)
            {
                mbUploadsFinished = true;
                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// A failed deletion is only logged; it doesn't fail the upload or requeue the request.
        /// </summary>
        static void DeleteUploadedRequests(List<UploadRequest> requests)
        {
            foreach (UploadRequest uploadedRequest in requests)
            {
                try
                {
                    File.Delete(uploadedRequest.CachedFilePath);
                }
                catch (Exception ex)
                {
                    mLog.DebugFormat(
                        "Cached file '{0}' cannot be deleted. Error: {1}",
                        uploadedRequest.CachedFilePath, ex.Message);
                }
            }
        }
    }
}
