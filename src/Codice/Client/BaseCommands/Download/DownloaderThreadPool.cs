/*
 * Runs downloads on up to mMaxThreads worker threads that share one queue. DownloadSegment and
 * DownloadSmallFiles start the workers lazily on the first call, then queue one DownloadInfo each.
 * Workers take items under a Monitor and pass them to IDownloader until the queue is empty and the
 * finished flag is set. WaitToFinish sets that flag, waits for all workers to signal mFinishLock,
 * and then rethrows any exception a worker stored. The last exception wins, and once one is
 * stored, any later queue call rethrows it and shuts the workers down. After WaitToFinish, the
 * pool can be started again.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.Client.BaseCommands.Download
{
    internal class DownloaderThreadPool
    {
        internal DownloaderThreadPool(
            IDownloader downloader,
            short maxThreads,
            Credentials credentials,
            string organization)
        {
            mDownloader = downloader;
            mMaxThreads = maxThreads;
            mCredentials = credentials;
            mOrganization = organization;

            // Records whether the caller's thread carries a web UI method call, so that each
            // worker can log its own call the same way.
            PlasticMethodCall methodCall;
            if (CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall))
            {
                mbIsWebUiCall = methodCall.IsWebUICall;
            }

            mLog.InfoFormat("DownloaderThreadPool initialized with {0} max threads", maxThreads);
        }

        internal void DownloadSegment(DownloadSegmentInfo segment)
        {
            // Passing false keeps the stored exception, so every later call still fails, and
            // WaitToFinish rethrows it and clears it.
            CheckException(false);

            // A NULL segment must not be queued, because a worker would read it as the stop signal
            // and exit early.
            if (segment.IsNull)
                return;

            // mThreadsLock serializes thread startup and enqueueing against EndDownloadThreads, so
            // no item is added while the workers are being shut down.
            lock (mThreadsLock)
            {
                SafeInitializeThreads();

                AddPendingToDownload(
                    DownloadInfo.BuildFromSegment(segment));
            }
        }

        internal void DownloadSmallFiles(DownloadFileInfo[] smallFiles)
        {
            CheckException(false);

            if (smallFiles == null || smallFiles.Length == 0)
                return;

            lock (mThreadsLock)
            {
                SafeInitializeThreads();

                AddPendingToDownload(
                    DownloadInfo.BuildFromSmallFiles(smallFiles));
            }
        }

        internal void WaitToFinish()
        {
            EndDownloadThreads();

            CheckException(true);
        }

        /// <summary>
        /// Called only while mThreadsLock is held. Resetting mbIsFinished lets the pool restart
        /// after an earlier shutdown.
        /// </summary>
        void SafeInitializeThreads()
        {
            if (mbAreThreadsInitialized)
                return;

            mbIsFinished = false;

            for (int i = 0; i < mMaxThreads; i++)
                ThreadPool.QueueUserWorkItem(DownloadThread);

            mbAreThreadsInitialized = true;
        }

        /// <summary>
        /// Worker loop. It copies credentials, organization and version onto its own
        /// CmCallContext.Current before doing any work.
        /// </summary>
        void DownloadThread(object state)
        {
            PlasticMethodCall methodCall = null;

            try
            {
                CmCallContext.Current.SetCredentials(mCredentials);
                CmCallContext.Current.SetOrganization(mOrganization);
                CmCallContext.Current.SetFullVersion(mAssemblyVersion);

                if (mbIsWebUiCall)
                {
                    // Each worker opens its own read-only GetObjectData call, logged against the
                    // loopback address, and the finally block ends it.
                    methodCall = CallLog.StartWebUiReadOnlyMethod(
                        "GetObjectData", "127.0.0.1", System.Net.IPAddress.Loopback);
                    CallLog.RegisterMethodCallOnCurrentThread(methodCall);
                }

                while (true)
                {
                    DownloadInfo info = Dequeue();

                    // A NULL item comes only from Dequeue after shutdown with an empty queue, and
                    // it ends the worker.
                    if (info.IsNull)
                        break;

                    if (info.IsSegment)
                        LaunchDownloadToSegment(info.Segment);
                    else
                        LaunchDownloadToSmallFiles(info.SmallFiles);
                }
            }
            finally
            {
                if (mbIsWebUiCall && methodCall != null)
                {
                    CallLog.UnregisterMethodCallFromCurrentThread();
                    CallLog.EndMethod(methodCall, 0, 0, 0, 0, 0, 0, 0);
                }

                // Exactly one Release per worker, whether it ends normally or by exception.
                // EndDownloadThreads waits on this count.
                mFinishLock.Release();
                // Clears the context set above before the thread goes back to the pool.
                CmCallContext.Current.Clean();
            }
        }

        /// <summary>
        /// Raw files and big-file segments both count toward the big-file timer. Failures are
        /// stored, not thrown, so the worker keeps taking items.
        /// </summary>
        void LaunchDownloadToSegment(DownloadSegmentInfo segment)
        {
            int iStart = StatTimer.GetTime();

            try
            {
                // Size -1 selects raw mode, which sends the work to DownloadRawFile instead of the
                // segment path.
                if (segment.File.IsRawMode)
                    mDownloader.DownloadRawFile(segment);
                else
                    mDownloader.DownloadBigFileSegment(segment);
            }
            catch (Exception ex)
            {
                SetException(ex);
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerBigFile, iStart);
            }
        }

        void LaunchDownloadToSmallFiles(DownloadFileInfo[] smallFiles)
        {
            int iStart = StatTimer.GetTime();

            try
            {
                mDownloader.DownloadToSmallFiles(smallFiles);
            }
            catch (Exception ex)
            {
                SetException(ex);
            }
            finally
            {
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerSmallFile, iStart);
            }
        }

        /// <summary>
        /// The queue is checked before the finished flag, so items still queued at shutdown are
        /// downloaded before workers stop. Monitor.Wait releases the lock while it waits.
        /// </summary>
        DownloadInfo Dequeue()
        {
            DownloadInfo result;

            lock (mFilesToDownload)
            {
                while (true)
                {
                    if (mFilesToDownload.Count > 0)
                    {
                        result = mFilesToDownload.Dequeue();
                        break;
                    }

                    if (mbIsFinished)
                    {
                        result = DownloadInfo.NULL;
                        break;
                    }

                    Monitor.Wait(mFilesToDownload);
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the flag and wakes all waiting workers, then blocks until each of the mMaxThreads
        /// workers has released mFinishLock. It holds mThreadsLock all the while, so new work waits
        /// until shutdown is done. If threads were never started, it does nothing.
        /// </summary>
        void EndDownloadThreads()
        {
            lock (mThreadsLock)
            {
                if (!mbAreThreadsInitialized)
                    return;

                lock (mFilesToDownload)
                {
                    mbIsFinished = true;
                    Monitor.PulseAll(mFilesToDownload);
                }

                mFinishLock.Enter(mMaxThreads);
                mbAreThreadsInitialized = false;
            }
        }

        void AddPendingToDownload(DownloadInfo info)
        {
            lock (mFilesToDownload)
            {
                mFilesToDownload.Enqueue(info);

                // Pulse wakes one waiting worker per item, which is enough because each item goes
                // to one worker.
                Monitor.Pulse(mFilesToDownload);
            }
        }

        /// <summary>
        /// Calls EndDownloadThreads before throwing, so no workers keep running after the caller
        /// gets the error. When threads are already stopped, as in WaitToFinish, that call does
        /// nothing.
        /// </summary>
        void CheckException(bool bCleanException)
        {
            Exception exToRethrow = null;

            lock (mExceptionLock)
            {
                if (mException == null)
                    return;

                exToRethrow = mException;

                if (bCleanException)
                    mException = null;
            }

            EndDownloadThreads();

            throw exToRethrow;
        }

        void SetException(Exception ex)
        {
            lock (mExceptionLock)
            {
                mException = ex;
            }
        }

        readonly short mMaxThreads;
        bool mbAreThreadsInitialized;
        volatile bool mbIsFinished;
        readonly IDownloader mDownloader;
        Exception mException;
        readonly Credentials mCredentials;
        readonly string mOrganization;
        readonly bool mbIsWebUiCall;

        readonly Queue<DownloadInfo> mFilesToDownload = new Queue<DownloadInfo>();

        readonly object mThreadsLock = new object();
        readonly object mExceptionLock = new object();
        readonly Semaphore mFinishLock = new Semaphore(0);

        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");
        /// <summary>
        /// Holds only the Revision part's low 16 bits (MinorRevision) of this assembly's version,
        /// which each worker sets as the context's full version.
        /// </summary>
        static short mAssemblyVersion = typeof(DownloaderThreadPool).Assembly.GetName().Version.MinorRevision;

        /// <summary>
        /// Queue entry that holds either a segment or a batch of small files. An entry with neither
        /// is the NULL stop signal.
        /// </summary>
        struct DownloadInfo
        {
            internal static DownloadInfo BuildFromSmallFiles(
                DownloadFileInfo[] smallFiles)
            {
                return new DownloadInfo(smallFiles, DownloadSegmentInfo.NULL);
            }

            internal static DownloadInfo BuildFromSegment(
                DownloadSegmentInfo segment)
            {
                return new DownloadInfo(null, segment);
            }

            internal bool IsSegment { get { return !Segment.IsNull; } }
            internal bool IsNull
            {
                get
                {
                    // Empty only when both parts are missing, so an entry built from small files
                    // is never mistaken for the stop signal.
                    return SmallFiles == null && Segment.IsNull;
                }
            }

            internal readonly DownloadSegmentInfo Segment;
            internal readonly DownloadFileInfo[] SmallFiles;

            DownloadInfo(
                DownloadFileInfo[] smallFiles, DownloadSegmentInfo segment)
            {
                SmallFiles = smallFiles;
                Segment = segment;
            }

            internal static readonly DownloadInfo NULL =
                new DownloadInfo(null, DownloadSegmentInfo.NULL);
        }
    }
}
