/*
 * Wraps System.IO so that a path that is a symbolic link is handled as the link. GetInfo and
 * Delete test IsSymbolicLink before Directory.Exists, since Directory.Exists follows a link to a
 * folder and would treat the link as that folder. TryGetEntry and GetDirectoryEntries both turn a
 * FileSystemInfo into an entry through BuildEntry. Only TrySetSymbolicLinkTimes calls native code,
 * through utimensat in libc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Codice.LogWrapper;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// File system calls that must not follow symbolic links: a link is read, timed, deleted and
    /// described as the link itself.
    /// </summary>
    public static class UnixFileSystem
    {
        public static bool Exists(string path)
        {
            FileSystemInfo info = new FileInfo(path);
            // FileInfo.Exists is false for a folder, so Directory.Exists covers folders, and
            // LinkTarget is non-null for any link, whether or not its target is there.
            return info.Exists || info.LinkTarget != null || Directory.Exists(path);
        }

        public static bool IsSymbolicLink(string path)
        {
            return GetSymbolicLinkTarget(path) != null;
        }

        /// <summary>
        /// Null when the path is not a symbolic link.
        /// </summary>
        public static string GetSymbolicLinkTarget(string path)
        {
            try
            {
                return new FileInfo(path).LinkTarget;
            }
            catch (IOException)
            {
                // A path whose link cannot be read is treated as not being a link.
                return null;
            }
        }

        public static void CreateSymbolicLink(string path, string target)
        {
            File.CreateSymbolicLink(path, target);
        }

        public static void Delete(string path)
        {
            if (!IsSymbolicLink(path) && Directory.Exists(path))
            {
                Directory.Delete(path);
                return;
            }

            // File.Delete removes the link itself, even a link to a folder, and leaves the target
            // alone.
            File.Delete(path);
        }

        public static DateTime GetLastWriteTimeUtc(string path)
        {
            return GetInfo(path).LastWriteTimeUtc;
        }

        /// <summary>
        /// The permission bits (setuid, setgid, sticky and rwx for owner, group and others).
        /// </summary>
        public static int GetProtection(string path)
        {
            return (int)GetInfo(path).UnixFileMode;
        }

        public static void SetProtection(string path, int protection)
        {
            // Masking with 0xFFF keeps the setuid, setgid, sticky and rwx bits and drops the file
            // type bits. For example, 0x81ED (a regular file with mode 0755) becomes 0x1ED.
            File.SetUnixFileMode(path, (UnixFileMode)(protection & PERMISSION_BITS));
        }

        public static bool TryGetEntry(string path, out UnixEntry entry)
        {
            entry = null;

            if (!Exists(path))
                return false;

            // GetInfo gives a DirectoryInfo only for a real folder; a link to a folder is read
            // through FileInfo.
            entry = BuildEntry(GetInfo(path));
            return true;
        }

        public static List<UnixEntry> GetDirectoryEntries(string path)
        {
            List<UnixEntry> result = new List<UnixEntry>();

            foreach (FileSystemInfo info in new DirectoryInfo(path).EnumerateFileSystemInfos())
                result.Add(BuildEntry(info));

            return result;
        }

        /// <summary>
        /// Sets the access and modification times of the link itself, not of its target.
        /// </summary>
        public static bool TrySetSymbolicLinkTimes(
            string path, long accessTimeSeconds, long writeTimeSeconds, out string error)
        {
            // utimensat takes the access time first and the modification time second. Setting
            // Nanoseconds to zero drops any sub-second part.
            Timespec[] times = new Timespec[]
            {
                new Timespec { Seconds = accessTimeSeconds, Nanoseconds = 0 },
                new Timespec { Seconds = writeTimeSeconds, Nanoseconds = 0 }
            };

            try
            {
                // With AT_FDCWD, a relative path is resolved from the current directory.
                // AT_SYMLINK_NOFOLLOW changes the link rather than its target. A return of 0 means
                // success.
                if (utimensat(AT_FDCWD, path, times, AT_SYMLINK_NOFOLLOW) == 0)
                {
                    error = null;
                    return true;
                }

                // The errno can be read here because the import sets SetLastError.
                error = "utimensat failed with errno " + Marshal.GetLastPInvokeError();
                return false;
            }
            catch (Exception ex)
            {
                // Covers cases such as libc or utimensat not being found; these are reported
                // through error instead of thrown.
                mLog.DebugFormat("utimensat is not available: {0}", ex.Message);
                error = ex.Message;
                return false;
            }
        }

        static FileSystemInfo GetInfo(string path)
        {
            if (!IsSymbolicLink(path) && Directory.Exists(path))
                return new DirectoryInfo(path);

            return new FileInfo(path);
        }

        static UnixEntry BuildEntry(FileSystemInfo info)
        {
            bool bIsSymbolicLink = info.LinkTarget != null;
            // A link is never reported as a directory, even when it points to one.
            bool bIsDirectory = !bIsSymbolicLink &&
                (info.Attributes & FileAttributes.Directory) == FileAttributes.Directory;

            long size = 0;
            if (!bIsDirectory && info is FileInfo)
                size = bIsSymbolicLink ? info.LinkTarget.Length : ((FileInfo)info).Length;

            return new UnixEntry(
                info.Name,
                info.FullName,
                bIsDirectory,
                bIsSymbolicLink,
                (int)info.UnixFileMode,
                size,
                info.LastWriteTimeUtc,
                info.LastAccessTimeUtc);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Timespec
        {
            /// <summary>
            /// Two 64-bit fields match the layout of a C timespec on 64-bit platforms.
            /// </summary>
            internal long Seconds;
            internal long Nanoseconds;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int utimensat(int dirfd, string pathname, Timespec[] times, int flags);

        const int AT_FDCWD = -100;
        const int AT_SYMLINK_NOFOLLOW = 0x100;
        const int PERMISSION_BITS = 0xFFF;

        static readonly ILog mLog = LogManager.GetLogger("UnixFileSystem");
    }
}
