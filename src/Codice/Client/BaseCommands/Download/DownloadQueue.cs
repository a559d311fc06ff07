/*
 * Downloads file revisions of one server and repository into their output files by spreading the
 * work over a DownloaderThreadPool, which calls back into DownloadToSmallFiles,
 * DownloadBigFileSegment and DownloadRawFile. DownloadFile sorts each request. Raw-mode files
 * become one sequential segment job. Big files get one job per segment, all sharing a writer that
 * stays open until Flush. Small files accumulate in a pending batch that is sent when full or at
 * Flush. Finished files go to DownloadedFiles, while files with no data become missing sources
 * that GetMissingFileSources or SetMissingFilesAsErrors drain. Separate locks guard the pending
 * batch, the open big files and the missing sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// Downloads the files of one server and repository pair, through the cache server when one is
    /// configured (see RevisionDataHandler). Small files are grouped into batches fetched in one
    /// request; big and raw-mode files are fetched segment by segment. The work runs
    /// on a DownloaderThreadPool and Flush waits for it. Files the server returned no data for are
    /// kept as missing until the FileDownloader asks for them.
    /// </summary>
    public class DownloadQueue : IDownloader
    {
        internal DownloadQueue(
            string server,
            RepId repId,
            StandardDataPacketDownloader packetDownloader,
            EolConversionFilter eolFilter,
            IDownloadActions downloadActions,
            bool bWriteSymlinks,
            bool bStopOnException,
            short downloadThreadsCount,
            ExternalData.RequestExternalDataPath requestExternalDataPath)
        {
            mServer = server;
            mRepId = repId;
            mPacketDownloader = packetDownloader;
            mEolFilter = eolFilter;
            mDownloadActions = downloadActions;
            mbWriteSymlinks = bWriteSymlinks;
            mbStopOnException = bStopOnException;
            mRequestExternalDataPath = requestExternalDataPath;

            // The credentials and organization are read from the call context of the constructing
            // thread and handed to the pool, so the download threads work with the identity of the
            // caller that built the queue.
            mThreadPool = new DownloaderThreadPool(
                this,
                downloadThreadsCount,
                CmCallContext.Current.GetCredentials(),
                CmCallContext.Current.GetOrganization());
        }

        public DownloadedFiles DownloadedFiles
        {
            get { return mDownloadedFiles; }
        }

        public bool IsStopOnExceptionEnabled
        {
            get { return mbStopOnException; }
        }

        public void EnableStopOnException()
        {
            mbStopOnException = true;
        }

        public void DisableStopOnException()
        {
            mbStopOnException = false;
        }

        public void DownloadFile(DownloadFileInfo fileInfo)
        {
            if (IsCanceled())
                return;

            // Raw mode is tested before big size, so a file flagged as both takes the raw path.
            if (fileInfo.IsRawMode)
            {
                mThreadPool.DownloadSegment(DownloadSegmentInfo.BuildForRawFile(
                    fileInfo, OpenWriter(fileInfo)));
                return;
            }

            if (fileInfo.IsBigFile)
            {
                QueueBigFile(fileInfo);
                return;
            }

            DownloadFileInfo[] batch = null;

            lock (mPendingLock)
            {
                mPendingSmallFiles.Add(fileInfo);
                mPendingSmallFilesSize += fileInfo.Size;

                // The batch is cut on whichever limit is reached first. With 100 files of one byte
                // each, the 100th add takes the batch. A single file whose size reaches
                // MAX_FRAGMET_SIZE also closes the batch, together with any files already pending.
                if (mPendingSmallFiles.Count >= MAX_FILES_PER_BATCH ||
                    mPendingSmallFilesSize >= BaseServices.MAX_FRAGMET_SIZE)
                {
                    batch = TakePendingSmallFiles();
                }
            }

            // The batch is handed to the pool outside mPendingLock, so other threads adding files
            // are not blocked while the pool accepts it.
            if (batch != null)
                mThreadPool.DownloadSmallFiles(batch);
        }

        /// <summary>
        /// Sends the pending batch and waits until every queued download has finished. Big files
        /// are closed afterwards, even when a download failed.
        /// </summary>
        public void Flush()
        {
            DownloadFileInfo[] batch;

            lock (mPendingLock)
            {
                // Whatever is pending is taken even if the batch is below both limits; an empty
                // array means nothing was pending.
                batch = TakePendingSmallFiles();
            }

            try
            {
                if (batch.Length > 0)
                    mThreadPool.DownloadSmallFiles(batch);

                mThreadPool.WaitToFinish();
            }
            finally
            {
                // Runs even when waiting throws, so every writer opened by QueueBigFile is closed
                // and released and missing big files are still recorded.
                CloseBigFiles();
            }
        }

        public List<string> GetDownloadedFiles()
        {
            return mDownloadedFiles.GetFiles();
        }

        public List<DownloadFileInfo> GetDownloadedFileInfos()
        {
            return mDownloadedFiles.GetFileInfos();
        }

        public List<DownloadFileInfo> GetAndClearDownloadedFileInfos()
        {
            return mDownloadedFiles.GetAndClearFileInfos();
        }

        /// <summary>
        /// Hands the missing files over to be downloaded again; they are no longer kept here.
        /// </summary>
        public List<DownloadMissingFilesDataSource> GetMissingFileSources()
        {
            lock (mMissingLock)
            {
                // The list is swapped instead of copied, so the caller owns the returned list, and
                // sources added later go into the fresh one.
                List<DownloadMissingFilesDataSource> result = mMissingSources;
                mMissingSources = new List<DownloadMissingFilesDataSource>();
                return result;
            }
        }

        public void SetMissingFilesAsErrors()
        {
            // Drains the missing sources, so a later GetMissingFileSources returns an empty list
            // until new ones are added. Each file gets a not-found error naming the server of its
            // own source entry.
            List<DownloadMissingFilesDataSource> missingSources = GetMissingFileSources();

            if (missingSources.Count == 0)
                return;

            // The repository name is looked up once and shared by the messages of all files.
            string repName = GetRepositoryName.TryGet(mServer, mRepId);

            foreach (DownloadMissingFilesDataSource source in missingSources)
            {
                foreach (DownloadFileInfo fileInfo in source.Files)
                {
                    fileInfo.error = DownloadMissingFileErrorMessageBuilder.GetNotFoundOnSourceError(
                        source.Server, repName, fileInfo.RequestedRevId, fileInfo.outputfile);
                }
            }
        }

        /// <summary>
        /// These files are only marked with a no-replication-source error; unlike
        /// AddMissingFilesToDownload, they are not stored as missing sources.
        /// </summary>
        public void AddMissingFilesWithoutAvailableData(
            List<DownloadFileInfo> missingFilesWithoutAvailableData)
        {
            if (missingFilesWithoutAvailableData.Count == 0)
                return;

            string repName = GetRepositoryName.TryGet(mServer, mRepId);

            foreach (DownloadFileInfo fileInfo in missingFilesWithoutAvailableData)
            {
                fileInfo.error = DownloadMissingFileErrorMessageBuilder.GetNoReplicationSourceError(
                    mServer, repName, fileInfo.RequestedRevId, fileInfo.outputfile);
            }
        }

        public void AddMissingFilesToDownload(
            List<DownloadMissingFilesDataSource> missingFilesSources)
        {
            int count = 0;

            lock (mMissingLock)
            {
                foreach (DownloadMissingFilesDataSource source in missingFilesSources)
                {
                    mMissingSources.Add(source);
                    // The count adds up the files of all sources. A list holding only empty
                    // sources leaves it at zero, so no notification is sent. The notification
                    // happens after the lock is released.
                    count += source.Files.Count;
                }
            }

            if (mDownloadActions != null && count > 0)
                mDownloadActions.AddMissingFilesToDownload(count);
        }

        /// <summary>
        /// A raw-mode file has no known size: its segments are fetched one after another until the
        /// server marks one as the last.
        /// </summary>
        public void DownloadRawFile(DownloadSegmentInfo segment)
        {
            DownloadFileInfo fileInfo = segment.File;
            ObjectDataWriter writer = segment.Writer;
            bool bMissing = false;

            try
            {
                ulong segmentNumber = 0;

                while (!IsCanceled())
                {
                    PacketFileReader.FileData data;
                    if (!TryGetSegment(fileInfo, segmentNumber, out data))
                    {
                        // If segment 0 yields nothing, the whole file counts as missing and is
                        // handed over for another source. If segments 0 and 1 arrived but segment
                        // 2 did not, part of the file is already written, so the download fails
                        // with an IOException instead.
                        bMissing = segmentNumber == 0;
                        if (!bMissing)
                            throw new IOException(string.Format(
                                "Segment {0} of revision {1} was not returned",
                                segmentNumber, fileInfo.RevIdToDownload));
                        break;
                    }

                    // Raw segments are appended in arrival order, and the server's last-segment
                    // flag tells the writer the data is complete.
                    WriteData(fileInfo, data, bAppend: true, offset: 0,
                        bLast: data.bLastSegment, writer: writer);

                    if (data.bLastSegment)
                        break;

                    segmentNumber++;
                }
            }
            catch (Exception ex)
            {
                SetFileError(fileInfo, ex);

                // With stop on exception, the error is rethrown after the finally block has closed
                // the writer.
                if (mbStopOnException)
                    throw;
            }
            finally
            {
                // The writer is closed on every exit. The file is handed over as missing only when
                // it closed without error and no data arrived at all.
                if (CloseWriter(fileInfo, writer, bMissing) && bMissing)
                {
                    AddMissingFilesToDownload(new List<DownloadMissingFilesDataSource>
                    {
                        new DownloadMissingFilesDataSource(
                            mServer, mRepId, new List<DownloadFileInfo> { fileInfo })
                    });
                }
            }
        }

        public void DownloadBigFileSegment(DownloadSegmentInfo segment)
        {
            DownloadFileInfo fileInfo = segment.File;

            // Once one segment has failed the file, its remaining segments are skipped instead of
            // being fetched.
            if (!fileInfo.IsCorrect || IsCanceled())
                return;

            try
            {
                if (mDownloadActions != null)
                    mDownloadActions.BeforeBigFileSegmentDownloaded(fileInfo);

                PacketFileReader.FileData data;
                if (!TryGetSegment(fileInfo, segment.Segment, out data))
                {
                    // A missing segment marks the whole big file as missing. The shared writer
                    // stays open until CloseBigFiles at Flush, which closes it and queues the file
                    // for another source.
                    lock (mBigFilesLock)
                    {
                        mMissingBigFiles.Add(fileInfo);
                    }
                    return;
                }

                // Segments are fixed-size slices, so segment 3 is written at byte 3 *
                // MAX_FRAGMET_SIZE. This lets segments finish in any order on different threads.
                WriteData(fileInfo, data, bAppend: false,
                    offset: (long)segment.Segment * BaseServices.MAX_FRAGMET_SIZE,
                    bLast: data.bLastSegment, writer: segment.Writer);
            }
            catch (Exception ex)
            {
                SetFileError(fileInfo, ex);

                if (mbStopOnException)
                    throw;
            }
        }

        public void DownloadToSmallFiles(DownloadFileInfo[] smallFiles)
        {
            if (IsCanceled())
                return;

            if (mDownloadActions != null)
                mDownloadActions.BeforeFilesDownloaded(smallFiles);

            // The finder maps revision ids to the files requesting them, since several output
            // files can ask for the same revision.
            DownloadFileInfoFinder finder = DownloadFileInfoFinder.Build(smallFiles);
            HashSet<DownloadFileInfo> pending = new HashSet<DownloadFileInfo>(smallFiles);
            List<DownloadFileInfo> written = new List<DownloadFileInfo>();

            // Only distinct ids are requested. Files asking for revisions 7, 9 and 7 request [7,
            // 9], and the data of revision 7 then fills both files that wanted it.
            DataPacket packet = RevisionDataHandler.GetRevisionsData(
                mServer, mRepId, GetDistinctRevIds(smallFiles), mPacketDownloader);

            if (packet != null)
            {
                PacketFileReader reader = packet.GetReader();
                try
                {
                    while (!reader.Eof())
                    {
                        PacketFileReader.FileData data = reader.ReadFileData();

                        foreach (DownloadFileInfo fileInfo in FindFileInfos(finder, data.objId))
                        {
                            // Removing from pending writes each file at most once, even if its
                            // revision appears again in the packet. Files whose write fails also
                            // leave pending, so they keep an error instead of becoming missing.
                            if (!pending.Remove(fileInfo))
                                continue;

                            if (WriteSmallFile(fileInfo, data))
                                written.Add(fileInfo);
                        }
                    }
                }
                finally
                {
                    // The reader and the packet buffer are released even when WriteSmallFile
                    // rethrows under stop on exception.
                    reader.CloseRead();
                    packet.ReleaseBuffer();
                }
            }

            // Whatever was not found in the packet is missing. When no packet came back at all,
            // every file of the batch ends here.
            if (pending.Count > 0)
            {
                AddMissingFilesToDownload(new List<DownloadMissingFilesDataSource>
                {
                    new DownloadMissingFilesDataSource(
                        mServer, mRepId, new List<DownloadFileInfo>(pending))
                });
            }

            // Only files that ended correct are reported as written; failed and missing ones are
            // left out.
            if (mDownloadActions != null)
                mDownloadActions.AfterFilesDownloaded(written);
        }

        void QueueBigFile(DownloadFileInfo fileInfo)
        {
            // One writer is opened up front and shared by every segment of the file.
            ObjectDataWriter writer = OpenWriter(fileInfo);

            lock (mBigFilesLock)
            {
                // The writer is registered before any segment is queued, so a Flush after this
                // call always finds and closes it.
                mOpenBigFiles.Add(fileInfo, writer);
            }

            // The counter is shared only by the segments of this one file.
            DownloadSegmentCounter segmentCounter = new DownloadSegmentCounter();
            int totalSegments = fileInfo.GetTotalSegments();

            for (int i = 0; i < totalSegments; i++)
            {
                mThreadPool.DownloadSegment(DownloadSegmentInfo.BuildForBigFile(
                    fileInfo, (ulong)i, writer, segmentCounter));
            }
        }

        void CloseBigFiles()
        {
            Dictionary<DownloadFileInfo, ObjectDataWriter> openBigFiles;
            HashSet<DownloadFileInfo> missingBigFiles;

            // Both collections are swapped under the lock, and the closing, which may be slow,
            // runs outside it.
            lock (mBigFilesLock)
            {
                openBigFiles = mOpenBigFiles;
                missingBigFiles = mMissingBigFiles;
                mOpenBigFiles = new Dictionary<DownloadFileInfo, ObjectDataWriter>();
                mMissingBigFiles = new HashSet<DownloadFileInfo>();
            }

            List<DownloadFileInfo> missing = new List<DownloadFileInfo>();

            foreach (KeyValuePair<DownloadFileInfo, ObjectDataWriter> entry in openBigFiles)
            {
                bool bMissing = missingBigFiles.Contains(entry.Key);

                // A file that failed while closing returns false and is dropped here; it keeps its
                // error instead of being retried.
                if (CloseWriter(entry.Key, entry.Value, bMissing) && bMissing)
                    missing.Add(entry.Key);
            }

            if (missing.Count == 0)
                return;

            AddMissingFilesToDownload(new List<DownloadMissingFilesDataSource>
            {
                new DownloadMissingFilesDataSource(mServer, mRepId, missing)
            });
        }

        /// <summary>
        /// Closes the file of a raw or big download. A correct file that is not missing is then
        /// reported as downloaded. Returns false when the file failed.
        /// </summary>
        bool CloseWriter(DownloadFileInfo fileInfo, ObjectDataWriter writer, bool bMissing)
        {
            try
            {
                // Passes true when the file is missing or has already failed, so the writer knows
                // the content is incomplete.
                writer.CloseBigFile(bMissing || !fileInfo.IsCorrect);
            }
            catch (Exception ex)
            {
                // A failure closing the file is kept as the error of that file.
                SetFileError(fileInfo, ex);
            }
            finally
            {
                // The writer's lock is released even when closing throws.
                writer.ReleaseLock();
            }

            // IsCorrect is checked after the close, so an error raised while closing also counts
            // as a failure.
            if (!fileInfo.IsCorrect)
                return false;

            if (!bMissing)
                FileWritten(fileInfo);

            return true;
        }

        bool WriteSmallFile(DownloadFileInfo fileInfo, PacketFileReader.FileData data)
        {
            try
            {
                // Symlinks are written through WriteSymlink and reported right away, without the
                // IsCorrect check used for regular files.
                if (IsSymlinkToCreate(fileInfo))
                {
                    WriteSymlink(fileInfo, data);
                    FileWritten(fileInfo);
                    return true;
                }

                WriteFile(fileInfo, data);

                // The writer can leave the file incorrect without throwing, and such a file is not
                // reported as written.
                if (!fileInfo.IsCorrect)
                    return false;

                FileWritten(fileInfo);
                return true;
            }
            catch (Exception ex)
            {
                SetFileError(fileInfo, ex);

                // With stop on exception, the rethrow leaves the rest of the batch unprocessed.
                if (mbStopOnException)
                    throw;

                return false;
            }
        }

        void WriteData(
            DownloadFileInfo fileInfo,
            PacketFileReader.FileData data,
            bool bAppend,
            long offset,
            bool bLast,
            ObjectDataWriter writer)
        {
            // External data is resolved first, replacing data through ref, so the decompression
            // below works on the resolved content.
            if (IsExternal(data.compression))
                ExternalData.ReadExternalData(
                    ref data, fileInfo.outputfile, mRequestExternalDataPath);

            // Null data is treated as empty input, for example for an empty file.
            byte[] input = data.Data ?? new byte[0];

            // A buffer of one fragment is taken from the shared pool and always returned in the
            // finally block.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                (int)BaseServices.MAX_FRAGMET_SIZE);
            try
            {
                int size;
                byte[] uncompressed = Uncompressor.Uncompress(
                    (EnumCompressionType)data.compression,
                    input,
                    input.Length,
                    buffer,
                    fileInfo.IsBigFile ?
                        StatTimer.KnownTimers.timerUncompressBig :
                        StatTimer.KnownTimers.timerUncompressSmall,
                    out size);

                // Appending serves raw and small files. A zero size passes null data, so only the
                // last flag reaches the writer.
                if (bAppend)
                    writer.Append(size == 0 ? null : uncompressed, size, bLast);
                else
                    writer.WritePartialOnOffset(offset, uncompressed, size);

                // Progress counts uncompressed bytes, not the bytes received.
                if (mDownloadActions != null)
                    mDownloadActions.UpdateDownloadedProgress(size);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        void WriteFile(DownloadFileInfo fileInfo, PacketFileReader.FileData data)
        {
            ObjectDataWriter writer = OpenWriter(fileInfo);
            try
            {
                WriteData(fileInfo, data, bAppend: true, offset: 0, bLast: true, writer: writer);
            }
            finally
            {
                // Closed also when the write failed, so the file is not left held.
                writer.Close();
                writer.ReleaseLock();
            }
        }

        void WriteSymlink(DownloadFileInfo fileInfo, PacketFileReader.FileData data)
        {
            WriteFile(fileInfo, data);

            // The revision content is the link target, read as UTF-8. The regular file just
            // written is deleted and replaced by a link at the same path.
            string target = File.ReadAllText(fileInfo.outputfile, Encoding.UTF8);
            File.Delete(fileInfo.outputfile);
            File.CreateSymbolicLink(fileInfo.outputfile, target);
        }

        bool IsSymlinkToCreate(DownloadFileInfo fileInfo)
        {
            // All three conditions must hold. Otherwise a symlink revision is written as a plain
            // file holding its target text.
            return mbWriteSymlinks
                && fileInfo.DataType == EnumRevisionType.enSymLink
                && !fileInfo.bWriteSymlinkContentToFile;
        }

        bool TryGetSegment(
            DownloadFileInfo fileInfo, ulong segment, out PacketFileReader.FileData data)
        {
            // The out value must be assigned on every path, so a default is returned along with
            // false.
            data = new PacketFileReader.FileData();

            DataPacket packet = RevisionDataHandler.GetRevisionData(
                mServer, mRepId, fileInfo.RevIdToDownload, segment, mPacketDownloader);

            if (packet == null)
                return false;

            PacketFileReader reader = packet.GetReader();
            try
            {
                // An empty packet is treated the same as no packet: the segment is reported as not
                // returned.
                if (reader.Eof())
                    return false;

                data = reader.ReadFileData();
                return true;
            }
            finally
            {
                reader.CloseRead();
                packet.ReleaseBuffer();
            }
        }

        ObjectDataWriter OpenWriter(DownloadFileInfo fileInfo)
        {
            ObjectDataWriter writer = ObjectDataWriter.Build(fileInfo, mEolFilter);
            writer.Open();
            return writer;
        }

        void FileWritten(DownloadFileInfo fileInfo)
        {
            fileInfo.bWritten = true;

            if (mDownloadActions != null)
                mDownloadActions.AdjustFileAttributes(fileInfo);

            // Files are added in finishing order, which may differ from request order because
            // several threads run at once.
            mDownloadedFiles.Add(fileInfo);
        }

        void SetFileError(DownloadFileInfo fileInfo, Exception ex)
        {
            mLog.ErrorFormat("Error downloading revision {0} to {1}: {2}",
                fileInfo.RevIdToDownload, fileInfo.outputfile, ex.Message);
            mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);

            // The exception message is kept on the file info, so whoever reads the results sees
            // why this file failed.
            fileInfo.error = ex.Message;
        }

        bool IsCanceled()
        {
            // Without download actions, a download is never canceled.
            return mDownloadActions != null && mDownloadActions.IsCanceled();
        }

        /// <summary>
        /// The caller must hold mPendingLock, since both the list and the running size are reset
        /// here.
        /// </summary>
        DownloadFileInfo[] TakePendingSmallFiles()
        {
            DownloadFileInfo[] result = mPendingSmallFiles.ToArray();
            mPendingSmallFiles.Clear();
            mPendingSmallFilesSize = 0;
            return result;
        }

        /// <summary>
        /// A revision id that no file requested yields an empty sequence, so its data is skipped.
        /// </summary>
        static IEnumerable<DownloadFileInfo> FindFileInfos(DownloadFileInfoFinder finder, long revId)
        {
            DownloadFileInfo unique;
            if (finder.TryGetUniqueFileInfo(revId, out unique))
                return new DownloadFileInfo[] { unique };

            List<DownloadFileInfo> duplicated;
            if (finder.TryGetDuplicatedFileInfos(revId, out duplicated))
                return duplicated;

            return new DownloadFileInfo[0];
        }

        /// <summary>
        /// The first-seen order of the ids is kept, so with [7, 9, 7] the result is [7, 9].
        /// </summary>
        static long[] GetDistinctRevIds(DownloadFileInfo[] files)
        {
            List<long> result = new List<long>(files.Length);
            HashSet<long> seen = new HashSet<long>();

            foreach (DownloadFileInfo fileInfo in files)
            {
                if (seen.Add(fileInfo.RevIdToDownload))
                    result.Add(fileInfo.RevIdToDownload);
            }

            return result.ToArray();
        }

        /// <summary>
        /// This is a flag test: a compression value that holds every bit of NoneExternal counts as
        /// external even if other bits are also set.
        /// </summary>
        static bool IsExternal(short compression)
        {
            return ((EnumCompressionType)compression & EnumCompressionType.NoneExternal)
                == EnumCompressionType.NoneExternal;
        }

        readonly string mServer;
        readonly RepId mRepId;
        readonly StandardDataPacketDownloader mPacketDownloader;
        readonly EolConversionFilter mEolFilter;
        readonly IDownloadActions mDownloadActions;
        readonly bool mbWriteSymlinks;
        /// <summary>
        /// The field is volatile because pool threads read it while other threads can switch it
        /// through Enable and DisableStopOnException.
        /// </summary>
        volatile bool mbStopOnException;
        readonly ExternalData.RequestExternalDataPath mRequestExternalDataPath;
        readonly DownloaderThreadPool mThreadPool;
        readonly DownloadedFiles mDownloadedFiles = new DownloadedFiles();

        readonly object mPendingLock = new object();
        readonly List<DownloadFileInfo> mPendingSmallFiles = new List<DownloadFileInfo>();
        /// <summary>
        /// Holds the sum of the Size of the pending small files and is guarded by mPendingLock.
        /// </summary>
        long mPendingSmallFilesSize;

        readonly object mBigFilesLock = new object();
        /// <summary>
        /// Guarded by mBigFilesLock. CloseBigFiles replaces this and mMissingBigFiles with new
        /// instances instead of clearing them, so it works on its own snapshot.
        /// </summary>
        Dictionary<DownloadFileInfo, ObjectDataWriter> mOpenBigFiles =
            new Dictionary<DownloadFileInfo, ObjectDataWriter>();
        HashSet<DownloadFileInfo> mMissingBigFiles = new HashSet<DownloadFileInfo>();

        readonly object mMissingLock = new object();
        /// <summary>
        /// Guarded by mMissingLock and swapped out whole by GetMissingFileSources.
        /// </summary>
        List<DownloadMissingFilesDataSource> mMissingSources =
            new List<DownloadMissingFilesDataSource>();

        const int MAX_FILES_PER_BATCH = 100;

        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");
    }
}
