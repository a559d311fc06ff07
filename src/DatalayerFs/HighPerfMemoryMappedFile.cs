/*
 * Maps a storage file into memory read-write and hands out a raw pointer to its first byte,
 * guarding each pointer use with a ReaderWriterLockSlim. Open rejects corrupted files, repairs or
 * upgrades the version header, and reads the used length, and it is called again with a larger
 * size when an append needs more space than is mapped. Each Acquire*Pointer call takes a lock that
 * the matching Release*Pointer call must free. Reads share a read lock, edits hold the write lock,
 * and appends hold the upgradeable lock, raising it to the write lock only to grow the mapping or
 * to commit the new length.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using DatalayerFs.Upgrades;
using System.Threading;
using System.Collections.Generic;

using Mono.Unix;

using Codice;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.CM.Common;

namespace DatalayerFs
{
    unsafe class HighPerfMemoryMappedFile : IMemoryMappedStorageFile
    {
        /// <summary>
        /// Only stores settings; nothing is mapped until Open is called.
        /// </summary>
        internal HighPerfMemoryMappedFile(string path, short fsVersion, int structSize, IList<UpgradeFile.IUpgradeVersion> upgrades, IActiveAlertTopic metadataAlertTopic)
        {
            mFilePath = path;
            mFsVersion = fsVersion;
            mUpgrades = upgrades;
            mMetadataAlertTopic = metadataAlertTopic;

            mIntegrity = new ValidateMemoryMappedFileIntegrity(mFilePath, structSize);
        }

        /// <summary>
        /// A neededSize of 0 maps at least the current file size. A larger value grows the mapping,
        /// and with it the file, in 512 KB steps until it fits.
        /// </summary>
        internal void Open(long neededSize)
        {
            // A file already reported as corrupted is refused before any mapping is made.
            mIntegrity.CheckExistCorruptedFile();

            try
            {
                long totalDiskSize = MemoryMappedStorageFile.GetSize(
                    neededSize, 
                    MemoryMappedStorageFile.GetFileSize(mFilePath));

                mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                    mFilePath, totalDiskSize, FileMode.Open, MemoryMappedFileAccess.ReadWrite);

                mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(
                    mMemoryMappedFile, MemoryMappedFileAccess.ReadWrite);

                mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

                // A stored version of -1 is rewritten as 1 in place, but only when the supported
                // version is 1.
                if (MemoryMappedStorageFile.IsUninitialisedVersionAndFixeable(mPtr, mFsVersion))
                {
                    MemoryMappedStorageFile.FixUninitialisedVersion(mPtr, mFilePath);
                }

                short fileVersion = MemoryMappedStorageFile.GetVersion(mPtr);
                // The upgrade rewrites the file on disk, so the mapping is released first. The
                // size is then recomputed from the file's new length, and the file is remapped
                // before its version is read again.
                if (UpgradeFile.IsNeeded(
                    fileVersion, mFsVersion, mUpgrades))
                {
                    CloseFile();

                    UpgradeFile.Upgrade(
                        mFilePath, 
                        fileVersion, mFsVersion, mUpgrades, mMetadataAlertTopic);

                    totalDiskSize = MemoryMappedStorageFile.GetSize(
                        neededSize,
                        MemoryMappedStorageFile.GetFileSize(mFilePath));

                    mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                        mFilePath, totalDiskSize, FileMode.Open, MemoryMappedFileAccess.ReadWrite);

                    mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(
                        mMemoryMappedFile, MemoryMappedFileAccess.ReadWrite);

                    mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

                    fileVersion = MemoryMappedStorageFile.GetVersion(mPtr);
                }

                CheckFileVersion.Check(
                    mFilePath, fileVersion, mFsVersion, false, SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                // A header length of 0 or less is read as 10, the size of the header alone.
                mLength = MemoryMappedStorageFile.GetLength(mPtr);

                mTotalDiskSize = totalDiskSize;

                mIntegrity.EnsureValidLengthForOpen(mLength, mTotalDiskSize);
            }
            catch (Exception ex)
            {
                // Any failure unmaps the file so no stale pointer stays in mPtr.
                // Missing-repository errors are turned into a CmException, and all others are
                // rethrown unchanged.
                CloseFile();

                CmException repositoryNotExistException;
                if (TryHandleRepositoryNotExistError.TryHandle(
                    mFilePath, ex, out repositoryNotExistException))
                    throw repositoryNotExistException;

                throw;
            }
        }

        /// <summary>
        /// The write lock makes Close wait until every outstanding pointer holder has released.
        /// </summary>
        void IMemoryMappedStorageFile.Close()
        {
            mLock.EnterWriteLock();
            try
            {
                CloseFile();
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        long IMemoryMappedStorageFile.GetLengthForTesting()
        {
            mLock.EnterReadLock();
            try
            {
                return mLength;
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        short IMemoryMappedStorageFile.GetFsVersion()
        {
            mLock.EnterReadLock();
            try
            {
                return MemoryMappedStorageFile.GetVersion(mPtr);
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The file is unmapped before its length is changed. It is then reopened with neededSize
        /// 0, so the mapping matches the new file size.
        /// </summary>
        void IMemoryMappedStorageFile.Truncate(long newSize)
        {
            mLock.EnterWriteLock();
            try
            {
                CloseFile();

                using (FileStream fs = System.IO.File.Open(mFilePath, FileMode.Open))
                {
                    fs.SetLength(newSize);
                }

                Open(0);
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The caller writes up to sizeToWrite bytes at ptr + writeOffset and then must call
        /// ReleaseAppendPointer, which frees the upgradeable lock. On a fresh file writeOffset is
        /// 10.
        /// </summary>
        byte* IMemoryMappedStorageFile.AcquireAppendPointer(long sizeToWrite, out long writeOffset)
        {
            AcquireForAppend(sizeToWrite);
            writeOffset = mLength;
            return mPtr;
        }

        byte* IMemoryMappedStorageFile.AcquireEditPointer()
        {
            AcquireForEdit();
            return mPtr;
        }

        byte* IMemoryMappedStorageFile.AcquireEditPointer(out long length)
        {
            AcquireForEdit();
            length = mLength;
            return mPtr;
        }

        /// <summary>
        /// Readers hold the shared lock until ReleaseReadPointer. They exclude only the phases
        /// where an append remaps the file or commits its length.
        /// </summary>
        byte* IMemoryMappedStorageFile.AcquireReadPointer(out long length)
        {
            AquireForRead();
            length = mLength;
            return mPtr;
        }

        /// <summary>
        /// The data is flushed before the header length that covers it is raised, then the header
        /// is flushed too. For example, with mLength 10 and writtenSize 40, the header becomes 50.
        /// </summary>
        void IMemoryMappedStorageFile.ReleaseAppendPointer(long writtenSize)
        {
            int start = Environment.TickCount;

            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLength, mPtr);

                // A size of 0 or less commits nothing, but the finally block still frees the
                // upgradeable lock.
                if (writtenSize <= 0)
                    return;

                mIntegrity.EnsureValidWrittenSize(writtenSize);

                MemoryMappedStorageFile.Flush(mViewAccessor);

                // Raising to the write lock waits for readers to leave, so no reader sees mLength
                // change during its read.
                mLock.EnterWriteLock();
                try
                {
                    MemoryMappedStorageFile.SetLength(mPtr, mLength + writtenSize);

                    MemoryMappedStorageFile.Flush(mViewAccessor);

                    mLength += writtenSize;
                }
                finally
                {
                    mLock.ExitWriteLock();
                }

                // The timestamp is set outside the lock, and a failure here is only logged.
                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, DateTime.UtcNow);

                mLog.DebugFormat(
                    "Write {0} bytes on '{1}' in {2} ms. New content size: {3} bytes.",
                    writtenSize, mFilePath, (Environment.TickCount - start),
                    mLength);
            }
            finally
            {
                mLock.ExitUpgradeableReadLock();
            }
        }

        void IMemoryMappedStorageFile.ReleaseEditPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLength, mPtr);

                MemoryMappedStorageFile.Flush(mViewAccessor);

                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, DateTime.UtcNow);
            }
            finally
            {
                // Frees whichever lock this thread holds: the write lock, or otherwise the
                // upgradeable read lock.
                if (mLock.IsWriteLockHeld)
                {
                    mLock.ExitWriteLock();
                }
                else
                {
                    mLock.ExitUpgradeableReadLock();
                }
            }
        }

        void IMemoryMappedStorageFile.ReleaseReadPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLength, mPtr);
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        /// <summary>
        /// On success this returns with the upgradeable lock still held, for ReleaseAppendPointer
        /// to free. On failure it frees the lock before rethrowing. ReaderWriterLockSlim admits one
        /// upgradeable holder at a time, so appends run one after another while readers continue.
        /// </summary>
        void AcquireForAppend(long sizetoWrite)
        {
            int start = Environment.TickCount;

            mIntegrity.CheckIsCorrupted();

            mLock.EnterUpgradeableReadLock();

            try
            {
                long neededSize = mLength + sizetoWrite;

                // For example, with mLength 1000 and sizetoWrite 500, neededSize is 1500, which
                // fits within a 65536-byte mapping, so no remap happens.
                if (neededSize <= mTotalDiskSize)
                    return;

                // The write lock keeps readers out while the mapping and mPtr are replaced. Open
                // rounds neededSize up in 512 KB steps.
                mLock.EnterWriteLock();

                try
                {
                      CloseFile();

                      Open(neededSize);
                }
                finally
                {
                    mLock.ExitWriteLock();
                }
            }
            catch
            {
                mLock.ExitUpgradeableReadLock();
                throw;
            }

            // Warns when taking the lock, including any remap, took 100 ms or more.
            int elapsed = Environment.TickCount -start;
            if (elapsed < 100)
                return;

            mLog.WarnFormat(
                "Too slow acquiring append (high-perf) lock '{0}': {1} ms.",
                mFilePath, elapsed);
        }

        /// <summary>
        /// Returns holding the write lock, which ReleaseEditPointer frees.
        /// </summary>
        void AcquireForEdit()
        {
            int start = Environment.TickCount;

            mIntegrity.CheckIsCorrupted();

            mLock.EnterWriteLock();

            int elapsed = Environment.TickCount - start;
            if (elapsed < 100)
                return;

            mLog.WarnFormat(
                "Too slow acquiring edit (high-perf) lock '{0}': {1} ms.",
                mFilePath, elapsed);
        }

        void AquireForRead()
        {
            int start = Environment.TickCount;

            mIntegrity.CheckIsCorrupted();

            mLock.EnterReadLock();

            int elapsed = Environment.TickCount - start;
            if (elapsed < 100)
                return;

            mLog.WarnFormat(
                "Too slow acquiring read (high-perf) lock '{0}': {1} ms.",
                mFilePath, elapsed);
        }

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Points at byte 0 of the mapped header and is set to null by CloseFile. It is volatile so
        /// that threads read the current mapping.
        /// </summary>
        volatile byte* mPtr;

        MemoryMappedViewAccessor mViewAccessor;
        MemoryMappedFile mMemoryMappedFile;

        readonly ValidateMemoryMappedFileIntegrity mIntegrity;

        /// <summary>
        /// mTotalDiskSize is the mapped capacity in bytes. mLength is the used byte count including
        /// the 10-byte header.
        /// </summary>
        long mTotalDiskSize;
        long mLength;
        readonly string mFilePath;
        readonly short mFsVersion;
        readonly IList<UpgradeFile.IUpgradeVersion> mUpgrades;
        readonly IActiveAlertTopic mMetadataAlertTopic;

        public string FilePath
        {
            get { return mFilePath; }
        }

        /// <summary>
        /// Takes no lock itself. Close, Truncate and the growth path call it under the write lock.
        /// The pointer taken by GetAccessPointer is released before the view is disposed.
        /// </summary>
        void CloseFile()
        {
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

                // mLength and mPtr are reset only when a mapping existed.
                mLength = 0;
                mPtr = null;
            }
        }
    }
}
