/*
 * Guards one storage file used both through a read-only memory mapping and through stream writers.
 * Every access happens under a lock: an in-process lock for single-instance use, or a lock file in
 * multi-instance mode, where edit and append times are also written to timestamp files. Readers
 * pair AcquireReadPointerWithLock with ReleaseReadPointerWithLock. Writers pair
 * AcquireBinaryWriterForEditWithLock or AcquireBinaryWriterForAppendWithLock with the matching
 * release. The Int64 at byte offset 2 holds the used length of the file: appends read it to find
 * where to write and update it on release. Slow operations of 100 ms or more are logged as
 * warnings.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;
using DatalayerFs;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// One instance holds at most one mapping at a time in mMemoryMappedFile, mViewAccessor and
    /// mPtr. Each open or replace closes or overwrites the previous one.
    /// </summary>
    public unsafe class StreamWriteMemoryMappedFile
    {
        public string FilePath { get { return mFilePath; } }

        /// <summary>
        /// Single-instance form: no lock file and no timestamp files.
        /// </summary>
        public static StreamWriteMemoryMappedFile Build(
            string path, short fsVersion, int structSize)
        {
            return new StreamWriteMemoryMappedFile(
                path,
                fsVersion,
                structSize,
                null,
                null,
                null);
        }

        /// <summary>
        /// Multi-instance form: the lock file and the two timestamp files are shared with other
        /// instances.
        /// </summary>
        public static StreamWriteMemoryMappedFile BuildForMultiInstance(
            string path, short fsVersion, int structSize, string editionFile, string lastWriteFile, string lockFile)
        {
            return new StreamWriteMemoryMappedFile(
                path,
                fsVersion,
                structSize,
                editionFile,
                lastWriteFile,
                lockFile);
        }

        private StreamWriteMemoryMappedFile(
            string path,
            short fsVersion,
            int structSize,
            string editionFilePath,
            string lastWriteFilePath,
            string lockFilePath)
        {
            mFilePath = path;
            mFsVersion = fsVersion;
            mIntegrity = new ValidateMemoryMappedFileIntegrity(mFilePath, structSize);

            // A null or empty lock path selects the in-process lock. Both timestamp fields then
            // stay null, and that null is what later code checks to detect single-instance mode.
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
        /// Only takes the lock. The caller must call ReleaseLock on every path.
        /// </summary>
        internal void AcquireLock()
        {
            int lockStartTime = Environment.TickCount;

            mLock.Acquire();

            LogSlowPerfIfNeeded(
                "acquiring",
                mFilePath,
                Environment.TickCount - lockStartTime);
        }

        internal void ReleaseLock()
        {
            mLock.Release();
        }

        /// <summary>
        /// Does not take the lock. Callers either hold it already or go through
        /// AcquireReadPointerWithLock.
        /// </summary>
        internal byte* OpenMemoryMappedFileForRead()
        {
            int startTime = Environment.TickCount;
            
            // Runs before mapping, so a file flagged as corrupted is handled before any read.
            mIntegrity.CheckExistCorruptedFile();

            mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                mFilePath,
                0,
                FileMode.Open,
                MemoryMappedFileAccess.Read);

            mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(
                mMemoryMappedFile, MemoryMappedFileAccess.Read);

            mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

            // The version read from the mapped header is checked against mFsVersion. Whether the
            // file is in multi-instance mode is passed along, and alerts go to a silent topic.
            CheckFileVersion.Check(
                mFilePath,
                MemoryMappedStorageFile.GetVersion(mPtr),
                mFsVersion,
                mLastEditionTimestamp != null,
                SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            LogSlowPerfIfNeeded(
                "opening",
                mFilePath,
                Environment.TickCount - startTime);
            
            return mPtr;
        }

        /// <summary>
        /// Safe to call when nothing is open: each step is skipped when its field is already null.
        /// </summary>
        internal void CloseMemoryMappedFile()
        {
            int startTime = Environment.TickCount;

            if (mViewAccessor != null)
            {
                // Releases the pointer reference taken on the view handle before the accessor is
                // disposed.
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

            LogSlowPerfIfNeeded(
                "closing",
                mFilePath,
                Environment.TickCount - startTime);
        }

        /// <summary>
        /// The returned pointer stays valid only until ReleaseReadPointerWithLock. Holding the lock
        /// that long keeps writers from swapping the file underneath it.
        /// </summary>
        internal byte* AcquireReadPointerWithLock()
        {
            int lockStartTime = Environment.TickCount;

            // Prevent rwlock writer starvation.
            //
            // If there's another process waiting for write acquire, it could
            // have closed the memory mapped file in order to replace it with a
            // new one. So, the returned pointer may not be valid. By retaking
            // the read lock, we guarantee it is still valid.
            mLock.Acquire();

            // If opening fails, the mapping is closed and the lock released before the exception
            // is rethrown, so the caller must not call ReleaseReadPointerWithLock.
            try
            {
                OpenMemoryMappedFileForRead();

                LogSlowPerfIfNeeded(
                    "acquiring for read",
                    mFilePath,
                    Environment.TickCount - lockStartTime);
            }
            catch
            {
                CloseMemoryMappedFileAndReleaseLock();
                throw;
            }

            return mPtr;
        }

        /// <summary>
        /// Closes the mapping, then releases the lock, even when closing throws.
        /// </summary>
        internal void ReleaseReadPointerWithLock()
        {
            CloseMemoryMappedFileAndReleaseLock();
        }

        /// <summary>
        /// Opens the file with FileShare.None, so any other open of this path fails while the
        /// writer lives. It takes no lock itself.
        /// </summary>
        internal PlasticBinaryWriter GetPlasticBinaryWriterForEdit()
        {
            FileStream stream = new FileStream(mFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

            try
            {
                PlasticBinaryWriter binaryWriter = new PlasticBinaryWriter(stream);
                mLog.DebugFormat("File '{0}' opened for edit", mFilePath);
                return binaryWriter;
            }
            catch
            {
                stream.Close();
                throw;
            }
        }

        /// <summary>
        /// Closes the writer without updating the length header or any timestamp.
        /// </summary>
        internal void ClosePlasticBinaryWriterForEdit(PlasticBinaryWriter writer)
        {
            writer.CloseFile();

            mLog.DebugFormat("File '{0}' closed after edit", mFilePath);
        }

        /// <summary>
        /// On success the lock stays held until ReleaseBinaryWriterWithLock. On failure it is
        /// released here before the exception is rethrown.
        /// </summary>
        internal PlasticBinaryWriter AcquireBinaryWriterForEditWithLock()
        {
            int lockStartTime = Environment.TickCount;

            mLock.Acquire();

            try
            {
                PlasticBinaryWriter writer = GetPlasticBinaryWriterForEdit();

                LogSlowPerfIfNeeded(
                    "acquiring for edit",
                    mFilePath,
                    Environment.TickCount - lockStartTime);

                return writer;
            }
            catch
            {
                mLock.Release();
                throw;
            }
        }

        /// <summary>
        /// Unlike the append release, this does not rewrite the length header.
        /// </summary>
        internal void ReleaseBinaryWriterWithLock(PlasticBinaryWriter writer)
        {
            try
            {
                writer.CloseFile();

                // Records the edition time for other instances; null in single-instance mode.
                if (mLastEditionTimestamp != null)
                    mLastEditionTimestamp.Write(DateTime.UtcNow);
            }
            finally
            {
                mLock.Release();
            }
        }

        /// <summary>
        /// Grows the physical file when needed and positions the writer at the current used length.
        /// For example, a used length of 1000 with sizeToWrite 500 needs 1500 bytes; if the file is
        /// 1024 bytes, it is extended to the size GetSize returns for (1500, 1024).
        /// </summary>
        internal PlasticBinaryWriter AcquireBinaryWriterForAppendWithLock(long sizeToWrite)
        {
            int lockStartTime = Environment.TickCount;

            mLock.Acquire();

            try
            {
                FileStream stream = new FileStream(
                    mFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    // The used length comes from the header at offset 2, not from the physical
                    // file size, which can be larger.
                    long currentLength = ReadLength(stream);
                    long fileLength = currentLength + sizeToWrite;
                    long currentFileSize = MemoryMappedStorageFile.GetFileSize(mFilePath);

                    // The file is only extended, never shrunk, and only when the new data would
                    // pass its current physical size.
                    if (fileLength > currentFileSize)
                    {
                        fileLength = MemoryMappedStorageFile.GetSize(
                            fileLength, currentFileSize);

                        stream.SetLength(fileLength);
                    }

                    PlasticBinaryWriter binaryWriter = new PlasticBinaryWriter(stream);
                    // Writing starts right after the used length, so existing entries are never
                    // overwritten.
                    binaryWriter.Seek(currentLength, SeekOrigin.Begin);

                    mLog.DebugFormat("File '{0}' opened for appending. Length: {1} bytes",
                        mFilePath, currentLength);

                    LogSlowPerfIfNeeded(
                        "acquiring for edit",
                        mFilePath,
                        Environment.TickCount - lockStartTime);

                    return binaryWriter;
                }
                catch
                {
                    stream.Close();
                    throw;
                }
            }
            catch
            {
                mLock.Release();
                throw;
            }
        }

        /// <summary>
        /// Records the writer's final position as the new used length in the header, closes the
        /// file, updates the last-write timestamp in multi-instance mode and always releases the
        /// lock.
        /// </summary>
        internal void ReleaseBinaryWriterForAppendWithLock(PlasticBinaryWriter writer)
        {
            try
            {
                long position;

                try
                {
                    writer.Flush();

                    // Read after Flush, so the position counts every appended byte.
                    position = writer.Position;

                    // Offset 2 is the same header slot that ReadLength reads.
                    writer.Seek(2, SeekOrigin.Begin);

                    writer.WriteInt64(position);
                }
                finally
                {
                    writer.CloseFile();
                }

                // Written only to mLastWriteTimestamp. The edit path writes mLastEditionTimestamp
                // instead.
                DateTime lastEditionDate = DateTime.UtcNow;

                if (mLastWriteTimestamp != null)
                    mLastWriteTimestamp.Write(lastEditionDate);

                mLog.DebugFormat(
                    "Release append for '{0}'. Length {1} bytes.",
                    mFilePath,
                    position);
            }
            finally
            {
                mLock.Release();
            }
        }

        /// <summary>
        /// Swaps newContentPath in as the file and remaps it read-only. It does not take the lock,
        /// and it skips the integrity and version checks done by OpenMemoryMappedFileForRead.
        /// </summary>
        internal byte* ReplaceFileForRead(string newContentPath)
        {
            try
            {
                CloseMemoryMappedFile();

                // A leftover backup from an earlier replace is deleted first, so the move below
                // does not fail because the target exists.
                string backupFile = mFilePath + ".backup";

                if (File.Exists(backupFile))
                    File.Delete(backupFile);

                File.Move(mFilePath, backupFile);

                // If this move throws, the previous content remains at the backup path and the
                // mapping stays closed.
                File.Move(newContentPath, mFilePath);

                File.Delete(backupFile);

                mLog.DebugFormat("File '{0}' replaced.", mFilePath);

                mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                    mFilePath,
                    0,
                    FileMode.Open,
                    MemoryMappedFileAccess.Read);

                mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(
                    mMemoryMappedFile,
                    MemoryMappedFileAccess.Read);

                mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

                // On failure the catch below closes any partial mapping, leaves mPtr null and
                // rethrows.
                return mPtr;
            }
            catch
            {
                CloseMemoryMappedFile();
                throw;
            }
        }

        private void CloseMemoryMappedFileAndReleaseLock()
        {
            try
            {
                CloseMemoryMappedFile();
            }
            finally
            {
                mLock.Release();
            }
        }

        /// <summary>
        /// Reads the Int64 used length stored at byte offset 2. The reader is closed with true,
        /// which is passed to PlasticBinaryReader.Close.
        /// </summary>
        private long ReadLength(FileStream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                stream.Seek(2, SeekOrigin.Begin);

                long headerLength = reader.ReadInt64();
                return headerLength;

            }
            finally
            {
                reader.Close(true);
            }
        }

        /// <summary>
        /// time is a difference of Environment.TickCount values in milliseconds. For example, 99
        /// logs nothing and 100 logs a warning.
        /// </summary>
        private void LogSlowPerfIfNeeded(
            string operation,
            string filePath,
            int time)
        {
            const int theAcceptableTimeInMs = 100;

            if (time < theAcceptableTimeInMs)
                return;

            mLog.WarnFormat("Too slow {0} - file '{1}': {2} ms.",
                operation, filePath, time);
        }

        private readonly ILock mLock;
        /// <summary>
        /// Volatile so every thread reads the latest pointer, including the null set by
        /// CloseMemoryMappedFile.
        /// </summary>
        private volatile byte* mPtr;
        private MemoryMappedViewAccessor mViewAccessor;
        private MemoryMappedFile mMemoryMappedFile;
        private readonly string mFilePath;
        private readonly short mFsVersion;
        /// <summary>
        /// Both are null in single-instance mode. OpenMemoryMappedFileForRead uses that null as the
        /// multi-instance flag it passes to the version check.
        /// </summary>
        private readonly FileTimestamp mLastEditionTimestamp;
        private readonly FileTimestamp mLastWriteTimestamp;
        private readonly ValidateMemoryMappedFileIntegrity mIntegrity;

        private static readonly ILog mLog =
            LogManager.GetLogger("datalayerfs");
    }
}
