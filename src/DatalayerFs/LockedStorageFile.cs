/*
 * Keeps a versioned binary file whose header holds a format version and, at LENGTH_OFFSET, the
 * committed content length. It hands out readers and writers under a lock that stays held until
 * the matching release, commit or rollback call closes the stream and exits that lock. Most
 * acquire methods open the file, upgrade it through UpgradeFile when its stored version calls for
 * it, validate the version and check the stored length against the size on disk. Appends write in
 * place and commit by storing the new length in the header. Resets and editions build a whole
 * replacement file with the .tmp suffix and move it over the original on commit. In multi-instance
 * mode a file mutex is taken inside the in-process lock, reads become exclusive, and a timestamp
 * file records commits and upgrades.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.CM.Server;
using Codice.CM.Common;
using Codice.Utils;
using System.Security.Cryptography;

using DatalayerFs.Upgrades;
using Codice.Utils;
using static DatalayerFs.Upgrades.UpgradeFile;

namespace DatalayerFs
{
    public class LockedStorageFile
    {
        /// <summary>
        /// Handle returned by AcquireInfoForEdition: Reader reads the original file, Writer fills
        /// the replacement .tmp file, and Length is the original's committed length. Passing it to
        /// CommitEdition or RollbackEdition is what ends the write lock.
        /// </summary>
        public class EditionInfo
        {
            public long Length;
            public PlasticBinaryReader Reader;
            public PlasticBinaryWriter Writer;
        }

        /// <summary>
        /// Appended to the storage path to name the replacement file built by resets and editions;
        /// their commits move it over the original.
        /// </summary>
        public const string EDIT_TMP_FILE_PATH_SUFIX = ".tmp";
        /// <summary>
        /// Data starts here, after the version and the eight-byte length field. A new file stores
        /// this value as its length, so a stored length of 10 means no data yet.
        /// </summary>
        public const long DATA_OFFSET = 10;

        public string FilePath { get { return mFilePath; } }

        /// <summary>
        /// Single-process variant: passes a null upgrade list and no lock or timestamp file, so
        /// neither the file mutex nor last-write tracking is used.
        /// </summary>
        public static LockedStorageFile Build(string path, short fsVersion, IActiveAlertTopic metadataAlertTopic)
        {
            return BuildUpgradingVersion(path, fsVersion, null, metadataAlertTopic);
        }

        public static LockedStorageFile BuildUpgradingVersion(
            string path, short fsVersion, IList<IUpgradeVersion> upgrades,
            IActiveAlertTopic metadataAlertTopic)
        {
            return new LockedStorageFile(
                path, fsVersion, upgrades, null, null, metadataAlertTopic);
        }

        /// <summary>
        /// A non-empty lockFile turns on multi-instance mode. lastWriteFile names the file that
        /// receives the UTC time of each commit and upgrade.
        /// </summary>
        public static LockedStorageFile BuildForMultiInstance(
            string path,
            short fsVersion,
            string lastWriteFile,
            string lockFile,
            IActiveAlertTopic metadataAlertTopic)
        {
            return BuildForMultiInstanceUpgradingVersion(
                path, fsVersion, lastWriteFile, lockFile, null, metadataAlertTopic);
        }

        public static LockedStorageFile BuildForMultiInstanceUpgradingVersion(
            string path,
            short fsVersion,
            string lastWriteFile,
            string lockFile,
            IList<IUpgradeVersion> upgrades,
            IActiveAlertTopic metadataAlertTopic)
        {
            return new LockedStorageFile(
                path, fsVersion, upgrades, lastWriteFile, lockFile, metadataAlertTopic);
        }

        /// <summary>
        /// Returns true only when this call created the file. It returns false when the file
        /// already exists, when the database folder check fails, or when creation threw but the
        /// file exists afterwards; any other failure is rethrown.
        /// </summary>
        internal static bool TryCreateFileIfDoesNotExist(
            string path, short fsVersion, string jetBasePath)
        {
            if (File.Exists(path) || !DatabaseFolderExists.ForPath(path, jetBasePath))
                return false;

            try
            {
                Create(path, fsVersion);
                return true;
            }
            catch
            {
                if (File.Exists(path))
                    return false;

                throw;
            }
        }

        /// <summary>
        /// Writes only the header, whose length field already holds DATA_OFFSET, so the result is a
        /// valid empty file without a commit step. FileMode.Create truncates any file already at
        /// path.
        /// </summary>
        public static void Create(string path, short fsVersion)
        {
            string dirPath = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            PlasticBinaryWriter w = new PlasticBinaryWriter(
                BuildFileStream(path, FileMode.Create, FileAccess.Write, FileShare.None));
            try
            {
                InitializeContent(w, fsVersion);
            }
            finally
            {
                w.CloseFile();
            }
        }

        /// <summary>
        /// Writes the header and then the caller's content. CommitNewData then overwrites the
        /// header length with the final position and closes the writer. The null timestamp means no
        /// last-write time is recorded here.
        /// </summary>
        public static void CreateWithContent(
            string path, short fsVersion, Action<PlasticBinaryWriter> writeContent)
        {
            string dirPath = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            PlasticBinaryWriter w = new PlasticBinaryWriter(
                BuildFileStream(path, FileMode.Create, FileAccess.Write, FileShare.None));
            try
            {
                InitializeContent(w, fsVersion);

                writeContent.Invoke(w);

                CommitNewData(w, null, false);
            }
            catch
            {
                w.CloseFile();
                throw;
            }
        }

        /// <summary>
        /// Returns an open reader with the read lock still held, and the caller must pass it to
        /// ReleaseReader. For an upgrade the read lock is dropped before the write lock is taken,
        /// because entering the write lock while still holding the read lock would throw.
        /// </summary>
        public PlasticBinaryReader AcquireBinaryReader(
            out long length)
        {
            // Tells the outer catch whether a read lock is still held, since the upgrade path
            // briefly holds none, or the write lock instead.
            bool bIsInsideReadLock = true;

            EnterReadLock();
            try
            {
                FileStream fileStream = BuildFileStreamToRead(
                                            mFilePath);

                PlasticBinaryReader result = new PlasticBinaryReader(fileStream);
                try
                {
                    short versionToCheck =
                        GetVersionToCheckFromReader(result, mFsVersion);

                    if (UpgradeFile.IsNeeded(versionToCheck, mFsVersion, mUpgrades))
                    {
                        result.Close();
                        result = null;

                        ExitReadLock();
                        bIsInsideReadLock = false;

                        EnterWriteLock();
                        try
                        {
                            using (fileStream = BuildFileStreamToRead(
                                       mFilePath))
                            {
                                // Read again under the write lock because another thread may have
                                // finished the upgrade in the gap after the read lock was dropped;
                                // in that case the upgrade is skipped.
                                versionToCheck =
                                    GetVersionToCheckFromStream(fileStream, mFsVersion);
                            }

                            if (UpgradeFile.IsNeeded(versionToCheck, mFsVersion, mUpgrades))
                            {
                                Upgrade(mFilePath, versionToCheck, mFsVersion, mUpgrades,
                                    mMetadataAlertTopic, mLastWriteTimestamp);
                            }
                        }
                        finally
                        {
                            ExitWriteLock();
                        }

                        // The stream and reader are rebuilt after the read lock is retaken, so the
                        // returned reader sees the upgraded file.
                        EnterReadLock();
                        bIsInsideReadLock = true;

                        fileStream = BuildFileStreamToRead(
                                         mFilePath);

                        result = new PlasticBinaryReader(fileStream);

                        versionToCheck =
                            GetVersionToCheckFromReader(result, mFsVersion);
                    }

                    // Validates the final version whether or not an upgrade ran.
                    CheckFileVersion.Check(mFilePath, versionToCheck, mFsVersion,
                        mbUseMultiInstanceLock, mMetadataAlertTopic);

                    // The length comes from the header, not from the disk. A disk size larger than
                    // the length is accepted, and readers do not trim the file.
                    length = GetLength(result);
                    CheckIsValidFileSize(
                        mFilePath, fileStream.Length, length, mMetadataAlertTopic);

                    mLog.DebugFormat(
                        "File '{0}' opened for reading. Length: {1} bytes. Size: {2} bytes.",
                        mFilePath, length, fileStream.Length);

                    return result;
                }
                catch
                {
                    // result is null only in the upgrade path, between closing the first reader
                    // and building the second one.
                    if (result != null)
                        result.Close();
                    throw;
                }
            }
            catch
            {
                if (bIsInsideReadLock)
                    ExitReadLock();
                throw;
            }
        }

        /// <summary>
        /// Ends a successful AcquireBinaryReader or AcquireBinaryReaderForUpgrade. The lock is
        /// exited even if closing the reader throws.
        /// </summary>
        public void ReleaseReader(PlasticBinaryReader reader)
        {
            try
            {
                reader.Close();
            }
            finally
            {
                ExitReadLock();
            }
        }

        /// <summary>
        /// Returns a writer positioned at the committed end of the file with the write lock held.
        /// The caller ends it with CommitForAppend or RollbackForAppend.
        /// </summary>
        public PlasticBinaryWriter AcquireBinaryWriterForAppend()
        {
            EnterWriteLock();
            try
            {
                FileStream fileStream = BuildFileStream(
                    mFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    PlasticBinaryWriter result = new PlasticBinaryWriter(fileStream);

                    // A zero-length file, including one just created by OpenOrCreate, has no
                    // header to check. It gets a fresh header, and the writer is left right after
                    // it, so appended data starts at DATA_OFFSET.
                    if (fileStream.Length == 0)
                    {
                        InitializeContent(result, mFsVersion);
                        return result;
                    }

                    short versionToCheck =
                        GetVersionToCheckFromStream(fileStream, mFsVersion);

                    if (UpgradeFile.IsNeeded(versionToCheck, mFsVersion, mUpgrades))
                    {
                        result.CloseFile();
                        // Nulled so that, if Upgrade throws, the catch below does not close a
                        // stream that was already closed.
                        fileStream = null;

                        Upgrade(mFilePath, versionToCheck, mFsVersion, mUpgrades,
                            mMetadataAlertTopic, mLastWriteTimestamp);

                        fileStream = BuildFileStream(
                                         mFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                        result = new PlasticBinaryWriter(fileStream);

                        versionToCheck =
                            GetVersionToCheckFromStream(fileStream, mFsVersion);
                    }

                    CheckFileVersion.Check(mFilePath, versionToCheck, mFsVersion,
                        mbUseMultiInstanceLock, mMetadataAlertTopic);

                    long length = GetLengthOnWriter(
                                      fileStream);

                    CheckIsValidFileSize(
                        mFilePath, fileStream.Length, length, mMetadataAlertTopic);

                    // Trims bytes past the committed length, e.g. 150 bytes on disk with a stored
                    // length of 120 becomes 120 bytes. A failed trim is only logged.
                    if (length != fileStream.Length)
                        TryFixFileLength(fileStream, length);

                    // New data overwrites from the committed end onward.
                    result.Seek(length, SeekOrigin.Begin);

                    mLog.DebugFormat(
                        "File '{0}' opened for appending. Length: {1} bytes",
                        mFilePath, length);

                    return result;
                }
                catch
                {
                    if (fileStream != null)
                        fileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        /// <summary>
        /// Stores the writer's current position as the new length, closes the writer, writes the
        /// timestamp in multi-instance mode, and then exits the write lock. The data is flushed to
        /// the stream but not forced to disk.
        /// </summary>
        public void CommitForAppend(PlasticBinaryWriter writer)
        {
            try
            {
                long length = CommitNewData(writer, mLastWriteTimestamp, bFlushOnDisk:false);

                mLog.DebugFormat(
                    "Commit append for '{0}'. Length {1} bytes.",
                        mFilePath, length);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// The header length was never updated, so reopening and cutting the file back to it drops
        /// every byte written since AcquireBinaryWriterForAppend.
        /// </summary>
        public void RollbackForAppend(PlasticBinaryWriter writer)
        {
            try
            {
                writer.CloseFile();
                TryFixFileLength(mFilePath);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Starts a full rewrite by creating or truncating the .tmp file with a fresh header. The
        /// original is neither read nor touched until CommitForReset, so no version check or
        /// upgrade happens here.
        /// </summary>
        public PlasticBinaryWriter AcquireBinaryWriterForReset()
        {
            EnterWriteLock();
            try
            {
                FileStream fileStream = BuildFileStream(mFilePath + EDIT_TMP_FILE_PATH_SUFIX,
                    FileMode.Create, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    PlasticBinaryWriter result = new PlasticBinaryWriter(fileStream);

                    InitializeContent(result, mFsVersion);

                    return result;
                }
                catch
                {
                    fileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        /// <summary>
        /// bFlushOnDisk forces the .tmp data to disk before the original is replaced. The original
        /// is deleted first because File.Move throws when the target already exists.
        /// </summary>
        public void CommitForReset(PlasticBinaryWriter writer, bool bFlushOnDisk)
        {
            try
            {
                long length = CommitNewData(writer, mLastWriteTimestamp, bFlushOnDisk);

                if (File.Exists(mFilePath))
                    File.Delete(mFilePath);

                File.Move(mFilePath + EDIT_TMP_FILE_PATH_SUFIX, mFilePath);

                mLog.DebugFormat(
                    "Commit reset for '{0}'. Length {1} bytes.",
                        mFilePath, length);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Only the .tmp file is closed and deleted; the original was never opened, so it stays
        /// unchanged.
        /// </summary>
        public void RollbackForReset(PlasticBinaryWriter writer)
        {
            try
            {
                writer.CloseFile();
                File.Delete(mFilePath + EDIT_TMP_FILE_PATH_SUFIX);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Holds the write lock over two files: the original, opened read-write and exclusive so
        /// its old content can be read, and a new .tmp file with a fresh header for the
        /// replacement.
        /// </summary>
        public EditionInfo AcquireInfoForEdition()
        {
            EnterWriteLock();
            try
            {
                FileStream fileStream = BuildFileStream(mFilePath,
                    FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    EditionInfo result = new EditionInfo();

                    result.Reader = new PlasticBinaryReader(fileStream);

                    short versionToCheck =
                        GetVersionToCheckFromReader(result.Reader, mFsVersion);

                    if (UpgradeFile.IsNeeded(versionToCheck, mFsVersion, mUpgrades))
                    {
                        result.Reader.Close();
                        fileStream = null;

                        Upgrade(mFilePath, versionToCheck, mFsVersion, mUpgrades,
                            mMetadataAlertTopic, mLastWriteTimestamp);

                        fileStream = BuildFileStream(mFilePath,
                                         FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                        result.Reader = new PlasticBinaryReader(fileStream);

                        versionToCheck =
                            GetVersionToCheckFromReader(result.Reader, mFsVersion);
                    }

                    CheckFileVersion.Check(mFilePath, versionToCheck, mFsVersion,
                        mbUseMultiInstanceLock, mMetadataAlertTopic);

                    result.Length = GetLength(result.Reader);
                    CheckIsValidFileSize(
                        mFilePath, fileStream.Length, result.Length, mMetadataAlertTopic);

                    // The original is trimmed to its committed length here, and the trim stays
                    // even if the edition is later rolled back.
                    if (fileStream.Length != result.Length)
                        TryFixFileLength(fileStream, result.Length);

                    FileStream fileStreamTmp = BuildFileStream(mFilePath + EDIT_TMP_FILE_PATH_SUFIX,
                                                   FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    try
                    {
                        result.Writer = new PlasticBinaryWriter(fileStreamTmp);
                        InitializeContent(result.Writer, mFsVersion);

                        mLog.DebugFormat(
                            "File '{0}' opened for edition. Length: {1} bytes",
                            mFilePath, fileStream.Length);

                        return result;
                    }
                    catch
                    {
                        fileStreamTmp.Close();
                        throw;
                    }
                }
                catch
                {
                    if (fileStream != null)
                        fileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        /// <summary>
        /// The reader is closed first because it still holds the original open, which would block
        /// the delete. The .tmp file then gets its length written and is moved into place.
        /// </summary>
        public void CommitEdition(EditionInfo info)
        {
            try
            {
                info.Reader.Close();

                long length = CommitNewData(info.Writer, mLastWriteTimestamp, bFlushOnDisk:false);

                File.Delete(mFilePath);
                File.Move(mFilePath + EDIT_TMP_FILE_PATH_SUFIX, mFilePath);

                mLog.DebugFormat(
                    "Commit edition for '{0}'. Length {1} bytes.",
                        mFilePath, length);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public void RollbackEdition(EditionInfo info)
        {
            try
            {
                info.Reader.Close();
                info.Writer.CloseFile();

                File.Delete(mFilePath + EDIT_TMP_FILE_PATH_SUFIX);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the committed length from the header under the read lock, with no version or size
        /// checks.
        /// </summary>
        public long GetLengthForTesting()
        {
            EnterReadLock();
            try
            {
                FileStream fileStream = BuildFileStreamToRead(
                    mFilePath);

                PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);
                try
                {
                    return GetLength(reader);
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                ExitReadLock();
            }
        }

        /// <summary>
        /// Like AcquireBinaryReader but with no version check or upgrade, so a file at an older
        /// version can still be read. The size check still runs, and the reader must go to
        /// ReleaseReader.
        /// </summary>
        internal PlasticBinaryReader AcquireBinaryReaderForUpgrade(
            out long length)
        {
            EnterReadLock();
            try
            {
                FileStream fileStream = BuildFileStreamToRead(
                    mFilePath);

                PlasticBinaryReader result = new PlasticBinaryReader(fileStream);

                try
                {
                    length = GetLength(result);
                    CheckIsValidFileSize(
                        mFilePath, fileStream.Length, length, mMetadataAlertTopic);

                    return result;
                }
                catch
                {
                    result.Close();
                    throw;
                }
            }
            catch
            {
                ExitReadLock();
                throw;
            }
        }

        /// <summary>
        /// Without a timestamp file, as in single-instance mode, the current time is returned
        /// instead of a stored one.
        /// </summary>
        internal DateTime GetLastWriteUtcTime()
        {
            if (mLastWriteTimestamp == null)
                return DateTime.UtcNow;

            return mLastWriteTimestamp.Read();
        }

        /// <summary>
        /// Opens the file in place, with no .tmp copy, for overwriting fields of fixed size. The
        /// header length is never updated and the release only closes the writer, so bytes written
        /// past the committed length are not counted. No timestamp is written either.
        /// </summary>
        internal PlasticBinaryWriter AcquireBinaryWriterForEditFixedLengthFields()
        {
            EnterWriteLock();
            try
            {
                FileStream fileStream = BuildFileStream(
                    mFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                try
                {
                    short versionToCheck =
                        GetVersionToCheckFromStream(fileStream, mFsVersion);

                    if (UpgradeFile.IsNeeded(versionToCheck, mFsVersion, mUpgrades))
                    {
                        fileStream.Close();
                        fileStream = null;

                        Upgrade(mFilePath, versionToCheck, mFsVersion, mUpgrades,
                            mMetadataAlertTopic, mLastWriteTimestamp);

                        fileStream = BuildFileStream(
                                         mFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                        versionToCheck =
                            GetVersionToCheckFromStream(fileStream, mFsVersion);
                    }

                    CheckFileVersion.Check(mFilePath, versionToCheck, mFsVersion,
                        mbUseMultiInstanceLock, mMetadataAlertTopic);

                    BinaryWriter binaryWriter = new BinaryWriter(fileStream);

                    long length = GetLengthOnWriter(
                                      fileStream);

                    if (length != fileStream.Length)
                        TryFixFileLength(fileStream, length);

                    PlasticBinaryWriter result = new PlasticBinaryWriter(fileStream);

                    return result;
                }
                catch
                {
                    if (fileStream != null)
                        fileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        internal void ReleaseBinaryWriterForEditFixedLengthFields(PlasticBinaryWriter writer)
        {
            try
            {
                writer.CloseFile();
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns the raw stored version, without the -1 mapping that GetVersionToCheckFromReader
        /// applies.
        /// </summary>
        internal short GetFsVersion()
        {
            EnterReadLock();
            try
            {
                FileStream fileStream = BuildFileStreamToRead(
                    mFilePath);

                PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);
                try
                {
                    return Serializers.FsVersion.Read(reader);
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                ExitReadLock();
            }
        }

        /// <summary>
        /// Single-instance mode leaves mFileLock and mLastWriteTimestamp null. Every use of them is
        /// guarded by mbUseMultiInstanceLock or by a null check.
        /// </summary>
        LockedStorageFile(
            string path, short fsVersion, IList<IUpgradeVersion> upgrades,
            string lastWriteFile, string lockFile, IActiveAlertTopic metadataAlertTopic)
        {
            mFilePath = path;
            mFsVersion = fsVersion;
            mUpgrades = upgrades;

            mbUseMultiInstanceLock = !string.IsNullOrEmpty(lockFile);

            mMetadataAlertTopic = metadataAlertTopic;

            if (!mbUseMultiInstanceLock)
                return;

            mFileLock = new FileMutex(lockFile);
            mLastWriteTimestamp = new FileTimestamp(lastWriteFile);
        }

        /// <summary>
        /// The timestamp is written in finally, so a new last-write time is recorded even when the
        /// upgrade throws part way through.
        /// </summary>
        static void Upgrade(
            string filePath,
            short versionToCheck,
            short targetVersion,
            IList<IUpgradeVersion> upgrades,
            IActiveAlertTopic metadataAlertTopic,
            FileTimestamp lastWriteTimestamp)
        {
            try
            {
                UpgradeFile.Upgrade(
                    filePath, versionToCheck, targetVersion, upgrades, metadataAlertTopic);
            }
            finally
            {
                if (lastWriteTimestamp != null)
                    lastWriteTimestamp.Write(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Takes the in-process write lock first and the file mutex second, and ExitWriteLock
        /// releases them in reverse. The warning measures both waits together: 60 ms on mLock plus
        /// 50 ms on the mutex logs 110 ms, since 110 is not below 100.
        /// </summary>
        void EnterWriteLock()
        {
            int tick = Environment.TickCount;

            mLock.EnterWriteLock();

            if (!mbUseMultiInstanceLock)
                return;

            try
            {
                mFileLock.WaitOne();

                int elapsedMs = Environment.TickCount - tick;

                if (elapsedMs < SLOW_LOCK_MS_LIMIT)
                    return;

                mLog.WarnFormat("Too slow acquiring the multi-instance locked storage file write lock '{0}': {1} ms.",
                    mFilePath, elapsedMs);
            }
            catch
            {
                // If the mutex wait throws, the in-process lock is released, so a failed enter
                // leaves no lock held.
                mLock.ExitWriteLock();
                throw;
            }
        }

        void ExitWriteLock()
        {
            try
            {
                if (mbUseMultiInstanceLock)
                    mFileLock.Release();
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// In multi-instance mode reads take the exclusive write lock of mLock, not a shared read
        /// lock, so reads in this process are serialized as well as guarded by the file mutex.
        /// </summary>
        void EnterReadLock()
        {
            if (!mbUseMultiInstanceLock)
            {
                mLock.EnterReadLock();
                return;
            }

            int tick = Environment.TickCount;

            mLock.EnterWriteLock();

            try
            {
                mFileLock.WaitOne();

                int elapsedMs = Environment.TickCount - tick;

                if (elapsedMs < SLOW_LOCK_MS_LIMIT)
                    return;

                mLog.WarnFormat("Too slow acquiring the multi-instance locked storage file read lock '{0}': {1} ms.",
                    mFilePath, elapsedMs);
            }
            catch
            {
                mLock.ExitWriteLock();
                throw;
            }
        }

        /// <summary>
        /// Must mirror EnterReadLock: in multi-instance mode it exits the write lock of mLock,
        /// because that is what EnterReadLock took.
        /// </summary>
        void ExitReadLock()
        {
            if (!mbUseMultiInstanceLock)
            {
                mLock.ExitReadLock();
                return;
            }

            try
            {
                mFileLock.Release();
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The writer's position after the last data becomes the stored length; e.g. 10 header
        /// bytes plus 40 data bytes stores 50 at offset 2. The writer is closed before the
        /// timestamp is written.
        /// </summary>
        static long CommitNewData(
            PlasticBinaryWriter writer, FileTimestamp lastWrite, bool bFlushOnDisk)
        {
            writer.Flush();
            long length = writer.Position;

            //store the real length on LENGTH_OFFSET
            writer.Seek(LENGTH_OFFSET, SeekOrigin.Begin);
            writer.WriteInt64(length);

            Flush(writer, bFlushOnDisk);

            writer.CloseFile();

            if (lastWrite != null)
                lastWrite.Write(DateTime.UtcNow);

            return length;
        }

        /// <summary>
        /// With bFlushOnDisk, FileStream.Flush(true) pushes data through the OS cache to disk. If
        /// the inner stream is not a FileStream, or that flush throws, a normal flush is done
        /// instead and the error is only logged.
        /// </summary>
        static void Flush(PlasticBinaryWriter writer, bool bFlushOnDisk)
        {
            if (!bFlushOnDisk)
            {
                writer.Flush();
                return;
            }

            FileStream fs = writer.GetInnerStream() as FileStream;
            if (fs == null)
            {
                writer.Flush();
                return;
            }

            try
            {
                fs.Flush(bFlushOnDisk);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Flush on disk {0} failed. Error: {1}",
                    fs.Name, ex.Message);
                writer.Flush();
            }
        }

        /// <summary>
        /// It may be that the content of a file changes but its real length does not. This behavior
        /// was noticed on Linux when a file is created as directory and, then, it is converted into
        /// a file.
        /// </summary>
        static void TryFixFileLength(string filePath)
        {
            FileStream fileStream = BuildFileStream(filePath,
                                        FileMode.Open, FileAccess.ReadWrite, FileShare.None);

            PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);

            try
            {
                TryFixFileLength(fileStream, GetLength(reader));
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// SetLength errors are logged at debug level and swallowed, so callers carry on with a
        /// file longer than its committed length.
        /// </summary>
        static void TryFixFileLength(FileStream stream, long length)
        {
            try
            {
                stream.SetLength(length);

                mLog.DebugFormat(
                    "The size of the file '{0}' is reduced to {1} bytes.",
                        stream.Name, length);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "The length cannot be fixed for {0}. Error:{1}",
                        stream.Name, ex.Message);
            }
        }

        /// <summary>
        /// Header layout: the version, then the Int64 length at LENGTH_OFFSET holding DATA_OFFSET.
        /// </summary>
        static void InitializeContent(PlasticBinaryWriter writer, short fsVersion)
        {
            Serializers.FsVersion.Write(writer, fsVersion);

            writer.WriteInt64(DATA_OFFSET);
        }

        /// <summary>
        /// Callers keep using the stream after this call, so the reader is closed with Close(true)
        /// rather than Close().
        /// </summary>
        static long GetLengthOnWriter(FileStream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            try
            {
                return GetLength(reader);
            }
            finally
            {
                reader.Close(true);
            }
        }

        /// <summary>
        /// Seeks to an absolute offset, so the reader's current position does not matter, and
        /// leaves the reader just past the length field.
        /// </summary>
        static long GetLength(PlasticBinaryReader reader)
        {
            reader.Seek(LENGTH_OFFSET, SeekOrigin.Begin);
            return reader.ReadInt64();
        }

        static FileStream BuildFileStreamToRead(string path)
        {
            FileStream fileStream = BuildFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            return fileStream;
        }

        /// <summary>
        /// When TryHandleRepositoryNotExistError recognises the error for this path, the
        /// CmException it builds is thrown instead; any other error is rethrown unchanged.
        /// </summary>
        static FileStream BuildFileStream(
            string path, FileMode mode, FileAccess access, FileShare share)
        {
            try
            {
                FileStream result = new FileStream(path, mode, access, share);

                return result;
            }
            catch (Exception ex)
            {
                CmException handledException;
                if (TryHandleRepositoryNotExistError.TryHandle(path, ex, out handledException))
                    throw handledException;

                throw;
            }
        }

        /// <summary>
        /// Worked cases: length 100 on a 100-byte file passes. Length 100 on 120 bytes raises an
        /// info alert and returns, leaving any trim to the caller. Length 130 on 120 bytes raises a
        /// critical alert and throws.
        /// </summary>
        static void CheckIsValidFileSize(
            string filePath, long diskSize, long contentLength, IActiveAlertTopic metadataAlertTopic)
        {
            if (contentLength == diskSize)
                return;

            if (contentLength < diskSize)
            {
                mLog.DebugFormat("The file '{0}' contains unused content. Its size {1} bytes is bigger that its content length {2} bytes.", filePath, diskSize, contentLength);
                metadataAlertTopic.Info("The content of the Jet file '{0}' contains unused content.", filePath);
                return;
            }

            /*
             * If the size on disk is lower than the content length, it is not possible to reparse the
             * Jet file, because the content stored in disk is not valid, it does not have all the
             * content that it should have.
             */
            mLog.ErrorFormat(
                "The length of the file '{0}' is not valid. The length {1} bytes is bigger than its size " +
                "{2} bytes. The file cannot be opened.", filePath, contentLength, diskSize);
            metadataAlertTopic.Critical("The content of the Jet file '{0}' is not valid and cannot be opened.", filePath);
            throw new Exception(
                string.Format("The content of '{0}' is not valid. " +
                "Please contact support@storage-vendor.example for assistance.", filePath));
        }

        static short GetVersionToCheckFromStream(FileStream stream, short fsVersion)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            try
            {
                return GetVersionToCheckFromReader(reader, fsVersion);
            }
            finally
            {
                reader.Close(true);
            }
        }

        /// <summary>
        /// A stored -1 is read as version 1 only when the expected version is also 1. With any
        /// other expected version, -1 is passed on unchanged to the upgrade and version checks.
        /// </summary>
        static short GetVersionToCheckFromReader(PlasticBinaryReader reader, short fsVersion)
        {
            short result = Serializers.FsVersion.Read(reader);

            if (result == -1 && fsVersion == 1)
                result = fsVersion;

            return result;
        }

        /// <summary>
        /// The Int64 length field starts right after the version; DATA_OFFSET equals this plus
        /// eight.
        /// </summary>
        const long LENGTH_OFFSET = 2;
        const long LENGTH_FIELD_SIZE = sizeof(long);
        /// <summary>
        /// Lock waits of this many milliseconds or more are logged as warnings.
        /// </summary>
        const int SLOW_LOCK_MS_LIMIT = 100;

        /// <summary>
        /// Guards this instance only. Other instances and other processes are excluded only through
        /// mFileLock in multi-instance mode.
        /// </summary>
        readonly ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();

        readonly string mFilePath;
        readonly bool mbUseMultiInstanceLock;
        readonly IActiveAlertTopic mMetadataAlertTopic;

        readonly FileMutex mFileLock;
        readonly FileTimestamp mLastWriteTimestamp;

        readonly short mFsVersion;
        readonly IList<IUpgradeVersion> mUpgrades;

        static ILog mLog = Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
