using System;
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// Where the sync mappings of each repository are kept: one folder per sync type,
    /// organization and repository, under the folder the server sets at start.
    /// </summary>
    public static class SyncStorageFolder
    {
        public static void SetStorageFolder(string folder)
        {
            mStorageFolder = folder;
        }

        /// <summary>
        /// The folder is created if it does not exist. Without an organization the repository
        /// folder sits directly under the type folder.
        /// </summary>
        public static string GetRepositoryStorageFolder(
            string type, string organization, Guid repGuid)
        {
            string baseFolder = mStorageFolder ?? Path.Combine(Path.GetTempPath(), "sync");

            string result = string.IsNullOrEmpty(organization)
                ? Path.Combine(baseFolder, type, repGuid.ToString())
                : Path.Combine(baseFolder, type, organization, repGuid.ToString());

            if (!Directory.Exists(result))
                Directory.CreateDirectory(result);

            return result;
        }

        static string mStorageFolder;
    }
}
