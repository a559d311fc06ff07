/*
 * Acts as a log4net file appender that writes one file per calendar day, named base name, dot,
 * date as yyyyMMdd, then the optional extension, and switches files whenever an event's date
 * differs from the current one. On activation and on each rollover it deletes files dated before
 * the MaxDays window. When compression is enabled, it also queues the files older than the
 * uncompressed part of that window for gzip on a low-priority background thread. The writing
 * threads and that thread share the queue, the in-progress path and a cancellation token under one
 * lock. OnClose cancels, pulses and joins the thread before closing the file.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

using log4net.Appender;
using log4net.Core;
using log4net.Util;

namespace Codice.LogWrapper
{
    // This appender rolls the log file daily and adds the following extra capabilities:
    //     * Compress old log files to save disk space.
    //     * Makes sure that the backup files are capped and old log files are removed
    //
    [Obfuscation(Exclude = true)]
    class DailyRollingFileAppender
        : FileAppender
    {
        /// <summary>
        /// MaxFileCount and MaxDays read and write the same field, so whichever is set last wins;
        /// values below 1 are stored as 1.
        /// </summary>
        public int MaxFileCount
        {
            get
            {
                return mMaxDays;
            }
            set
            {
                mMaxDays = value <= 1 ? 1 : value;
            }
        }

        public int MaxDays
        {
            get
            {
                return mMaxDays;
            }
            set
            {
                mMaxDays = value <= 1 ? 1 : value;
            }
        }

        /// <summary>
        /// The value is clamped to 0..MaxDays - 1 using MaxDays as it stands when this is set, so
        /// MaxDays must be configured first or the default of 3 caps it. Zero means no compression
        /// thread is started.
        /// </summary>
        public int CompressLast
        {
            get => mCompressLast;
            // Example: with MaxDays at 3, setting 5 stores 2 and setting -1 stores 0.
            set
            {
                if (value < 0)
                {
                    mCompressLast = 0;
                    return;
                }

                if (value >= mMaxDays)
                {
                    mCompressLast = mMaxDays - 1;
                    return;
                }

                mCompressLast = value;
            }
        }

        /// <summary>
        /// When false, the whole configured file name, extension included, is the base name and the
        /// date goes after it; when true, the date goes before the extension.
        /// </summary>
        public bool PreserveLogFileNameExtension
        {
            get => mPreserveExtension;
            set
            {
                mPreserveExtension = value;
            }
        }

        public override void ActivateOptions()
        {
            // The directory and the name parts are taken from the configured File, so they must be
            // computed before File is replaced below.
            mDirectoryInfo = new DirectoryInfo(
                Path.GetDirectoryName(SystemInfo.ConvertToFullPath(File)));

            CalculateFileNameParts();

            mCurrentDate = DateTime.Today;
            // Example: "app.log" with the extension preserved becomes "app.<yyyyMMdd>.log" for
            // today; without it, it becomes "app.log.<yyyyMMdd>".
            File = LogfilePath.ForDate(mDirectoryInfo.FullName, mBaseFileName, mExtension, mCurrentDate);

            // base.ActivateOptions opens the dated file set just above.
            base.ActivateOptions();

            DeleteOldFiles();

            // With CompressLast at 0, mCompressionThread stays null, so HandleRollover never
            // queues files either.
            if (mCompressLast == 0)
                return;

            mCompressionThread = new Thread(CompressFilesThread);
            mCompressionThread.Name = "DailyRollingFileAppender.CompressFilesThread";
            mCompressionThread.Priority = ThreadPriority.Lowest;
            mCompressionThread.IsBackground = true;
            // The token is passed as the thread state so that both the loop and Compress see the
            // cancellation raised by OnClose.
            mCompressionThread.Start(mCancellationTokenSource.Token);

            // Files are queued right away, but the thread still waits out its initial delay before
            // it compresses them.
            EnqueueFilesToCompress();
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // The rollover is checked before writing so the event lands in the file for its own
            // date.
            HandleRollover(loggingEvent.TimeStamp);

            base.Append(loggingEvent);
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            if (loggingEvents.Length == 0)
                return;

            // A batch that spans several days is split so each part reaches its own day's file;
            // the single-day case avoids sorting and copying.
            if (AreAllEventsFromTheSameDate(loggingEvents))
            {
                AppendEventsForDay(loggingEvents);
                return;
            }

            AppendEventsForMultipleDays(loggingEvents);
        }

        protected override void OnClose()
        {
            if (mCompressionThread == null)
            {
                base.OnClose();
                return;
            }

            // Cancel and Pulse happen under the lock, so a thread waiting on it wakes and sees the
            // cancellation at its next check.
            lock (mSyncLock)
            {
                mCancellationTokenSource.Cancel();
                Monitor.Pulse(mSyncLock);
            }

            // Join also waits for any running Compress, which stops early because it checks the
            // token after each buffer.
            mCompressionThread.Join();

            base.OnClose();
        }

        private static bool AreAllEventsFromTheSameDate(
            LoggingEvent[] loggingEvents)
        {
            if (loggingEvents.Length == 1)
                return true;

            DateTime lastDate = loggingEvents[0].TimeStamp.Date;
            for (int i = 1; i < loggingEvents.Length; i++)
            {
                if (loggingEvents[i].TimeStamp.Date != lastDate)
                    return false;
            }

            return true;
        }

        private void AppendEventsForDay(LoggingEvent[] loggingEvents)
        {
            HandleRollover(loggingEvents[0].TimeStamp);
            base.Append(loggingEvents);
        }

        private void AppendEventsForMultipleDays(
            LoggingEvent[] loggingEvents)
        {
            // Sorting by timestamp puts each day's events next to each other; it reorders the
            // caller's array in place.
            Array.Sort<LoggingEvent>(loggingEvents,
                delegate (LoggingEvent x, LoggingEvent y)
                {
                    return x.TimeStamp.CompareTo(y.TimeStamp);
                }
            );

            DateTime lastDate = loggingEvents[0].TimeStamp.Date;
            int startOfDay = 0;

            // Example: dates D, D, D+1 — at i = 2 the range 0..2 is written for D, and the call
            // after the loop writes 2..3 for D+1.
            for (int i = 1; i < loggingEvents.Length; i++)
            {
                if (loggingEvents[i].TimeStamp.Date != lastDate)
                {
                    AppendEventRangeForDay(loggingEvents, startOfDay, i);
                    startOfDay = i;
                    lastDate = loggingEvents[i].TimeStamp.Date;
                }
            }

            AppendEventRangeForDay(loggingEvents, startOfDay, loggingEvents.Length);
        }

        private void AppendEventRangeForDay(
            LoggingEvent[] loggingEvents,
            int startOfDay,
            int endOfDay)
        {
            // endOfDay is exclusive, so the copy holds endOfDay - startOfDay events.
            LoggingEvent[] eventsForDay = new LoggingEvent[endOfDay - startOfDay];
            Array.Copy(loggingEvents, startOfDay, eventsForDay, 0, eventsForDay.Length);
            AppendEventsForDay(eventsForDay);
        }

        private void HandleRollover(DateTime timeStamp)
        {
            // Any change of date counts, including an earlier date, which switches back to that
            // older day's file.
            if (timeStamp.Date == mCurrentDate)
                return;

            mCurrentDate = timeStamp.Date;

            // The new file is opened in append mode, so returning to a day that already has a file
            // continues that file.
            CloseFile();
            OpenFile(LogfilePath.ForDate(
                mDirectoryInfo.FullName, mBaseFileName, mExtension, mCurrentDate), true);

            DeleteOldFiles();

            if (mCompressionThread != null)
                EnqueueFilesToCompress();
        }

        void DeleteOldFiles()
        {
            FileInfo[] logFiles = mDirectoryInfo.GetFiles(mFilesPattern);
            // Example: with MaxDays 3 and today D, files for D-2, D-1 and D are kept, and anything
            // dated before D-2 is deleted.
            DateTime firstDateForFile = mCurrentDate.AddDays(1 - MaxDays);
            foreach (FileInfo file in logFiles)
            {
                // ExtractDate falls back to the last write time when the name holds no parsable
                // date, so such a matching file is still deleted by age.
                if (LogfilePath.ExtractDate(file, mExtension) < firstDateForFile)
                {
                    DeleteFile(file);
                }
            }

            // The date of a compressed file is read from before both the log extension and ".gz".
            FileInfo[] compressedFiles = mDirectoryInfo.GetFiles(mFilesPattern + COMPRESSED_EXTENSION);
            string extensionWithCompression = mExtension + COMPRESSED_EXTENSION;
            foreach (FileInfo file in compressedFiles)
            {
                if (LogfilePath.ExtractDate(
                    file, extensionWithCompression) < firstDateForFile)
                {
                    DeleteFile(file);
                }
            }
        }

        void EnqueueFilesToCompress()
        {
            FileInfo[] logFiles = mDirectoryInfo.GetFiles(mFilesPattern);

            // Example: MaxDays 3 and CompressLast 1 give D - 3 + 1 + 1 = D-1, so only D-2 is
            // queued, while D-1 and D stay uncompressed.
            DateTime firstDateForFileCompression =
                mCurrentDate.AddDays(-mMaxDays + mCompressLast + 1);

            foreach (FileInfo file in logFiles)
            {
                // Without a preserved extension, the search pattern also matches files already
                // compressed, so those are skipped here.
                if (!mPreserveExtension && file.Name.EndsWith(COMPRESSED_EXTENSION))
                    continue;

                DateTime dateForFile = LogfilePath.ExtractDate(file, mExtension);
                if (dateForFile >= firstDateForFileCompression)
                    continue;

                lock (mSyncLock)
                {
                    // The queued and in-progress checks stop a file from being compressed twice
                    // when a later rollover finds it again.
                    if (mFilesToCompress.Contains(file.FullName))
                        continue;

                    if (file.FullName.Equals(mFileBeingCompressed))
                        continue;

                    mFilesToCompress.Enqueue(file.FullName);
                    Monitor.Pulse(mSyncLock);
                }
            }
        }

        void CompressFilesThread(object state)
        {
            CancellationToken cancellationToken = (CancellationToken)state;

            DateTime now = DateTime.UtcNow;
            // The thread first waits five minutes, waking only to check for cancellation, before
            // it compresses anything.
            DateTime dontCheckUntil = now + TimeSpan.FromMinutes(5);

            while (DateTime.UtcNow < dontCheckUntil)
            {
                lock (mSyncLock)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    TimeSpan delay = dontCheckUntil - DateTime.UtcNow;
                    if (delay < TimeSpan.Zero)
                        break;

                    // The delay is recomputed on every pass because a Pulse from enqueuing can
                    // wake the thread early.
                    Monitor.Wait(mSyncLock, delay);
                }
            };

            while (true)
            {
                string filePath = null;

                try
                {
                    lock (mSyncLock)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        if (mFilesToCompress.Count == 0)
                        {
                            // The in-progress path is cleared while idle so EnqueueFilesToCompress
                            // does not skip a file that has that name.
                            mFileBeingCompressed = null;
                            Monitor.Wait(mSyncLock);
                            continue;
                        }

                        mFileBeingCompressed = mFilesToCompress.Dequeue();
                        filePath = mFileBeingCompressed;
                    }

                    // Compress runs outside the lock, so appending and enqueuing are not held up
                    // during the slow gzip work.
                    Compress(filePath, cancellationToken);

                    lock (mSyncLock)
                    {
                        mFileBeingCompressed = null;
                    }
                }
                catch (Exception)
                {
                    // Compression is a best effort task, don't let exceptions kill the
                    // thread.

                    lock (mSyncLock)
                    {
                        // On failure the path goes back to the end of the queue for a retry unless
                        // it is already queued; a cancellation thrown inside Compress lands here
                        // too, and the next pass sees it and exits.
                        mFileBeingCompressed = null;
                        if (
                            filePath != null &&
                            !mFilesToCompress.Contains(filePath))
                        {
                            mFilesToCompress.Enqueue(filePath);
                        }
                    }

                    // Stop this thread for a while so not the whole log is spammed.
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
        }

        static void Compress(
            string filePath,
            CancellationToken cancellationToken)
        {
            // A file removed since it was queued is skipped.
            if (!System.IO.File.Exists(filePath))
                return;

            // Output goes to a ".gz.tmp" file that becomes the ".gz" file only after the gzip
            // stream is closed, so no half-written ".gz" is left behind; a temp file left by an
            // earlier failure is removed first.
            string uncompressedTempFilePath = filePath + COMPRESSED_EXTENSION + ".tmp";

            if (System.IO.File.Exists(uncompressedTempFilePath))
                System.IO.File.Delete(uncompressedTempFilePath);

            string compressedFilePath = filePath + COMPRESSED_EXTENSION;

            // If the compressed copy already exists, the original is left in place.
            if (System.IO.File.Exists(compressedFilePath))
                return;

            using (FileStream originalFileStream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (FileStream uncompressedTempFileStream = new FileStream(
                    uncompressedTempFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    using (GZipStream compressionStream = new GZipStream(
                        uncompressedTempFileStream, CompressionLevel.Optimal))
                    {
                        // A 4 MiB buffer is rented; Rent may return a larger array, so reads use
                        // buffer.Length.
                        byte[] buffer = ArrayPool<byte>.Shared.Rent(4194304);
                        try
                        {
                            int bytesRead;
                            while ((bytesRead = originalFileStream.Read(
                                buffer, 0, buffer.Length)) > 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                compressionStream.Write(buffer, 0, bytesRead);
                            }
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                        }
                    }
                }
            }

            // Move and Delete come after the using blocks, so all streams are flushed and closed
            // first, and the original is removed only once its compressed copy exists.
            System.IO.File.Move(uncompressedTempFilePath, compressedFilePath);
            System.IO.File.Delete(filePath);
        }

        void DeleteFile(FileInfo file)
        {
            try
            {
                // Delete failures are ignored; the file is tried again on the next DeleteOldFiles
                // pass.
                file.Delete();
            }
            catch (Exception)
            {
            }
        }

        void CalculateFileNameParts()
        {
            mBaseFileName = PreserveLogFileNameExtension ?
                Path.GetFileNameWithoutExtension(File) :
                Path.GetFileName(File);

            mExtension = PreserveLogFileNameExtension ?
                Path.GetExtension(File) :
                string.Empty;

            mFilesPattern = CalculatePidPrefixAndSuffix(mBaseFileName, mExtension);
        }

        static string CalculatePidPrefixAndSuffix(
            string baseFileName,
            string extension)
        {
            string currentPid = Process.GetCurrentProcess().Id.ToString();
            // Example: base "app_4321" with extension ".log" in process 4321 gives "app_*.*.log",
            // which also matches files of other process ids; in any other process it gives
            // "app_4321.*.log".
            int pidIndex = baseFileName.IndexOf(currentPid);

            if (pidIndex == -1)
                return baseFileName + ".*" + extension;

            return baseFileName.Substring(0, pidIndex) +
                "*" +
                baseFileName.Substring(pidIndex + currentPid.Length) +
                ".*" +
                extension;
        }

        static class LogfilePath
        {
            internal static string ForDate(
                string logDirectory,
                string baseFileName,
                string extension,
                DateTime timeStamp)
            {
                return Path.Combine(logDirectory, baseFileName + "." + timeStamp.ToString(
                        DATE_FORMAT) + extension);
            }

            internal static DateTime ExtractDate(
                FileInfo file,
                string extension)
            {
                // The date is read from a fixed position, the eight characters just before the
                // extension, so the name must end with the date plus the extension given.
                string dateString = file.Name.Substring(
                    file.Name.Length - extension.Length - DATE_FORMAT.Length,
                    DATE_FORMAT.Length);
                try
                {
                    return DateTime.ParseExact(
                        dateString,
                        DATE_FORMAT,
                        CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return file.LastWriteTime;
                }
            }

            static string DATE_FORMAT = "yyyyMMdd";
        }

        DateTime mCurrentDate = DateTime.MinValue;
        int mMaxDays = 3;

        /// <summary>
        /// The queue and mFileBeingCompressed are shared by the writing threads and the compression
        /// thread, and every access to them is under mSyncLock.
        /// </summary>
        readonly Queue<string> mFilesToCompress = new Queue<string>();
        readonly object mSyncLock = new object();
        readonly CancellationTokenSource mCancellationTokenSource =
            new CancellationTokenSource();

        string mBaseFileName;
        string mFilesPattern;
        string mExtension;
        DirectoryInfo mDirectoryInfo;

        int mCompressLast;
        bool mPreserveExtension;

        Thread mCompressionThread;
        string mFileBeingCompressed;

        const string COMPRESSED_EXTENSION = ".gz";
    }
}
