using System;
using System.IO;

using Codice.Client.BaseCommands.Unix;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// File system services the client commands share: attributes, times, Unix protection and
    /// temporary files. Unix protection goes through UnixBaseServices, and is skipped on Windows.
    /// </summary>
    public static class BaseServices
    {
        /// <summary>
        /// Revision data travels in segments of at most this size.
        /// </summary>
        public const long MAX_FRAGMET_SIZE = 4194304;

        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public static DateTime GetLastWriteTimeUtc(string path)
        {
            return File.GetLastWriteTimeUtc(path);
        }

        /// <summary>
        /// The time is local, as File.SetLastWriteTime takes it.
        /// </summary>
        public static void SetFileTime(string path, DateTime localTime)
        {
            File.SetLastWriteTime(path, localTime);
        }

        public static void SetReadOnlyAttributes(string path)
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }

        public static void SetNonReadOnlyAttributes(string path)
        {
            FileAttributes attributes = File.GetAttributes(path);

            if ((attributes & FileAttributes.ReadOnly) == 0)
                return;

            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }

        /// <summary>
        /// -1 stands for no protection (Windows, or an item that carries none).
        /// </summary>
        public static bool NeedSetItemFsProtection(int protection)
        {
            return protection != -1 && !PlatformIdentifier.IsWindows();
        }

        public static void SetItemFSProtection(
            string path, bool bDir, int protection, bool bForceKeepWritable)
        {
            if (!NeedSetItemFsProtection(protection))
                return;

            UnixBaseServices.SetItemFSProtection(path, bDir, protection, bForceKeepWritable);
        }

        public static string GetTmpFilePathWithExtension(string extension)
        {
            return Path.Combine(
                TempPath.GetTempPath(),
                Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// A temporary file that can't be deleted is left behind and logged.
        /// </summary>
        public static void DeleteTmpFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                SetNonReadOnlyAttributes(path);
                File.Delete(path);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Can't delete the temporary file {0}: {1}", path, ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("BaseServices");
    }
}
