/*
 * Tracks a workspace update's progress for readers on other threads: download and operation
 * totals, running counters, the file being processed, a cancel flag, error messages and the lists
 * of added, changed, deleted and moved paths. It starts in a calculating state until SetTotals
 * supplies the totals. After that, AddMissingFilesToDownload and SetFileUneededToDownload adjust
 * those totals, while AddDownloadedSize, AddDownloadedFile and AddAppliedOperation advance the
 * counters. Each scalar field is read and written under the single mLock object. Cancel only
 * records a request, which other code sees through IsCanceled.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Progress of a workspace update read from other threads. Counters and the current file are
    /// guarded by mLock.
    /// </summary>
    public class UpdateProgress
    {
        public long SizeToDownload
        {
            // Each getter locks on its own, so one property is read whole, but reading two
            // properties in turn, such as DownloadedSize then SizeToDownload, can mix values from
            // two moments.
            get { lock (mLock) { return mSizeToDownload; } }
        }

        public long DownloadedSize
        {
            get { lock (mLock) { return mDownloadedSize; } }
        }

        public long FilesToDownload
        {
            get { lock (mLock) { return mFilesToDownload; } }
        }

        public long DownloadedFiles
        {
            get { lock (mLock) { return mDownloadedFiles; } }
        }

        public long OperationsToApply
        {
            get { lock (mLock) { return mOperationsToApply; } }
        }

        public long AppliedOperations
        {
            get { lock (mLock) { return mAppliedOperations; } }
        }

        public string CurrentFile
        {
            get { lock (mLock) { return mCurrentFile; } }
        }

        public long CurrentSize
        {
            get { lock (mLock) { return mCurrentSize; } }
        }

        public bool IsCalculating
        {
            get { lock (mLock) { return mbIsCalculating; } }
        }

        public bool IsCanceled
        {
            get { lock (mLock) { return mbIsCanceled; } }
        }

        /// <summary>
        /// Only the exception's message is kept.
        /// </summary>
        public void AddErrorMessage(string path, System.Exception ex)
        {
            // Reading ex.Message on a null exception throws NullReferenceException before anything
            // is stored.
            AddErrorMessage(path, ex.Message);
        }

        public void AddErrorMessage(string path, string error)
        {
            lock (mLock)
            {
                ErrorMessages.Add(new ErrorMessage(path, error));
            }
        }

        public void AddDownloadedSize(long size)
        {
            lock (mLock)
            {
                // The size is added as given with no range check, so a negative value lowers the
                // total.
                mDownloadedSize += size;
            }
        }

        /// <summary>
        /// A downloaded file also counts as one applied operation, so AppliedOperations covers
        /// downloads as part of OperationsToApply.
        /// </summary>
        public void AddDownloadedFile()
        {
            lock (mLock)
            {
                mDownloadedFiles++;
                // After 3 downloaded files and 2 other applied operations, DownloadedFiles is 3
                // and AppliedOperations is 5.
                mAppliedOperations++;
            }
        }

        public void AddAppliedOperation()
        {
            lock (mLock)
            {
                mAppliedOperations++;
            }
        }

        public void SetCurrentFile(string path)
        {
            lock (mLock)
            {
                mCurrentFile = path;
            }
        }

        public void SetCurrentSize(long size)
        {
            lock (mLock)
            {
                mCurrentSize = size;
            }
        }

        public void Cancel()
        {
            lock (mLock)
            {
                // Only the flag changes; counters keep their values and nothing here stops work in
                // progress.
                mbIsCanceled = true;
            }
        }

        /// <summary>
        /// Ends the calculating phase, so IsCalculating turns false once the totals are known.
        /// </summary>
        public void SetTotals(
            long totalSizeToDownload,
            int totalFilesToDownload,
            int totalOpsToApply)
        {
            lock (mLock)
            {
                // The int file and operation totals widen into long fields.
                mSizeToDownload = totalSizeToDownload;
                mOperationsToApply = totalOpsToApply;
                mFilesToDownload = totalFilesToDownload;
                mbIsCalculating = false;
            }
        }

        /// <summary>
        /// Raises the file count for files found after SetTotals. The size total is left unchanged.
        /// </summary>
        public void AddMissingFilesToDownload(
            int numMissingFilesToDownload)
        {
            lock (mLock)
            {
                // A negative argument lowers the count, and the size total is left unchanged.
                mFilesToDownload += numMissingFilesToDownload;
            }
        }

        /// <summary>
        /// A file that needn't be downloaded leaves the download totals and counts as applied. With
        /// totals of 10 files and 500 bytes, skipping a 50-byte file leaves 9 files and 450 bytes.
        /// </summary>
        public void SetFileUneededToDownload(long fileSize)
        {
            lock (mLock)
            {
                mSizeToDownload -= fileSize;
                // The values are not clamped, so skipping more files than were counted drives
                // these totals below zero.
                mFilesToDownload--;
                mAppliedOperations++;
            }
        }

        public void AddAddedPath(string path, bool isDirectory)
        {
            // Entries are appended in call order, and duplicates are kept.
            AddedItems.Add(new UpdatedItem(path, isDirectory));
        }

        public void AddChangedPath(string path, bool isDirectory)
        {
            ChangedItems.Add(new UpdatedItem(path, isDirectory));
        }

        public void AddDeletedPath(string path, bool isDirectory)
        {
            DeletedItems.Add(new UpdatedItem(path, isDirectory));
        }

        public void AddMovedPath(string sourcePath, string destinationPath, bool isDirectory)
        {
            // The source and destination paths are stored in one entry rather than as a delete
            // plus an add.
            MovedItems.Add(new UpdatedMovedItem(sourcePath, destinationPath, isDirectory));
        }

        /// <summary>
        /// Nodes without RevInfo are skipped. The directory flag comes from the revision type.
        /// </summary>
        public void AddAddedPathsFromNodes(List<WorkspaceTreeNode> nodes)
        {
            foreach (WorkspaceTreeNode node in nodes)
            {
                if (node.RevInfo == null)
                    continue;

                // The node's Name becomes the recorded path. A directory revision gives
                // IsDirectory true, and every other revision type gives false.
                AddAddedPath(node.Name, node.RevInfo.Type == EnumRevisionType.enDirectory);
            }
        }

        public void AddChangedPathsFromNodes(List<WorkspaceTreeNode> nodes)
        {
            foreach (WorkspaceTreeNode node in nodes)
            {
                if (node.RevInfo == null)
                    continue;

                // The rules match AddAddedPathsFromNodes, but entries go to ChangedItems.
                AddChangedPath(node.Name, node.RevInfo.Type == EnumRevisionType.enDirectory);
            }
        }

        /// <summary>
        /// Totals and counters start at zero, and SetTotals fills in the totals later.
        /// </summary>
        long mSizeToDownload;
        long mDownloadedSize;
        long mFilesToDownload;
        long mDownloadedFiles;
        long mOperationsToApply;
        long mAppliedOperations;
        bool mbIsCanceled;
        long mCurrentSize;

        /// <summary>
        /// Stays true until SetTotals is called.
        /// </summary>
        bool mbIsCalculating = true;
        /// <summary>
        /// Until SetCurrentFile is called, CurrentFile returns an empty string rather than null.
        /// </summary>
        string mCurrentFile = string.Empty;

        /// <summary>
        /// This one object guards every scalar field and each append to ErrorMessages.
        /// </summary>
        object mLock = new object();

        /// <summary>
        /// Readonly fixes only the list reference; callers can still read and change the contents.
        /// </summary>
        public readonly List<ErrorMessage> ErrorMessages = new List<ErrorMessage>();
        public readonly List<UpdatedItem> AddedItems = new List<UpdatedItem>();
        public readonly List<UpdatedItem> ChangedItems = new List<UpdatedItem>();
        public readonly List<UpdatedItem> DeletedItems = new List<UpdatedItem>();
        public readonly List<UpdatedMovedItem> MovedItems = new List<UpdatedMovedItem>();

        /// <summary>
        /// Describes one added, changed or deleted path. Its fields are set once in the
        /// constructor.
        /// </summary>
        public struct UpdatedItem
        {
            public readonly string Path;
            public readonly bool IsDirectory;

            public UpdatedItem(string path, bool isDirectory)
            {
                Path = path;
                IsDirectory = isDirectory;
            }
        }

        /// <summary>
        /// Describes one move, with SrcPath and DstPath stored together in a single entry.
        /// </summary>
        public struct UpdatedMovedItem
        {
            public readonly string SrcPath;
            public readonly string DstPath;
            public readonly bool IsDirectory;

            public UpdatedMovedItem(string srcPath, string dstPath, bool isDirectory)
            {
                SrcPath = srcPath;
                DstPath = dstPath;
                IsDirectory = isDirectory;
            }
        }
    }
}
