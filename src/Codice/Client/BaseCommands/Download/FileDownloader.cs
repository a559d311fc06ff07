/*
 * Routes file downloads to one DownloadQueue per server and repository pair. Each queue is built
 * on first use and cached in mQueues, which also records pairs whose queue failed to build.
 * Callers enqueue files through the Download overloads, and for direct downloads they then call
 * DownloadAll. DownloadAll flushes every queue, enqueues again the files that queues reported
 * missing, and flushes once more, treating what is still missing as errors. The queries over
 * downloaded files concatenate the results of every queue listed by the cache.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    public class FileDownloader
    {
        // Used only for when creating the queues
        protected readonly object mCreationQueuesLock = new object();

        protected readonly IDownloadActions mDownloadActions;
        protected volatile bool mbStopOnException;

        protected readonly DownloadQueuesCache mQueues = new DownloadQueuesCache();
        /// <summary>
        /// One instance is handed to every queue built here, so its ask-again and refused-volume
        /// state spans all repositories of this downloader.
        /// </summary>
        private readonly ExternalData.RequestExternalDataPath mRequestExternalDataPath =
            new ExternalData.RequestExternalDataPath();
        private readonly short mDownloadThreadsCountPerRepository;
        private readonly bool mbWriteSymlinks;

        public FileDownloader(
            short downloadThreadsCountPerRepository,
            bool bStopOnException,
            bool bWriteSymlinks,
            IDownloadActions downloadActions)
        {
            mbStopOnException = bStopOnException;
            mDownloadThreadsCountPerRepository = downloadThreadsCountPerRepository;
            mbWriteSymlinks = bWriteSymlinks;
            mDownloadActions = downloadActions;
        }

        public void Download(
            string server,
            RepId repId,
            long revId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            string outputfile,
            IItemHandler itemHandler)
        {
            Download(server, repId, revId, size, hashInfo, dataType, outputfile, itemHandler, null);
        }

        public void Download(
            string server,
            RepId repId,
            long revId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            string outputfile,
            IItemHandler itemHandler,
            IDataDecryptor decryptor)
        {
            // Wraps the arguments in a DownloadFileInfo and records whether outputfile already
            // exists at this moment.
            DownloadFileInfo fileInfo = new DownloadFileInfo(
                server,
                repId,
                revId,
                size,
                hashInfo,
                dataType,
                false,
                outputfile,
                BaseServices.FileExists(outputfile));

            Download(server, repId, fileInfo, itemHandler, decryptor);
        }

        public void Download(
            string server,
            RepId repId,
            DownloadFileInfo fileInfo,
            IItemHandler itemHandler)
        {
            Download(server, repId, fileInfo, itemHandler, null);
        }

        public void Download(
            string server,
            RepId repId,
            DownloadFileInfo fileInfo,
            IItemHandler itemHandler,
            IDataDecryptor decryptor)
        {
            // itemHandler and decryptor are used only when the queue has to be built here. An
            // existing queue keeps the ones it was created with.
            DownloadQueue downloader = GetQueue(server, repId, itemHandler, decryptor);
            downloader.DownloadFile(fileInfo);
        }

        // This only needs to be called for direct File download, not for the download manager,
        // since that one uses batches and always calls all the downloaders
        //
        // The flush and its implications: for each queue within the download manager, 
        //   -> we wait for downloads to complete
        //   -> wait for bookkeeping to complete
        //      This means: threads, job controls and files are closed as needed and the missing object list
        //      is computed for this batch. We also harvest the revisions that would be processed by the
        //      source control change handler (SetReadOnly for example)
        //   -> finally we report success when missing files == 0
        //
        public void DownloadAll()
        {
            List<DownloadMissingFilesDataSource> missingSources =
                FlushAllQueuesAllowingMissingFiles();

            if (missingSources.Count == 0)
            {
                return;
            }

            // We have to download this again to avoid this issue
            DownloadMissingFiles(missingSources);

            // Do another blocking forced flush
            FlushAllQueuesDisallowingMissingFiles();
        }

        public List<string> GetDownloadedFiles()
        {
            List<string> result = new List<string>();
            List<DownloadQueue> queues = mQueues.GetAvailableQueuesCopy();

            foreach (DownloadQueue queue in queues)
            {
                result.AddRange(queue.GetDownloadedFiles());
            }

            return result;
        }

        public List<DownloadFileInfo> GetDownloadedFileInfos()
        {
            List<DownloadFileInfo> result = new List<DownloadFileInfo>();

            List<DownloadQueue> queuesCopy = mQueues.GetAvailableQueuesCopy();

            foreach (DownloadQueue queue in queuesCopy)
            {
                result.AddRange(queue.GetDownloadedFileInfos());
            }

            return result;
        }

        public List<DownloadFileInfo> GetAndClearDownloadedFileInfos()
        {
            List<DownloadFileInfo> result = new List<DownloadFileInfo>();

            List<DownloadQueue> queuesCopy = mQueues.GetAvailableQueuesCopy();

            foreach (DownloadQueue queue in queuesCopy)
            {
                // Each queue hands over its list and clears it, so a later call returns only the
                // files finished since this one.
                result.AddRange(queue.GetAndClearDownloadedFileInfos());
            }

            return result;
        }

        List<DownloadMissingFilesDataSource> FlushAllQueuesAllowingMissingFiles()
        {
            List<DownloadMissingFilesDataSource> missingSources =
                new List<DownloadMissingFilesDataSource>();

            List<DownloadQueue> queuesCopy = mQueues.GetAvailableQueuesCopy();

            foreach (DownloadQueue queue in queuesCopy)
            {
                queue.Flush();
                List<DownloadMissingFilesDataSource> queueMissingSources = queue.GetMissingFileSources();
                // A queue may report either null or an empty list, and both are skipped.
                if (queueMissingSources == null || queueMissingSources.Count == 0)
                {
                    continue;
                }
                missingSources.AddRange(queueMissingSources);
            }
            return missingSources;
        }

        void DownloadMissingFiles(List<DownloadMissingFilesDataSource> missingSources)
        {
            foreach (DownloadMissingFilesDataSource missingSource in missingSources)
            {
                // The handler passed to the original Download call is not kept, so one is fetched
                // from the shared connection for each missing source. It matters only if a queue
                // has to be built anew.
                IItemHandler itemHandler = CmConnection.Get().GetItemHandler(missingSource.Server);
                foreach (DownloadFileInfo fileInfo in missingSource.Files)
                {
                    // Re-enqueuing goes through the normal Download path, so these files land in
                    // the existing queue for their server and repository.
                    Download(
                        missingSource.Server, missingSource.RepId, fileInfo, itemHandler, null);
                }
            }
        }

        void FlushAllQueuesDisallowingMissingFiles()
        {
            List<DownloadQueue> queuesCopy = mQueues.GetAvailableQueuesCopy();
            foreach (DownloadQueue queue in queuesCopy)
            {
                queue.Flush();
                // After this second flush, files still missing are recorded as errors by the queue
                // instead of being collected for another attempt.
                queue.SetMissingFilesAsErrors();
            }
        }

        DownloadQueue GetQueue(
            string server,
            RepId repId,
            IItemHandler itemHandler,
            IDataDecryptor decryptor)
        {
            DownloadQueue queue;
            // The lock-free lookup serves the common case of an existing queue. The repeated
            // lookup under the lock keeps two threads from both building a queue for the same
            // pair.
            if (mQueues.TryGetQueue(server, repId, out queue))
            {
                return queue;
            }

            lock (mCreationQueuesLock)
            {
                if (mQueues.TryGetQueue(server, repId, out queue))
                {
                    return queue;
                }

                try
                {
                    queue = DownloadQueueBuilder.BuildDownloadQueue(
                        server, repId, itemHandler, mDownloadActions, mbWriteSymlinks,
                        mbStopOnException, mDownloadThreadsCountPerRepository, decryptor,
                        mRequestExternalDataPath);

                    mQueues.TryAddQueue(server, repId, queue);
                    return queue;
                }
                catch (System.Exception ex)
                {
                    // The failure is recorded for the pair before the exception is rethrown to the
                    // caller.
                    mQueues.TryAddNotAvailableQueue(server, repId, ex);
                    throw;
                }
            }
        }
    }
}
