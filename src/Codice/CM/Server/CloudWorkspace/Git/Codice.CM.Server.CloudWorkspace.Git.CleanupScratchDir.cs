/*
 * Deletes a scratch directory tree on a best-effort basis. Read-only flags are cleared before the
 * recursive delete, and any failure is logged as a warning instead of being thrown.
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

                // Directory.Delete throws when a file in the tree is read-only, so the flag is
                // cleared on every file first.
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, recursive: true);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers never see an exception from cleanup.
                mLog.WarnFormat(
                    "Failed to clean up git scratch directory '{0}': {1}",
                    path,
                    ex.Message);
            }
        }

        static void ClearReadOnlyAttributes(string path)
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

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
