using Codice.GitRepo.Config;

using System.IO;
using Codice.LogWrapper;
using System;

namespace Codice.GitRepo.Pack
{
    internal static class GitPackFilesDisposer
    {
        /// <summary>
        /// If DebugPackFiles is null or empty, the .idx and .pack files are deleted; otherwise they
        /// are moved into that folder. Failures are logged and never propagate.
        /// </summary>
        internal static void DisposePackageFiles(string cleanIdxFilePath)
        {
            string debugFolder = GitServerConf.GetConfiguration().DebugPackFiles;

            if (string.IsNullOrEmpty(debugFolder))
            {
                DeletePackageFiles(cleanIdxFilePath);
                return;
            }

            MovePackageFiles(cleanIdxFilePath, debugFolder);
        }

        private static void DeletePackageFiles(string idxPath)
        {
            try
            {
                // The idx file goes first. If deleting it throws, the pack file is left untouched.
                DeleteFile(idxPath);
                DeleteFile(ReplaceIdxByPackExtension(idxPath));
            }
            catch (Exception e)
            {
                // This exception is intentionally swallowed because the process needs to continue.
                // This step is not blocker, if we are unable to delete the package (permissions, illegal access after completion)
                // the process can continue - we may be setting the file to hidden or moving the file and it won't be an issue.
                mLog.WarnFormat("There was an error removing the package files. Error: {0}", e.Message);
                mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
            }
        }

        private static void DeleteFile(string gitFile)
        {
            if (!File.Exists(gitFile))
                return;

            // Clears read-only and other attributes that would make Delete fail.
            File.SetAttributes(gitFile, FileAttributes.Normal);
            File.Delete(gitFile);
        }

        private static void MovePackageFiles(string idxPath, string debugFolder)
        {
            try
            {
                MoveFile(idxPath, debugFolder);
                MoveFile(ReplaceIdxByPackExtension(idxPath), debugFolder);
            }
            catch (Exception e)
            {
                // This exception is intentionally swallowed because the process needs to continue.
                // This step is not blocker, if we are unable to delete the package (permissions, illegal access after completion)
                // the process can continue - we may be setting the file to hidden or moving the file and it won't be an issue.
                mLog.WarnFormat("There was an error removing the package files. Error: {0}", e.Message);
                mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
            }
        }

        private static void MoveFile(string gitFile, string debugFolder)
        {
            if (!File.Exists(gitFile))
                return;

            string gitFileDebugPath = Path.Combine(debugFolder, Path.GetFileName(gitFile));
            // If a file of that name already exists in the debug folder, it is kept and the source
            // stays where it is.
            if (File.Exists(gitFileDebugPath))
                return;

            if (!Directory.Exists(debugFolder))
                Directory.CreateDirectory(debugFolder);

            File.SetAttributes(gitFile, FileAttributes.Normal);
            File.Move(gitFile, gitFileDebugPath);
        }

        private static string ReplaceIdxByPackExtension(string idxPath)
        {
            // Every '.idx' in the path is replaced, e.g. 'pack-1.idx' becomes 'pack-1.pack'.
            return idxPath.Replace(".idx", ".pack");
        }

        private static ILog mLog = LogManager.GetLogger("Git");
    }
}
