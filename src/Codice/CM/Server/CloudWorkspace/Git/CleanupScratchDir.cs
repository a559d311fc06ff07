/*
 * Best-effort recursive removal of a directory tree. Read-only flags are cleared on every file
 * first, then the tree is deleted. A missing directory is a no-op, and any exception is logged as
 * a warning rather than rethrown, so callers can run it from a finally block without masking their
 * own exception.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class CleanupScratchDir
    {
        internal static void TryCleanup(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    return;

                // Directory.Delete with recursive true fails on read-only files on Windows, so the
                // flags are cleared before deleting.
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Failed to clean up git scratch directory '{0}': {1}",
                    path, ex.Message);
            }
        }

        private static void ClearReadOnlyAttributes(string path)
        {
            foreach (string file in Directory.EnumerateFiles(
                path, "*", SearchOption.AllDirectories))
            {
                FileAttributes attrs = File.GetAttributes(file);

                if ((attrs & FileAttributes.ReadOnly) == 0)
                    continue;

                File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger(
            "GitWorkspace");
    }
}
