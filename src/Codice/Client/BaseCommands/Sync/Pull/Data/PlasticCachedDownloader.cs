/*
 * Hands out temporary file paths for revisions right away and downloads their contents in the
 * background, so callers collect paths first and rely on the data only after DownloadAll. Requests
 * are cached by revision id. Small files accumulate into batches of up to MAX_PACKET_SIZE bytes,
 * while big files are queued one by one. Two thread-pool threads consume both queues under
 * mSyncLock using Monitor wait and pulse. The threads start on the first request and stop when
 * DownloadAll or Clear turns mbIsRunning off and waits on the barrier; DownloadAll rethrows the
 * first download error.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.GitRepo.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public class PlasticCachedDownloader : IPlasticCachedDownloader
    {
        public PlasticCachedDownloader(string server, RepId repId)
        {
            mOrgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                CmCallContext.Current.GetOrganization());
            mRepId = repId;
        }

        /// <summary>
        /// Returns null for a missing or enNone revision. A revision already requested gets its
        /// cached path without a second download. The file is not guaranteed to hold data until
        /// DownloadAll returns.
        /// </summary>
        public string GetDataDiskPath(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            if (revInfo.Type == EnumRevisionType.enNone)
                return null;

            if (mFilesByRevIdCache.TryGetValue(revInfo.Id, out string path))
                return path;

            path = mTmpFiles.GetTmpFile();
            mFilesByRevIdCache[revInfo.Id] = path;

            EnqueueFileToDownload(revInfo, path);

            return path;
        }

        /// <summary>
        /// Queues the partial small-file batch before telling the threads to stop. The threads
        /// drain both queues before exiting, because they return only when both are empty and
        /// mbIsRunning is false.
        /// </summary>
        public void DownloadAll()
        {
            DownloadPendingSmallFiles();

            lock (mSyncLock)
            {
                // When nothing was requested in this run, no threads were started and there is
                // nothing to wait for.
                if (!mbIsRunning)
                    return;

                mbIsRunning = false;
                Monitor.PulseAll(mSyncLock);
            }

            mRunningThreadsBarrier.WaitForThreadsFinish();

            Exception error = mError.GetException();
            if (error != null)
                throw error;
        }

        /// <summary>
        /// Drops queued work, stops the threads and waits for them, then forgets every cached path
        /// and removes the temporary files. A download already in progress finishes before the wait
        /// returns.
        /// </summary>
        public void Clear()
        {
            bool bWasRunning;

            lock (mSyncLock)
            {
                mBigFileDownloads.Clear();
                mSmallFileDownloads.Clear();

                bWasRunning = mbIsRunning;
                mbIsRunning = false;
                Monitor.PulseAll(mSyncLock);
            }

            if (bWasRunning)
                mRunningThreadsBarrier.WaitForThreadsFinish();

            mRevIdsPendingToDownload.Clear();
            mFilesByRevIdCache.Clear();
            mSizePendingToDownload = 0;

            mTmpFiles.RemoveTmpFiles();
        }

        /// <summary>
        /// Threads start lazily on the first request of each run. A file of MAX_PACKET_SIZE bytes
        /// or more goes straight to the big-file queue. Otherwise, a file that would push the
        /// pending batch past the limit sends that batch first. For example, with 3 MB pending, a 2
        /// MB file flushes the 3 MB batch and starts a new one holding 2 MB.
        /// </summary>
        void EnqueueFileToDownload(RevisionInfo revInfo, string path)
        {
            lock (mSyncLock)
            {
                if (!mbIsRunning)
                {
                    InitializeDownloaders();
                    mbIsRunning = true;
                }
            }

            if (revInfo.Size >= MAX_PACKET_SIZE)
            {
                DownloadBigFile(revInfo, path);
                return;
            }

            if (revInfo.Size + mSizePendingToDownload > MAX_PACKET_SIZE)
                DownloadPendingSmallFiles();

            // These pending fields are used only by the caller's methods, never by the download
            // threads, and so are kept outside mSyncLock.
            mSizePendingToDownload += (int)revInfo.Size;
            mRevIdsPendingToDownload.Add(revInfo.Id);
        }

        /// <summary>
        /// Big files are taken before small batches. With both queues empty, the thread waits for a
        /// pulse, or exits when mbIsRunning is false. The download runs outside the lock, so the
        /// other thread can take work meanwhile.
        /// </summary>
        void DownloadThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                while (true)
                {
                    BigFileInfo bigFile = null;
                    Dictionary<long, string> files = null;

                    lock (mSyncLock)
                    {
                        if (mSmallFileDownloads.Count == 0 &&
                            mBigFileDownloads.Count == 0)
                        {
                            if (!mbIsRunning)
                                return;

                            Monitor.Wait(mSyncLock);
                            continue;
                        }

                        if (mBigFileDownloads.Count > 0)
                            bigFile = mBigFileDownloads.Dequeue();

                        if (bigFile == null)
                        {
                            if (mSmallFileDownloads.Count > 0)
                                files = mSmallFileDownloads.Dequeue();
                        }
                    }

                    if (files != null)
                        PlasticFileDownloader.DowloadFiles(mOrgId, mRepId, files);
                    else
                        PlasticFileDownloader.DownloadBigFile(
                            mOrgId, mRepId, bigFile.RevId, bigFile.Path);
                }
            }
            catch (Exception ex)
            {
                // A failed download fails DownloadAll; the other thread goes on.
                mError.SetFirstException(ex);
            }
            finally
            {
                mRunningThreadsBarrier.AddFinishedThread();

                mThreadInitializer.CleanThread();
            }
        }

        /// <summary>
        /// Ignored once the threads are stopped. Pulse wakes a single waiting thread for the single
        /// new item.
        /// </summary>
        void DownloadBigFile(RevisionInfo revInfo, string path)
        {
            BigFileInfo bigFileInfo = new BigFileInfo(revInfo.Id, path);

            lock (mSyncLock)
            {
                if (!mbIsRunning)
                    return;

                mBigFileDownloads.Enqueue(bigFileInfo);
                Monitor.Pulse(mSyncLock);
            }
        }

        /// <summary>
        /// Paths come from mFilesByRevIdCache, which GetDataDiskPath filled for every pending id.
        /// If the threads are not running, the batch is not queued and the pending list is left as
        /// it is.
        /// </summary>
        void DownloadPendingSmallFiles()
        {
            if (mRevIdsPendingToDownload.Count == 0)
                return;

            // copied in case it is modified before the download is done
            Dictionary<long, string> filesToDownload = new Dictionary<long, string>(
                mRevIdsPendingToDownload.Count);

            foreach (long revId in mRevIdsPendingToDownload)
                filesToDownload[revId] = mFilesByRevIdCache[revId];

            lock (mSyncLock)
            {
                if (!mbIsRunning)
                    return;

                mSmallFileDownloads.Enqueue(filesToDownload);
                Monitor.Pulse(mSyncLock);
            }

            mSizePendingToDownload = 0;
            mRevIdsPendingToDownload.Clear();
        }

        /// <summary>
        /// Reset rearms the barrier for mNumDownloaderThreads, so a run started after DownloadAll
        /// or Clear can be waited on again.
        /// </summary>
        void InitializeDownloaders()
        {
            mRunningThreadsBarrier.Reset();

            for (int i = 0; i < mNumDownloaderThreads; i++)
                ThreadPool.QueueUserWorkItem(DownloadThread);
        }

        class BigFileInfo
        {
            internal long RevId;
            internal string Path;

            internal BigFileInfo(long revId, string path)
            {
                RevId = revId;
                Path = path;
            }
        }

        readonly uint mOrgId;
        readonly RepId mRepId;

        // Regarding the number of download threads, after several tests
        // with 1, 2, 4 and 8 threads the best performance was with 1 or 2 threads.
        // I am setting 2 because in cloud servers with 1 core it has been reported
        // server resources exhaustion.
        const int mNumDownloaderThreads = 2;

        readonly RunningThreadsBarrier mRunningThreadsBarrier =
            new RunningThreadsBarrier(mNumDownloaderThreads);

        TmpFiles mTmpFiles = new TmpFiles();
        ThreadSafeException mError = new ThreadSafeException();

        object mSyncLock = new object();
        /// <summary>
        /// True from the first request of a run until the next DownloadAll or Clear; read and
        /// written only under mSyncLock.
        /// </summary>
        bool mbIsRunning;

        Queue<BigFileInfo> mBigFileDownloads = new Queue<BigFileInfo>();
        Queue<Dictionary<long, string>> mSmallFileDownloads = new Queue<Dictionary<long, string>>();

        ThreadInitializer mThreadInitializer = new ThreadInitializer();

        /// <summary>
        /// Maps each requested revision id to its temporary path. GetDataDiskPath fills it, and
        /// only Clear empties it.
        /// </summary>
        Dictionary<long, string> mFilesByRevIdCache = new Dictionary<long, string>();

        /// <summary>
        /// Stays at or below MAX_PACKET_SIZE, because a file that would pass that limit flushes the
        /// batch first.
        /// </summary>
        int mSizePendingToDownload;
        List<long> mRevIdsPendingToDownload = new List<long>();

        // The maximum packages size in shared memory, recommended value is around ten packets
        // We are using by default the 4 MB defined in cmdsrv org_1_databaseconf.conf-Sample:
        // downloadTransfer.download_max_block_size
        const int MAX_PACKET_SIZE = 4194304;
    }
}
