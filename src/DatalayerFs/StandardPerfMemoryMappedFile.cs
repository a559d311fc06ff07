/*
 * Gives locked, pointer-level access to one memory-mapped storage file. Each Acquire*Pointer call
 * takes the lock and maps the file, and the matching Release*Pointer call checks integrity,
 * flushes, stamps times, unmaps and releases the lock. Because of this, an instance holds at most
 * one mapping at a time, kept in the shared fields mPtr, mViewAccessor and mMemoryMappedFile.
 * Opening also repairs an uninitialised version, runs pending format upgrades and grows the
 * mapping when an append will not fit. The lock is in-process or multi-instance; only
 * multi-instance mode keeps edition and write timestamp files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.Upgrades;
using Codice.Utils;
using static DatalayerFs.Upgrades.UpgradeFile;

namespace DatalayerFs
{
    public class StandardPerfMemoryMappedFile : IMemoryMappedStorageFile
    {
        public string FilePath
        {
            get { return mFilePath; }
        }

        /// <summary>
        /// Single-instance variant: no lock or timestamp files are given, so an in-process lock is
        /// used and both timestamps stay null.
        /// </summary>
        public static StandardPerfMemoryMappedFile Build(
            string path,
            short fsVersion,
            int structSize,
            IList<IUpgradeVersion> upgrades,
            IActiveAlertTopic metadataAlertTopic)
        {
            return new StandardPerfMemoryMappedFile(path, fsVersion, structSize, null, null, null,
                upgrades, metadataAlertTopic);
        }

        /// <summary>
        /// Multi-instance variant: lockFile selects a MultiInstanceLock, and the two timestamp
        /// files record edits and appends.
        /// </summary>
        public static StandardPerfMemoryMappedFile BuildForMultiInstance(
            string path,
            short fsVersion,
            int structSize,
            string editionFile,
            string lastWriteFile,
            string lockFile,
            IList<IUpgradeVersion> upgrades,
            IActiveAlertTopic metadataAlertTopic)
        {
            return new StandardPerfMemoryMappedFile(path, fsVersion, structSize,
                editionFile, lastWriteFile, lockFile, upgrades, metadataAlertTopic);
        }

        StandardPerfMemoryMappedFile(
            string path,
            short fsVersion,
            int structSize,
            string editionFilePath,
            string lastWriteFilePath,
            string lockFilePath,
            IList<IUpgradeVersion> upgrades,
            IActiveAlertTopic metadataAlertTopic)
        {
            mFilePath = path;
            mFsVersion = fsVersion;
            mUpgrades = upgrades;
            mMetadataAlertTopic = metadataAlertTopic;
            mIntegrity = new ValidateMemoryMappedFileIntegrity(mFilePath, structSize);

            // A null or empty lock path selects single-instance mode. A null mLastEditionTimestamp
            // later tells OpenFile and the release methods which mode is active.
            if (string.IsNullOrEmpty(lockFilePath))
            {
                mLock = new StandardMemoryLock();
                return;
            }

            mLock = new MultiInstanceLock(lockFilePath);
            mLastEditionTimestamp = new FileTimestamp(editionFilePath);
            mLastWriteTimestamp = new FileTimestamp(lastWriteFilePath);
        }

        /// <summary>
        /// Meant for multi-instance instances only; mLastEditionTimestamp is null otherwise and is
        /// handed to CmAssert.CheckNull.
        /// </summary>
        internal DateTime GetLastEditionUtcTimeOnMultiInstance()
        {
            CmAssert.CheckNull(mLastEditionTimestamp, "The last edition timestamp is only available in multi-instance mode");
            return mLastEditionTimestamp.Read();
        }

        internal DateTime GetLastWriteUtcTimeOnMultiInstance()
        {
            CmAssert.CheckNull(mLastWriteTimestamp, "The last write timestamp is only available in multi-instance mode");
            return mLastWriteTimestamp.Read();
        }

        /// <summary>
        /// Leaves the lock held and the file mapped read-write. The caller must finish with
        /// CommitForReplace or RollbackForReplace, which release the lock.
        /// </summary>
        internal unsafe byte* AcquireForReplace(out long length)
        {
            length = Acquire(0, MemoryMappedFileAccess.ReadWrite);
            return mPtr;
        }

        /// <summary>
        /// Unmaps first so the file can be moved. It then keeps the old content at mFilePath +
        /// backupExtension, replacing any earlier backup, and moves the new file into place. The
        /// lock is released even if a move fails.
        /// </summary>
        internal void CommitForReplace(string newFileContentPath, string backupExtension)
        {
            try
            {
                CloseFile();

                string backupFilePath = mFilePath + backupExtension;
                if (File.Exists(backupFilePath))
                    File.Delete(backupFilePath);

                File.Move(mFilePath, backupFilePath);
                File.Move(newFileContentPath, mFilePath);
            }
            finally
            {
                mLock.Release();
            }
        }

        internal void RollbackForReplace()
        {
            CloseAndReleaseLock();
        }

        /// <summary>
        /// Mappings are opened in Acquire and closed in the matching release, so nothing is held
        /// between calls.
        /// </summary>
        void IMemoryMappedStorageFile.Close() { }

        /// <summary>
        /// Opens and closes within one call and returns the stored length, not the size on disk.
        /// </summary>
        long IMemoryMappedStorageFile.GetLengthForTesting()
        {
            mLock.Acquire();

            try
            {
                return OpenFile(0, MemoryMappedFileAccess.Read);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        unsafe short IMemoryMappedStorageFile.GetFsVersion()
        {
            mLock.Acquire();

            try
            {
                OpenFile(0, MemoryMappedFileAccess.Read);
                return MemoryMappedStorageFile.GetVersion(mPtr);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        /// <summary>
        /// Resizes the file on disk directly through a FileStream under the lock, without mapping
        /// it.
        /// </summary>
        void IMemoryMappedStorageFile.Truncate(long newSize)
        {
            mLock.Acquire();

            try
            {
                using (FileStream stream = File.Open(mFilePath, FileMode.Open))
                    stream.SetLength(newSize);
            }
            finally
            {
                mLock.Release();
            }
        }

        /// <summary>
        /// writeOffset is the stored length before the write, so new rows go right after the
        /// current content. OpenFile grows the mapping when length plus sizeToWrite exceeds the
        /// disk size. Must be paired with ReleaseAppendPointer.
        /// </summary>
        unsafe byte* IMemoryMappedStorageFile.AcquireAppendPointer(long sizeToWrite, out long writeOffset)
        {
            writeOffset = Acquire(sizeToWrite, MemoryMappedFileAccess.ReadWrite);
            return mPtr;
        }

        /// <summary>
        /// Same as the overload below but discards the length; pair it with ReleaseEditPointer.
        /// </summary>
        unsafe byte* IMemoryMappedStorageFile.AcquireEditPointer()
        {
            Acquire(0, MemoryMappedFileAccess.ReadWrite);
            return mPtr;
        }

        unsafe byte* IMemoryMappedStorageFile.AcquireEditPointer(out long length)
        {
            length = Acquire(0, MemoryMappedFileAccess.ReadWrite);
            return mPtr;
        }

        /// <summary>
        /// The lock stays held until ReleaseReadPointer.
        /// </summary>
        unsafe byte* IMemoryMappedStorageFile.AcquireReadPointer(out long length)
        {
            length = Acquire(0, MemoryMappedFileAccess.Read);
            return mPtr;
        }

        /// <summary>
        /// An append is committed by raising the stored length: a stored length of 104 with
        /// writtenSize 52 becomes 156. Bytes past the stored length are not counted until this
        /// runs.
        /// </summary>
        unsafe void IMemoryMappedStorageFile.ReleaseAppendPointer(long writtenSize)
        {
            int startTimestamp = Environment.TickCount;

            try
            {
                long length = MemoryMappedStorageFile.GetLength(mPtr);
                // The stored length must still match the value OpenFile recorded.
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLengthOnlyUsedToCheckIntegrity, length);

                // With nothing written, no flush or timestamps happen, and the finally block still
                // releases the lock.
                if (writtenSize <= 0)
                    return;

                mIntegrity.EnsureValidWrittenSize(writtenSize);

                // Flushing the data before raising the stored length, and again after, means the
                // new length reaches the file only after the bytes it covers.
                MemoryMappedStorageFile.Flush(mViewAccessor);

                MemoryMappedStorageFile.SetLength(mPtr, length + writtenSize);

                MemoryMappedStorageFile.Flush(mViewAccessor);

                // The multi-instance write timestamp file, when present, and the file's own write
                // time both get the same instant.
                DateTime utcTimeNow = DateTime.UtcNow;
                if (mLastWriteTimestamp != null)
                    mLastWriteTimestamp.Write(utcTimeNow);

                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, utcTimeNow);

                mLog.DebugFormat("Write {0} bytes on '{1}' in {2} ms. New content size: {3} bytes.",
                    writtenSize, mFilePath, Environment.TickCount - startTimestamp, length);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        /// <summary>
        /// An in-place edit does not change the stored length, so only the integrity check, a flush
        /// and the edition timestamp are needed.
        /// </summary>
        unsafe void IMemoryMappedStorageFile.ReleaseEditPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLengthOnlyUsedToCheckIntegrity, mPtr);
                MemoryMappedStorageFile.Flush(mViewAccessor);

                DateTime utcTimeNow = DateTime.UtcNow;
                if (mLastEditionTimestamp != null)
                    mLastEditionTimestamp.Write(utcTimeNow);

                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, utcTimeNow);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        unsafe void IMemoryMappedStorageFile.ReleaseReadPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLengthOnlyUsedToCheckIntegrity, mPtr);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        /// <summary>
        /// On success, the lock stays held and the file stays mapped for the caller. On any
        /// failure, both are undone before rethrowing, so a failed acquire never leaves the lock
        /// taken. Waits of 100 ms or more, counting the open, are logged.
        /// </summary>
        long Acquire(long sizetoWrite, MemoryMappedFileAccess access)
        {
            int startTimestamp = Environment.TickCount;

            mLock.Acquire();

            try
            {
                return OpenFile(sizetoWrite, access);
            }
            catch
            {
                CloseAndReleaseLock();
                throw;
            }
            finally
            {
                int waitTime = Environment.TickCount - startTimestamp;

                if (waitTime >= 100)
                {
                    mLog.WarnFormat(
                        "Too slow acquiring {0} (standard-perf) lock '{1}': {2} ms.", access, mFilePath, waitTime);
                }
            }
        }

        /// <summary>
        /// Maps the file and returns its stored length after these steps in order: refuse a file
        /// with a corruption marker, fix an uninitialised version, upgrade an older format, and
        /// check the version. It then records the length for later integrity checks and grows the
        /// mapping if the pending write does not fit on disk. When it returns, mPtr and the
        /// accessor fields point at the final mapping.
        /// </summary>
        unsafe long OpenFile(long sizeToWrite, MemoryMappedFileAccess access)
        {
            bool bWasUpgraded = false;
            int startTimestamp = Environment.TickCount;

            try
            {
                mIntegrity.CheckExistCorruptedFile();

                mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                    mFilePath, 0, FileMode.Open, access);
                mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(mMemoryMappedFile, access);
                mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

                if (MemoryMappedStorageFile.IsUninitialisedVersionAndFixeable(mPtr, mFsVersion))
                {
                    // Fixing the version writes to the file, so a read-only open is remapped
                    // read-write for the fix and then back to read-only.
                    if (access == MemoryMappedFileAccess.Read)
                    {
                        CloseFile();

                        mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                            mFilePath, 0, FileMode.Open, MemoryMappedFileAccess.ReadWrite);
                        mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(mMemoryMappedFile, MemoryMappedFileAccess.ReadWrite);
                        mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);
                    }

                    MemoryMappedStorageFile.FixUninitialisedVersion(mPtr, mFilePath);

                    if (access == MemoryMappedFileAccess.Read)
                    {
                        CloseFile();

                        mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                            mFilePath, 0, FileMode.Open, access);
                        mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(mMemoryMappedFile, access);
                        mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);
                    }
                }

                short loadedFsVersion = MemoryMappedStorageFile.GetVersion(mPtr);

                // The upgrade works on the file on disk, so the mapping is closed first and
                // reopened afterwards, and the version is read again from the new content.
                if (UpgradeFile.IsNeeded(loadedFsVersion, mFsVersion, mUpgrades))
                {
                    CloseFile();

                    UpgradeFile.Upgrade(mFilePath, loadedFsVersion, mFsVersion,
                        mUpgrades, mMetadataAlertTopic);

                    bWasUpgraded = true;

                    mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                        mFilePath, 0, FileMode.Open, access);
                    mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(mMemoryMappedFile, access);
                    mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

                    loadedFsVersion = MemoryMappedStorageFile.GetVersion(mPtr);
                }

                // The fourth argument passes whether multi-instance mode is active.
                CheckFileVersion.Check(mFilePath, loadedFsVersion, mFsVersion,
                    mLastEditionTimestamp != null, SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                long length = MemoryMappedStorageFile.GetLength(mPtr);
                long diskLength = MemoryMappedStorageFile.GetFileSize(mFilePath);

                // Example: a stored length of 104 and sizeToWrite of 52 give 156. With a disk size
                // of 128, the file is remapped with the capacity GetSize picks from 156 and 128;
                // with a disk size of 200, the current mapping is kept. Either way, 104 is
                // returned.
                long lengthWithWrite = length + sizeToWrite;

                // Recorded so that each release can verify the stored length did not change while
                // the pointer was out.
                mLengthOnlyUsedToCheckIntegrity = length;
                mIntegrity.EnsureValidLengthForOpen(mLengthOnlyUsedToCheckIntegrity, lengthWithWrite);

                if (lengthWithWrite <= diskLength)
                    return length;

                lengthWithWrite = MemoryMappedStorageFile.GetSize(lengthWithWrite, diskLength);

                CloseFile();

                mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                    mFilePath, lengthWithWrite, FileMode.Open, access);

                mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(mMemoryMappedFile, access);
                mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

                return length;
            }
            catch (Exception ex)
            {
                // Errors that TryHandleRepositoryNotExistError recognises for this path are
                // rethrown as its CmException; any other error is rethrown unchanged.
                CmException repositoryNotExistException;

                if (TryHandleRepositoryNotExistError.TryHandle(
                        mFilePath, ex, out repositoryNotExistException))
                    throw repositoryNotExistException;

                throw;
            }
            finally
            {
                int duration = Environment.TickCount - startTimestamp;
                if (duration >= 100)
                {
                    string message = bWasUpgraded
                        ? "Too slow opening '{0}' (the file was upgraded on open): {1} ms."
                        : "Too slow opening '{0}': {1} ms.";
                    mLog.DebugFormat(message, mFilePath, duration);
                }
            }
        }

        /// <summary>
        /// The lock is released even if unmapping throws.
        /// </summary>
        void CloseAndReleaseLock()
        {
            try
            {
                CloseFile();
            }
            finally
            {
                mLock.Release();
            }
        }

        /// <summary>
        /// Parts that are already closed are skipped, so repeated calls do nothing more. The
        /// pointer reference is released on the view handle before the view is disposed, and mPtr
        /// is cleared so no stale address is kept.
        /// </summary>
        unsafe void CloseFile()
        {
            int startTimestamp = Environment.TickCount;
            if (mViewAccessor != null)
            {
                mViewAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
                mViewAccessor.Dispose();
                mViewAccessor = null;
            }

            if (mMemoryMappedFile != null)
            {
                mMemoryMappedFile.Dispose();
                mMemoryMappedFile = null;
            }

            mPtr = null;

            int duration = Environment.TickCount - startTimestamp;
            if (duration < 100)
                return;

            mLog.WarnFormat(
                "Too slow closing the memory mapped file '{0}': {1} ms.", mFilePath, duration);
        }

        readonly ILock mLock;

        /// <summary>
        /// Base address of the current view; it is valid only between an acquire and its release
        /// and is null otherwise.
        /// </summary>
        volatile unsafe byte* mPtr;

        MemoryMappedViewAccessor mViewAccessor;
        MemoryMappedFile mMemoryMappedFile;

        readonly string mFilePath;

        readonly short mFsVersion;
        readonly IList<IUpgradeVersion> mUpgrades;
        readonly IActiveAlertTopic mMetadataAlertTopic;

        readonly FileTimestamp mLastEditionTimestamp;
        readonly FileTimestamp mLastWriteTimestamp;

        /// <summary>
        /// Stored length read at open; a value of 0 makes the release checks skip the comparison.
        /// </summary>
        long mLengthOnlyUsedToCheckIntegrity;

        readonly ValidateMemoryMappedFileIntegrity mIntegrity;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
