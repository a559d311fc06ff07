/*
 * Lists directories and whole directory trees on Linux through the libc fts functions, reading
 * stat data straight from native memory. A listing opens an fts stream on the directory, reads its
 * root entry, then walks the fts_children linked list; a tree walk reads every entry with
 * fts_read. The shared FtsModeLock lets listings overlap each other but not a tree walk, and
 * mFtsLock serializes the listings' fts calls. Every Try method returns false on an fts error so
 * callers can fall back, logging errno with its description.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Codice.LogWrapper;
using Codice.Utils.Unix;

namespace Codice.Client.Common.FsNodeReaders
{
    internal static class LinuxFtsNativeNodeReader
    {
        internal static bool TryGetDirectoryChildren(
            string directory, out List<FsNode> children)
        {
            children = null;

            // Listings never block: while a tree walk holds or waits for the lock, this returns
            // false at once.
            if (!mModeLock.TryAcquireReadChildrenLock())
            {
                mLog.DebugFormat(
                    "Unable to acquire lock to use fts_children on '{0}', falling back to default",
                    directory);
                return false;
            }

            try
            {
                lock (mFtsLock)
                {
                    IntPtr ftsPtr = OpenFtsStream(directory);
                    try
                    {
                        // fts_children lists the children of the entry fts_read returned last, so
                        // the root entry must be read first.
                        if (Fts.Read(ftsPtr) == IntPtr.Zero)
                        {
                            int errorCode = Marshal.GetLastWin32Error();

                            // Zero errno means nothing to read: success, with children left null.
                            if (errorCode == 0)
                                return true;

                            LogError("fts_read", errorCode);
                            return false;
                        }

                        return TryGetChildren(ftsPtr, out children);
                    }
                    finally
                    {
                        if (ftsPtr != IntPtr.Zero)
                        {
                            if (Fts.Close(ftsPtr) != 0)
                            {
                                LogLastError("fts_close");
                            }
                        }
                    }
                }
            }
            finally
            {
                mModeLock.ReleaseReadChildrenLock();
            }
        }

        internal static bool TryFindAllDirectoriesUnderPath(
            string path, out List<string> directories)
        {
            // Blocks until no listing holds the shared lock, then runs alone; new listings fail
            // fast meanwhile.
            mModeLock.AcquireReadTreeLock();

            try
            {
                IntPtr ftsPtr = OpenFtsStream(path);

                try
                {
                    return TrySelectFtsDirectoryEntries(ftsPtr, out directories);
                }
                finally
                {
                    if (ftsPtr != IntPtr.Zero)
                    {
                        if (Fts.Close(ftsPtr) != 0)
                        {
                            LogLastError("fts_close");
                        }
                    }
                }
            }
            finally
            {
                mModeLock.ReleaseReadTreeLock();
            }
        }

        /// <summary>
        /// The trailing null terminates the path array fts_open expects. FTS_PHYSICAL reports
        /// symbolic links themselves, not their targets, so links to directories are never
        /// descended into.
        /// </summary>
        static IntPtr OpenFtsStream(string path)
        {
            return Fts.Open(
                new[] { path, null },
                FtsOptions.FTS_PHYSICAL,
                IntPtr.Zero);
        }

        static bool TryGetChildren(IntPtr ftsPtr, out List<FsNode> children)
        {
            children = null;

            if (!TryReadFirstChild(ftsPtr, out IntPtr ftsChildrenPtr))
                return false;

            children = new List<FsNode>();

            // The next pointer is taken before any skip so that continue still advances along the
            // list.
            while (ftsChildrenPtr != IntPtr.Zero)
            {
                FtsEnt ftsEnt =
                    (FtsEnt)Marshal.PtrToStructure(ftsChildrenPtr, typeof(FtsEnt));

                ftsChildrenPtr = ftsEnt.Link;

                // One unreadable or unstatable entry fails the whole listing; the partial list
                // stays in children, but false tells the caller to discard it.
                if (HasErrorResult(ftsEnt.Info))
                {
                    LogFtsEntryError(ref ftsEnt);
                    return false;
                }

                if (!ShouldProcessEntry(ref ftsEnt))
                    continue;

                Stat stat = (Stat)Marshal.PtrToStructure(ftsEnt.Statp, typeof(Stat));

                string entryName = GetName(ref ftsEnt);

                if (IsMetadataDir(entryName, ref stat))
                        continue;

                children.Add(BuildFsNode(entryName, ref stat));
            }

            return true;
        }

        static bool TryReadFirstChild(IntPtr ftsPtr, out IntPtr childPtr)
        {
            // FTS_NONE, unlike FTS_NAMEONLY, makes fts fill the stat data that TryGetChildren
            // reads through Statp.
            childPtr = Fts.Children(ftsPtr, FtsOptions.FTS_NONE);

            if (childPtr != IntPtr.Zero)
                return true;

            // Note: if fts_children() returns NULL and sets errno to 0, there are no entries to read.
            int errorCode = Marshal.GetLastWin32Error();

            // A null pointer with errno 0 is an empty directory, which TryGetChildren turns into
            // an empty list.
            if (errorCode == 0)
                return true;

            LogError("fts_children", errorCode);
            return false;
        }

        static bool TrySelectFtsDirectoryEntries(
            IntPtr ftsPtr, out List<string> entries)
        {
            entries = new List<string>();
            IntPtr ftsEntryPtr;

            // The root comes first, then each descendant; directories return preorder as FTS_D and
            // again postorder as FTS_DP, and only FTS_D passes ShouldProcessEntry, so each
            // directory is added once, the root included.
            while ((ftsEntryPtr = Fts.Read(ftsPtr)) != IntPtr.Zero)
            {
                FtsEnt ftsEnt =
                    (FtsEnt)Marshal.PtrToStructure(ftsEntryPtr, typeof(FtsEnt));

                if (HasErrorResult(ftsEnt.Info))
                {
                    LogFtsEntryError(ref ftsEnt);
                    return false;
                }

                if (!ShouldProcessEntry(ref ftsEnt))
                    continue;

                Stat stat = (Stat)Marshal.PtrToStructure(ftsEnt.Statp, typeof(Stat));

                // With FTS_PHYSICAL a link to a directory stats as a link, so it is not listed.
                if (!stat.IsDir())
                    continue;

                if (IsMetadataDir(GetName(ref ftsEnt), ref stat))
                    continue;

                entries.Add(GetPath(ref ftsEnt));
            }

            // fts_read returns null both at the end and on failure; errno tells them apart.
            int errorCode = Marshal.GetLastWin32Error();

            if (errorCode == 0)
                return true;

            LogError("fts_read", errorCode);
            return false;
        }

        static bool HasErrorResult(FtsInfo info)
        {
            return info == FtsInfo.FTS_ERR || info == FtsInfo.FTS_NS;
        }

        /// <summary>
        /// Files, preorder directories, other file types and symlinks, dangling ones too, are kept;
        /// unreadable directories are logged and skipped without failing; everything else, such as
        /// postorder visits, is ignored.
        /// </summary>
        static bool ShouldProcessEntry(ref FtsEnt ftsEnt)
        {
            switch (ftsEnt.Info)
            {
                case FtsInfo.FTS_D:
                case FtsInfo.FTS_DEFAULT:
                case FtsInfo.FTS_F:
                case FtsInfo.FTS_SL:
                case FtsInfo.FTS_SLNONE:
                    return true;

                case FtsInfo.FTS_DNR:
                    mLog.WarnFormat("Unreadable directory: '{0}'", GetPath(ref ftsEnt));
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Only directories qualify, so a file whose name IsWkConfigDir accepts is still listed.
        /// </summary>
        static bool IsMetadataDir(string name, ref Stat stat)
        {
            return stat.IsDir() &&
                WkChecker.IsWkConfigDir(name);
        }

        static FsNode BuildFsNode(
            string name, ref Stat stat)
        {
            // Read-only means the owner write bit is clear; group and other bits are ignored, and
            // only whole seconds of the modification time survive.
            bool bIsReadOnly = !stat.HasFlagEnabled(Mode.UW);

            return new FsNode(
                bIsReadOnly,
                stat.IsDir(),
                stat.MTimeUtc,
                name,
                stat.Size,
                (int)stat.Mode,
                stat.IsSymLink());
        }

        static string GetName(ref FtsEnt ftsEnt)
        {
            return Marshal.PtrToStringAuto(
                ftsEnt.Name,
                (int)ftsEnt.NameLen);
        }

        static string GetPath(ref FtsEnt ftsEnt)
        {
            return Marshal.PtrToStringAuto(
                ftsEnt.Path,
                (int)ftsEnt.PathLen);
        }

        static void LogLastError(string methodName)
        {
            int errorCode = Marshal.GetLastWin32Error();
            LogError(methodName, errorCode);
        }

        static void LogFtsEntryError(ref FtsEnt ftsEnt)
        {
            LogError($"Item '{GetPath(ref ftsEnt)}' with info {ftsEnt.Info}", ftsEnt.Errno);
        }

        static void LogError(string methodName, int errorCode)
        {
            mLog.ErrorFormat(
                "{0} error {1}: {2}", methodName, errorCode, UnixErrno.GetDescription(errorCode));
        }

        /// <summary>
        /// SetLastError makes the runtime capture errno after each call, which
        /// Marshal.GetLastWin32Error then returns.
        /// </summary>
        static class Fts
        {
            [DllImport(LIBC, EntryPoint = "fts_open", SetLastError = true)]
            internal static extern IntPtr Open(
                string[] paths, FtsOptions options, IntPtr comparationFunction);

            [DllImport(LIBC, EntryPoint = "fts_read", SetLastError = true)]
            internal static extern IntPtr Read(IntPtr ftsp);

            [DllImport(LIBC, EntryPoint = "fts_children", SetLastError = true)]
            internal static extern IntPtr Children(IntPtr ftsp, FtsOptions options);

            [DllImport(LIBC, EntryPoint = "fts_close", SetLastError = true)]
            internal static extern int Close(IntPtr ftsp);

            const string LIBC = "libc";
        }

        static readonly FtsModeLock mModeLock = new FtsModeLock();

        static readonly object mFtsLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("LinuxFtsNativeNodeReader");
    }

    /// <summary>
    /// https://man7.org/linux/man-pages/man3/stat.3type.html
    /// https://codebrowser.dev/glibc/glibc/io/bits/struct_stat.h.html
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Stat
    {
        /// <summary>
        /// Fields are filled in declaration order from native memory, so their order and sizes,
        /// padding included, must match the native stat layout; changing one shifts every field
        /// after it.
        /// </summary>
        internal int Dev;
        internal ulong Ino;
        internal ulong NLink;
        internal Mode Mode;
        internal uint Uid;
        internal uint Gid;
        readonly int pad0;

        internal int RDev;

        internal long Size;
        internal ulong BlkSize;
        internal ulong Blocks;

        readonly long _aTime;
        readonly long _aTimeNanosec;
        readonly long _mTime;
        readonly long _mTimeNanosec;
        readonly long _cTime;
        readonly long _cTimeNanosec;

        internal DateTime ATimeUtc => GetTime(_aTime);
        internal DateTime MTimeUtc => GetTime(_mTime);
        internal DateTime CTimeUtc => GetTime(_cTime);

        internal bool IsDir()
        {
            // File types are encodings within the type field, not independent flags, so the masked
            // field must equal Directory exactly; a socket also sets the Directory bit yet fails.
            return (Mode & ItemTypeFlag) == Mode.Directory;
        }

        internal bool IsBlockDevice()
        {
            return HasFlagEnabled(BlockDeviceFlag);
        }

        internal bool IsSymLink()
        {
            return HasFlagEnabled(SymlinkFlag);
        }

        internal bool IsSocket()
        {
            return HasFlagEnabled(SocketFlag);
        }

        internal bool HasFlagEnabled(Mode targetFlag)
        {
            return (Mode & targetFlag) == targetFlag;
        }

        static DateTime GetTime(long seconds)
        {
            return Codice.Client.Common.Fs.UnixDateConverter.GetUtcDateTimeFromTime(seconds);
        }

        /// <summary>
        /// Symlink, socket and block-device encodings are combinations of the other type bits,
        /// hence the OR; HasFlagEnabled then requires every bit of the combination.
        /// </summary>
        static readonly Mode ItemTypeFlag = Mode.FIFO | Mode.CharDevice | Mode.Directory | Mode.File;
        static readonly Mode SymlinkFlag = Mode.CharDevice | Mode.File;
        static readonly Mode SocketFlag = Mode.Directory | Mode.File;
        static readonly Mode BlockDeviceFlag = Mode.CharDevice | Mode.Directory;
    }
}
