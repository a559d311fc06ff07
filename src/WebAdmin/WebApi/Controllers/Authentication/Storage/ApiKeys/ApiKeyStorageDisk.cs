/*
 * Provides the disk helpers that both API key stores share: the per-organization key folder,
 * parent folder creation, deletion, file listing and the mapping from key to file name.
 */
using System.IO;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys
{
    public class ApiKeyStorageDisk
    {
        /// <summary>
        /// Yields the organization folder from DevopsOrganizationPath.Get followed by
        /// config/apikeys; each store then adds its own subfolder.
        /// </summary>
        public static string GetDefaultStoragePath(uint orgId, string basePath)
        {
            string orgFolderPath = DevopsOrganizationPath.Get(orgId, basePath);
            return Path.Combine(orgFolderPath, "config", "apikeys");
        }

        /// <summary>
        /// Takes a file path, not a folder, and creates that file's parent folder, with any missing
        /// ancestors, before a write.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (Directory.Exists(folder))
                return;
            Directory.CreateDirectory(folder);
        }

        public static void Delete(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// A missing folder gives an empty array, so an organization with no keys lists nothing;
        /// every file is returned whatever its extension.
        /// </summary>
        public static string[] GetDirectoryEntries(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
                return new string[0];
            return Directory.GetFiles(directoryPath);
        }

        /// <summary>
        /// Path.GetFileName keeps only the last path segment, so a key such as "x/abc" maps to
        /// "abc.key" and logs a warning, while a plain key "abc" maps to "abc.key".
        /// </summary>
        public static string GetFileName(string apiKey)
        {
            var nameCleaned = Path.GetFileName(apiKey);
            if (nameCleaned != apiKey)
            {
                mLog.WarnFormat(
                    "An API key with path characters was sanitized before lookup: '{0}'",
                    apiKey);
            }

            return string.Format("{0}.key", nameCleaned);
        }

        private static readonly ILog mLog = LogManager.GetLogger("apikeystorage");
    }
}
