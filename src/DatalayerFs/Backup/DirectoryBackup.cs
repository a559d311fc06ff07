/*
 * Runs a full backup of a local directory tree into an IBackupStorage and prunes old backup
 * copies. BackupDirectoryAsync lists every file with GetBackupFileInfos and uploads a
 * not-completed-backup marker into a folder named after the UTC start time. It then uploads the
 * files one at a time through PerformFileBackup and deletes the marker only after all of them
 * succeed. Progress is shared between the running backup and its readers through mProgress under
 * mLock, and the storage feeds in byte counts through the IBackupUploadNotifier callback.
 * DeleteOldCopiesAsync relies on the marker to discard interrupted backups before keeping only the
 * newest copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using System.Diagnostics;

using Codice.LogWrapper;

namespace DatalayerFs.Backup
{
    /// <summary>
    /// Provides methods to run full directory backups.
    /// </summary>
    public class DirectoryBackup : IBackupUploadNotifier
    {
        /// <summary>
        /// Mutable progress record. The instance in mProgress is only touched under mLock, and
        /// readers get copies from GetProgress.
        /// </summary>
        public class Progress
        {
            public Exception Error { get; set; }

            public DateTime StartTime { get; set; }

            public long UploadedBytes { get; set; }

            /// <summary>
            /// Bytes reported so far for the file currently uploading. It is reset to 0 when that
            /// file completes and its size moves into UploadedBytes.
            /// </summary>
            public long InProgressUploadedBytes { get; set; }

            public long TotalBytes { get; set; }

            public long TotalUploadedBytes
            {
                get
                {
                    return UploadedBytes + InProgressUploadedBytes;
                }
            }

            public long ElapsedMilliseconds
            {
                get
                {
                    return (long) (DateTime.Now - StartTime).TotalMilliseconds;
                }
            }
        }

        /// <summary>
        /// Describes a backup storage, i.e. where the data is stored when
        /// executing a backup.
        /// </summary>
        public interface IBackupStorage
        {
            /// <summary>
            /// Uploads a file to /path/to/folder/relativePath
            /// </summary>
            /// <param name="relativePath">subfolder /path/to/folder</param>
            /// <param name="file">File to upload /path/to/folder/relativePath</param>
            Task UploadFileAsync(Stream file, string relativePath, IBackupUploadNotifier uploadNotifier, CancellationToken cancellationToken);

            /// <summary>
            /// Deletes the /relativePath file on /path/to/folder
            /// </summary>
            /// <param name="relativePath">/relativePath on /path/to/folder</param>
            Task DeleteFileAsync(string relativePath, CancellationToken cancellationToken);

            /// <summary>
            /// Deletes /relativePath
            /// </summary>
            /// <param name="relativePath">/relativePath on /path/to/folder</param>
            Task DeleteDirectoryAsync(string relativePath, CancellationToken cancellationToken);

            /// <summary>
            /// Lists immediate Directories within /path/to/folder
            /// </summary>
            Task<List<string>> ListDirectoriesAsync(CancellationToken cancellationToken);

            Task<bool> FileExists(string relativePath, CancellationToken cancellationToken);
        }

        public DirectoryBackup()
        {
            mProgress = new Progress();
        }

        /// <summary>
        /// Gets the latest backup progress.
        /// </summary>
        public Progress GetProgress()
        {
            lock (mLock)
            {
                // Returns a snapshot so callers never see a half-updated record. The in-flight
                // bytes are folded into UploadedBytes, which leaves the copy's
                // InProgressUploadedBytes at 0 and its TotalUploadedBytes equal to the live total.
                return new Progress()
                {
                    Error = mProgress.Error,
                    TotalBytes = mProgress.TotalBytes,
                    UploadedBytes = mProgress.TotalUploadedBytes,
                    StartTime = mProgress.StartTime
                };
            }
        }

        /// <summary>
        /// Read without the lock; mIsFinished is volatile, so a polling thread sees the latest
        /// value.
        /// </summary>
        public bool IsFinished()
        {
            return mIsFinished;
        }

        /// <summary>
        /// Backs up a directory.
        /// </summary>
        /// <remarks>
        /// The backup starts at /path/to/folder specified by <paramref name="basePath"/>.
        /// The backup will be stored according to <paramref name="backupStorage"/>.
        ///   
        /// Makes a full backup of <paramref name="basePath"/>, directories and files within
        /// <paramref name="basePath"/>.
        ///
        /// Any errors will be logged, and indicated in <see cref="GetProgress"/> and
        /// <see cref="IsFinished"/>.
        /// 
        /// Recurring backups use the following folder structure (within the actual storage,
        /// ex. remote Amazon S3 URI bucket):
        ///   /YYYY-MM-DD-HH-mm-ss:  Backup folder, with UTC timestamp
        ///     /YYYY-MM-DD-HH-mm-ss/not-completed-backup:  Hidden file indicating that a backup
        ///       is ongoing. Can be used to resume the backup from a scheduler.
        ///     /YYYY-MM-DD-HH-mm-ss/{relativePath}:  Full backup of
        ///       all directories and files within /path/to/folder
        /// </remarks>
        /// <param name="utcNow">Timestamp to use as the backup folder start name.</param>
        /// <param name="basePath">/path/to/folder to back up.</param>
        /// <param name="backupStorage">Destination where the backup will be uploaded.</param>
        public async Task BackupDirectoryAsync(
            DateTime utcNow,
            string basePath,
            IBackupStorage backupStorage,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Cleared at entry and set back to true on every exit path, including the early
            // returns below and the finally block.
            mIsFinished = false;

            if (backupStorage == null)
            {
                mIsFinished = true;
                // Unlike failures inside the try block below, which are recorded in
                // Progress.Error, this exception reaches the caller.
                throw new ArgumentNullException("backupStorage");
            }

            // Normalized to a full path so that GetRelativePath can cut the same prefix off each
            // enumerated FileInfo.FullName.
            basePath = Path.GetFullPath(basePath);

            if (!Directory.Exists(basePath))
            {
                mLog.DebugFormat(
                    "Backup did not run because base path '{0}' does not exist.",
                    basePath);
                mIsFinished = true;
                return;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                mLog.DebugFormat("Operation cancelled: {0}", basePath);
                mIsFinished = true;
                return;
            }

            List<PerformFileBackup.Info> fileBackupInfos =
                GetBackupFileInfos(utcNow, basePath, cancellationToken);

            // An empty list also results when enumeration fails, because GetBackupFileInfos logs
            // the error and swallows it. In that case no backup folder or marker is created.
            if (fileBackupInfos.Count == 0)
            {
                mLog.InfoFormat(
                    "No files detected to backup. Skipping directory '{0}'.",
                    basePath);
                mIsFinished = true;
                return;
            }

            // The total is based on used lengths, so a file whose header reports less than its
            // size on disk counts only its used part.
            long totalBytes = fileBackupInfos.Sum(info => info.UsedLength);

            // Progress is reset only here, so the early returns above leave the previous run's
            // values visible through GetProgress.
            lock (mLock)
            {
                mProgress.Error = null;
                mProgress.UploadedBytes = 0;
                mProgress.TotalBytes = totalBytes;
                mProgress.StartTime = DateTime.Now;
            }

            mLog.DebugFormat(
                "Starting backup for folder '{0}'. Total {1} bytes",
                basePath,
                totalBytes);
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                long uploadedBytes = 0;

                // The marker is uploaded before any data. A run stopped by cancellation or an
                // exception leaves it in place, and DeleteOldCopiesAsync later discards that
                // folder as incomplete.
                await SetBackupAsNotCompleted(
                    backupStorage, this, utcNow, cancellationToken);

                foreach (PerformFileBackup.Info fileInfo in fileBackupInfos)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        mLog.DebugFormat("Operation cancelled during file backup: {0}", basePath);
                        // Returning here skips SetBackupAsCompleted, so the marker stays and the
                        // partial copy is treated as incomplete. The finally block still marks the
                        // run finished.
                        return;
                    }

                    long fileUploadedBytes = await PerformFileBackup.FromPathAsync(fileInfo, backupStorage, this, cancellationToken);

                    uploadedBytes += fileUploadedBytes;
                    // Both fields change under one lock so that a reader never counts the finished
                    // file twice, once in InProgressUploadedBytes and again in UploadedBytes.
                    lock (mLock)
                    {
                        mProgress.InProgressUploadedBytes = 0;
                        mProgress.UploadedBytes = uploadedBytes;
                    }
                }

                // Removing the marker is the last step, and only now does the folder count as a
                // completed copy.
                await SetBackupAsCompleted(backupStorage, utcNow, cancellationToken);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Backup for {0} failed: {1}", basePath, ex.Message);
                mLog.DebugFormat("StackTrace: {0}{1}", Environment.NewLine, ex.StackTrace);
                lock (mLock)
                {
                    // The exception is stored, not rethrown, so callers learn of the failure
                    // through GetProgress.
                    mProgress.Error = ex;
                }
            }
            finally
            {
                mIsFinished = true;
                mLog.DebugFormat("Backup for {0} finished in {1}ms", basePath, sw.ElapsedMilliseconds);
            }
        }

        static List<PerformFileBackup.Info> GetBackupFileInfos(
            System.DateTime utcNow,
            string basePath,
            CancellationToken cancellationToken)
        {
            try
            {
                List<PerformFileBackup.Info> result = new List<PerformFileBackup.Info>();

                DirectoryInfo dirInfo = new DirectoryInfo(basePath);

                // Recurses through all subdirectories. The enumeration is lazy, so I/O errors can
                // surface partway through the loop and land in the catch below.
                foreach (FileInfo fileInfo in dirInfo.EnumerateFiles(
                    "*", System.IO.SearchOption.AllDirectories))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        mLog.DebugFormat(
                            "Operation cancelled while building file backup info: {0}",
                            basePath);
                        // Stops early and returns the files gathered so far instead of an empty
                        // list.
                        break;
                    }

                    string localPath = fileInfo.FullName;
                    string remotePath = ConvertToRemotePath(
                        utcNow, basePath, localPath);

                    long lengthOnDisk = fileInfo.Length;
                    // GetUsedLength reads the header of any file up to the trim limit, so this
                    // loop opens small files as well as listing them.
                    long usedLength = PerformFileBackup.GetUsedLength(
                        localPath, lengthOnDisk);
                    result.Add(new PerformFileBackup.Info(
                        localPath, remotePath, usedLength, lengthOnDisk));
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to build the list of file information to backup for '{0}': {1}",
                    basePath, ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);
                // Any error discards the partial list, and the caller treats an empty list as
                // nothing to back up.
                return new List<PerformFileBackup.Info>();
            }
        }

        /// <summary>
        /// Name of the marker file placed at the root of each backup folder while the backup is
        /// running.
        /// </summary>
        public const string NOT_COMPLETED_BACKUP_FILE_NAME = "not-completed-backup";

        /// <summary>
        /// Deletes not completed and old copies within <paramref name="backupStorage"/>,
        /// keeping at most <paramref name="maxBackupCopiesToKeep"/> copies.
        /// </summary>
        public static async Task DeleteOldCopiesAsync(
            int maxBackupCopiesToKeep,
            IBackupStorage backupStorage,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                List<string> backupCopies = await backupStorage.ListDirectoriesAsync(
                    cancellationToken);

                // Walks backwards so that RemoveAt(i) only shifts entries already visited.
                for (int i = backupCopies.Count - 1; i >= 0; i--)
                {
                    string backupCopy = backupCopies[i];

                    string notCompletedFile = string.Format(
                        "{0}/{1}", backupCopy, NOT_COMPLETED_BACKUP_FILE_NAME);
                    bool exists = await backupStorage.FileExists(
                        notCompletedFile, cancellationToken);
                    if (exists)
                    {
                        // A folder that still holds the marker is an interrupted backup. It is
                        // deleted whatever its age and does not count towards the copies to keep.
                        await backupStorage.DeleteDirectoryAsync(backupCopy, cancellationToken);
                        backupCopies.RemoveAt(i);
                    }
                }

                if (backupCopies.Count <= maxBackupCopiesToKeep)
                    return;

                // Every remaining folder name must match DATE_FORMAT exactly. Any other name makes
                // ParseExact throw, which ends the call through the catch below with no old copies
                // deleted.
                List<DateTime> dates = backupCopies
                    .Select(c => DateTime.ParseExact(c, DATE_FORMAT, CultureInfo.InvariantCulture))
                    .ToList();
                dates.Sort();

                // Dates are sorted ascending, so the oldest are deleted first. For example, 5
                // completed copies with maxBackupCopiesToKeep 3 deletes dates[0] and dates[1], and
                // a value of 0 deletes all of them.
                for (int i = 0; i < dates.Count - maxBackupCopiesToKeep; ++i)
                {
                    // The folder name is rebuilt from the parsed date; this gives back the
                    // original name because both directions use DATE_FORMAT.
                    await backupStorage.DeleteDirectoryAsync(GetBackupFolderName(dates[i]), cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Failures, including storage failures, are logged and swallowed, and folders
                // already deleted stay deleted.
                mLog.ErrorFormat("Deleting old backups failed: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Overwrites rather than adds, so each report is taken as the running count for the
        /// current file. BackupDirectoryAsync resets the value to 0 after each file.
        /// </summary>
        void IBackupUploadNotifier.BytesUploaded(long uploadedBytes)
        {
            lock (mLock)
            {
                mProgress.InProgressUploadedBytes = uploadedBytes;
            }
        }

        static async Task SetBackupAsNotCompleted(
            IBackupStorage backupStorage,
            IBackupUploadNotifier uploadNotifier,
            DateTime utcNow,
            CancellationToken cancellationToken)
        {
            // FileMode.Create below leaves an empty local file, so the uploaded marker is zero
            // bytes long.
            string tmpEmptyFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            try
            {
                using (FileStream stream = File.Open(tmpEmptyFile, FileMode.Create))
                {
                    await backupStorage.UploadFileAsync(
                        stream, GetTargetRemotePath(utcNow, NOT_COMPLETED_BACKUP_FILE_NAME), uploadNotifier, cancellationToken);
                }
            }
            finally
            {
                // Runs after the using block has closed the stream, and deletes the temporary
                // local file even if the upload failed.
                File.Delete(tmpEmptyFile);
            }
        }

        static async Task SetBackupAsCompleted(
            IBackupStorage backupStorage,
            DateTime utcNow,
            CancellationToken cancellationToken)
        {
            await backupStorage.DeleteFileAsync(
                GetTargetRemotePath(utcNow, NOT_COMPLETED_BACKUP_FILE_NAME), cancellationToken);
        }

        /// <summary>
        /// For example, basePath '/data' and file '/data/a/b.bin' give '{folder}/a/b.bin'. On
        /// Windows, backslashes become '/' so remote paths have the same shape on every platform.
        /// </summary>
        static string ConvertToRemotePath(System.DateTime utcNow, string basePath, string file)
        {
            string relativePath = GetRelativePath(basePath, file)
                .Replace(Path.DirectorySeparatorChar, '/');
            return GetTargetRemotePath(utcNow, relativePath);
        }

        static string GetTargetRemotePath(System.DateTime utcNow, string relativePath)
        {
            return string.Format("{0}/{1}",
                GetBackupFolderName(utcNow),
                relativePath);
        }

        static string GetBackupFolderName(DateTime utcDate)
        {
            // Has second resolution and a 24-hour clock, so two backups started in the same second
            // share one folder.
            return utcDate.ToString(DATE_FORMAT);
        }

        static string GetRelativePath(string basePath, string path)
        {
            if (string.IsNullOrEmpty(basePath))
            {
                throw new ArgumentNullException("basePath");
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
            // Only lengths are compared here. The path is expected to start with basePath, as
            // every path that EnumerateFiles returns under it does.
            if (basePath.Length > path.Length)
            {
                throw new ArgumentException("path");
            }

            string trimmedBasePath = basePath.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The +1 skips the separator after the base. For example, '/data/' trims to '/data' (5
            // characters), and '/data/a/b.bin' then yields 'a/b.bin'.
            return path.Substring(trimmedBasePath.Length + 1);
        }

        /// <summary>
        /// Used both to name backup folders and to parse them back in DeleteOldCopiesAsync, so
        /// changing it stops existing copies from being recognized.
        /// </summary>
        const string DATE_FORMAT = "yyyy-MM-dd-HH-mm-ss";

        readonly object mLock = new object();
        volatile bool mIsFinished;
        readonly Progress mProgress;
        
        static readonly ILog mLog = LogManager.GetLogger("DirectoryBackup");
    }
}
