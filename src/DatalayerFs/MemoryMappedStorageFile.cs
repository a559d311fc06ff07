/*
 * Defines the on-disk layout shared by the storage-file implementations: a 2-byte version at
 * offset 0, an 8-byte used length at offset 2, and data from offset 10. Build picks the
 * high-performance class or one of two standard builders from the JetMode, and Create writes a new
 * file with that header. The remaining helpers open OS memory mappings (through a FileStream on
 * Windows, by path elsewhere), compute grown sizes, and read or write header fields through raw
 * pointers. Each pointer taken from a view accessor needs a matching ReleasePointer.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Collections.Generic;
using DatalayerFs.Upgrades;

using Mono.Unix;

using Codice;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace DatalayerFs
{
    public static class MemoryMappedStorageFile
    {
        internal const int LENGTH_OFFSET = 2;

        public const int DataOffset = 10; // version(2) + length(8)
        /// <summary>
        /// New files start at 64 KB, and mappings grow in 512 KB steps.
        /// </summary>
        const long INITIAL_SIZE = 64 * 1024;
        const long GROWTH_SIZE = 512 * 1024;

        /// <summary>
        /// High-performance files are opened here with Open(0). Multi-instance standard files also
        /// get edition-control, last-write-control and lock paths derived from shareFolder.
        /// </summary>
        public static IMemoryMappedStorageFile Build(
            string path, short fsVersion, int structSize, JetMode mode,
            ShareFolder shareFolder, IList<UpgradeFile.IUpgradeVersion> upgrades, IActiveAlertTopic metadataAlertTopic)
        {
            if (mode == JetMode.HighPerformance)
            {
                HighPerfMemoryMappedFile result = new HighPerfMemoryMappedFile(path, fsVersion, structSize, upgrades, metadataAlertTopic);
                result.Open(0);
                return result;
            }

            return BuildStandard(path, fsVersion, structSize, mode == JetMode.MultiInstance, shareFolder, upgrades, metadataAlertTopic);
        }

        public static void Create(string path, short fsVersion)
        {
            Create(path, fsVersion, INITIAL_SIZE);
        }

        /// <summary>
        /// Returns true only when this call created the file. It returns false if the file already
        /// exists or if DatabaseFolderExists rejects the path for jetBasePath.
        /// </summary>
        internal static bool TryCreateFileIfDoesNotExist(string path, short fsVersion, string jetBasePath)
        {
            if (System.IO.File.Exists(path))
                return false;

            if (!DatabaseFolderExists.ForPath(path.AsSpan(), jetBasePath.AsSpan()))
                return false;

            try
            {
                MemoryMappedStorageFile.Create(path, fsVersion);
                return true;
            }
            catch
            {
                // other process could be creating it.
                if (!System.IO.File.Exists(path))
                    throw;

                // Creation failed, but the file now exists, so it is reported as not created by
                // this call.
                return false;
            }
        }

        internal static StandardPerfMemoryMappedFile BuildStandard(
            string path, short fsVersion, int structSize,
            bool bIsMultInstance, ShareFolder shareFolder,
            IList<UpgradeFile.IUpgradeVersion> upgrades, IActiveAlertTopic metadataAlertTopic)
        {
            if (!bIsMultInstance)
            {
                return StandardPerfMemoryMappedFile.Build(
                    path, fsVersion, structSize, upgrades, metadataAlertTopic);
            }

            return StandardPerfMemoryMappedFile.BuildForMultiInstance(
                path, fsVersion, structSize,
                shareFolder.GetEditionControlPathFromJetFilePath(path),
                shareFolder.GetLastWriteControlPathFromJetFilePath(path),
                shareFolder.GetLockPathFromJetFilePath(path),
                upgrades, metadataAlertTopic);
        }

        internal static void Create(string path, short fsVersion, long initialSize)
        {
            Create(path, fsVersion, initialSize, DataOffset);
        }

        /// <summary>
        /// FileMode.CreateNew throws if the file exists. The file is made initialSize bytes long,
        /// and its header records initialUsedLength, which defaults to 10 for an empty file.
        /// </summary>
        internal static void Create(string path, short fsVersion, long initialSize, long initialUsedLength)
        {
            string directory = System.IO.Path.GetDirectoryName(path);
            if (!System.IO.Directory.Exists(directory))
                System.IO.Directory.CreateDirectory(directory);

            using (MemoryMappedFile mmFile = BuildOsMemoryMappedFile(
                path, initialSize, FileMode.CreateNew, MemoryMappedFileAccess.ReadWrite))
            {
                MemoryMappedViewAccessor view = mmFile.CreateViewAccessor();

                try
                {
                    view.Write(0, fsVersion);
                    view.Write(LENGTH_OFFSET, initialUsedLength);
                }
                finally
                {
                    view.Dispose();
                }
            }
        }

        /// <summary>
        /// Failures are logged rather than thrown, so a write already committed is not reported as
        /// failed.
        /// </summary>
        internal static void UpdateWriteTimestamp(string filePath, DateTime utcDate)
        {
            try
            {
                System.IO.File.SetLastWriteTimeUtc(filePath, utcDate);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to update timestamp of file '{0}' to {1:s}: {2}",
                    filePath, utcDate, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        internal static MemoryMappedFile CreateMemoryMappedFileFromStream(
            FileStream stream, long size, MemoryMappedFileAccess access, bool leaveOpen)
        {
            return MemoryMappedFile.CreateFromFile(
                stream, null, size, access, HandleInheritability.None, leaveOpen);
        }

        /// <summary>
        /// A size of 0 maps the file at its current length. On Windows the stream is opened with
        /// FileShare.ReadWrite, and leaveOpen false lets disposing the mapping close the stream.
        /// </summary>
        internal static MemoryMappedFile BuildOsMemoryMappedFile(
            string path, long size, FileMode mode, MemoryMappedFileAccess access)
        {
            if (!PlatformIdentifier.IsWindows())
            {
                try
                {
                    return MemoryMappedFile.CreateFromFile(
                        path, mode, null, size, access);
                }
                catch(Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error trying to open memory mapped file: {0}. {1}",
                        path, ex.Message);
                    throw;
                }
            }

            FileAccess fileAccess = (access == MemoryMappedFileAccess.Read) ?
                FileAccess.Read :
                FileAccess.ReadWrite;

            FileStream stream = new FileStream(
                path, mode, fileAccess, FileShare.ReadWrite);

            try
            {
                return CreateMemoryMappedFileFromStream(stream, size, access, false);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error trying to open memory mapped file from stream: {0}. {1}",
                    path, ex.Message);
                // The mapping was not created, so it never took ownership of the stream, and the
                // stream is closed here.
                stream.Close();
                throw;
            }
        }

        /// <summary>
        /// Follows one symlink level only, resolving the target relative to the link's directory.
        /// An absolute target replaces that directory in Path.Combine.
        /// </summary>
        internal static long GetFileSize(string path)
        {
            if (!PlatformIdentifier.IsWindows())
            {
                // not possible to automatically follow a symlink in Mono Unix
                UnixFileSystemInfo info = UnixFileSystemInfo.GetFileSystemEntry(path);
                if (info.IsSymbolicLink)
                {
                    UnixSymbolicLinkInfo symLinkInfo = new UnixSymbolicLinkInfo(path);
                    FileInfo retargetInfo = new FileInfo(System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(path), symLinkInfo.ContentsPath));
                    return retargetInfo.Length;
                }
            }

            return new System.IO.FileInfo(path).Length;
        }

        /// <summary>
        /// For example, a needed size of 600000 with a 65536-byte file gives 589824 after one step
        /// and 1114112 after two.
        /// </summary>
        internal static long GetSize(long neededSize, long fileSize)
        {
            long totalSize = fileSize;
            while (totalSize < neededSize)
                totalSize = totalSize + GROWTH_SIZE;

            return totalSize;
        }

        /// <summary>
        /// Maps the whole file read-only just to read its version. The pointer, the view and the
        /// mapping are then released in that order.
        /// </summary>
        internal static unsafe short GetFileVersion(string path)
        {
            MemoryMappedFile mmFile = BuildOsMemoryMappedFile(
                path, 0, FileMode.Open, MemoryMappedFileAccess.Read);

            try
            {
                // open view and map it
                MemoryMappedViewAccessor view = CreateViewAccessor(
                    mmFile, MemoryMappedFileAccess.Read);
                try
                {
                    return GetVersion(GetAccessPointer(view));
                }
                finally
                {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                    view.Dispose();
                }
            }
            finally
            {
                mmFile.Dispose();
            }
        }

        internal static unsafe short GetVersion(byte* ptr)
        {
            return *(short*)ptr;
        }

        static unsafe void SetVersion(byte* ptr, short version)
        {
            *(short*)ptr = version;
        }

        /// <summary>
        /// For example, a stored 0 or -5 returns 10, so an unset header still points past itself.
        /// </summary>
        internal static unsafe long GetLength(byte* ptr)
        {
            long recordSize = *((long*)(ptr + LENGTH_OFFSET));
            return recordSize > 0 ? recordSize : DataOffset;
        }

        /// <summary>
        /// This changes only the mapped bytes; a Flush on the accessor is needed to write them to
        /// the file.
        /// </summary>
        internal static unsafe void SetLength(byte* ptr, long newLength)
        {
            long* dataPtr = (long*)(ptr + LENGTH_OFFSET);
            *dataPtr = newLength;
        }

        internal static void Flush(MemoryMappedViewAccessor accessor)
        {
            accessor.Flush();
        }

        internal static MemoryMappedViewAccessor CreateViewAccessor(
            MemoryMappedFile memoryMappedFile, MemoryMappedFileAccess access)
        {
            // Offset 0 with size 0 gives a view over the whole mapping.
            return memoryMappedFile.CreateViewAccessor(
                0, 0, access);
        }

        internal static unsafe byte* GetAccessPointer(MemoryMappedViewAccessor view)
        {
            // Retrieving the raw pointer is the fastest way to do memory operations
            // GetAccessPointer must be accompanied by a corresponding ReleasePointer
            byte* ptr = (byte*)0;
            {
                // Pins the view and yields the address of its first byte, which is the version
                // field.
                view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            }

            return ptr;
        }

        internal static unsafe bool IsUninitialisedVersionAndFixeable(
            byte* versionPtr,
            short supported)
        {
            return GetVersion(versionPtr) == -1 && supported == 1;
        }

        internal static unsafe void FixUninitialisedVersion(byte* versionPtr, string filePath)
        {
            mLog.WarnFormat(
                "Going to fix the unitialized jet fs version for file '{0}'.",
                filePath);
            SetVersion(versionPtr, 1);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
