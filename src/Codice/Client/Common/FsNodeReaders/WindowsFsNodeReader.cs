/*
 * Lists one Windows directory with FindFirstFile and FindNextFile, turning each entry into an
 * FsNode. The search path first gets an extended-length prefix and is retried without it if that
 * open fails; null comes back when neither works. Dot entries and directories WkChecker flags are
 * skipped, and mount points or symbolic links count as symlinks only when client config enables
 * symlink support.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Codice.Client.Common.FsNodeReaders
{
    public class WindowsFsNodeReader : FsReader.IFsNodeReader
    {
        /// <summary>
        /// Sequential Unicode layout with fixed-size name buffers lets the marshaller fill this
        /// from the native find data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WIN32_FIND_DATA
        {
            public System.IO.FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ALTERNATE)]
            public string cAlternate;
        }

        public IReadOnlyList<FsNode> GetDirectoryChildren(string directory)
        {
            WIN32_FIND_DATA findData;
            IntPtr findHandle;

            string searchPattern = directory + "\\*";
            string pathExtendedToBypassMaxPathRestriction;
            // The prefix lifts the MAX_PATH limit; a UNC path drops its two leading backslashes,
            // so \\srv\share\dir becomes \\?\UNC\srv\share\dir\*.
            if (directory.StartsWith(@"\\"))
            {
                pathExtendedToBypassMaxPathRestriction = @"\\?\UNC\" + searchPattern.Substring(2, searchPattern.Length - 2);
            }
            else
            {
                pathExtendedToBypassMaxPathRestriction = @"\\?\" + searchPattern;
            }
            findHandle = FindFirstFile(pathExtendedToBypassMaxPathRestriction, out findData);

            if (findHandle == INVALID_HANDLE_VALUE)
            {
                findHandle = FindFirstFile(searchPattern, out findData);
            }

            if (findHandle == INVALID_HANDLE_VALUE)
            {
                // Null covers any failure to open the search.
                return null;
            }

            try
            {
                List<FsNode> items = new List<FsNode>();
                // A do-while because FindFirstFile already filled findData with the first entry;
                // continue jumps to the FindNextFile condition, so skipped entries still advance.
                do
                {
                    if ((findData.dwFileAttributes & System.IO.FileAttributes.Directory) != 0 &&
                        (findData.cFileName == "." || findData.cFileName == ".." ||
                        WkChecker.IsWkConfigDir(findData.cFileName)))
                        continue;

                    bool isSymlink = IsMountPointOrWindowsSymlink(findData) &&
                        ClientConfig.Get().IsSymlinkSupportEnabledOnWindows();

                    FsNode item = new FsNode(
                         (findData.dwFileAttributes & System.IO.FileAttributes.ReadOnly) != 0,
                         (findData.dwFileAttributes & System.IO.FileAttributes.Directory) != 0 && !isSymlink,
                         DateTime.FromFileTimeUtc(findData.ftLastWriteTime.dwLowDateTime + ((long)findData.ftLastWriteTime.dwHighDateTime << 32)),
                         findData.cFileName,
                         findData.nFileSizeLow + ((long)findData.nFileSizeHigh << 32),
                         -1,
                         isSymlink);
                    items.Add(item);
                }
                while (FindNextFile(findHandle, out findData));

                return items;
            }
            finally
            {
                // Runs on every exit, including exceptions from FsNode or config code.
                FindClose(findHandle);
            }
        }

        static bool IsMountPointOrWindowsSymlink(WIN32_FIND_DATA findData)
        {
            if ((findData.dwFileAttributes & System.IO.FileAttributes.ReparsePoint) !=
                System.IO.FileAttributes.ReparsePoint)
                return false;

            // With the reparse-point attribute set, dwReserved0 holds the reparse tag; other tags
            // leave the entry a plain file or directory.
            return findData.dwReserved0 == IO_REPARSE_TAG_MOUNT_POINT
                || findData.dwReserved0 == IO_REPARSE_TAG_SYMLINK;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FindClose(IntPtr hFindFile);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [StructLayout(LayoutKind.Sequential)]
        struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        };

        const int MAX_PATH = 260;
        const int MAX_ALTERNATE = 14;
        const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
    }
}
