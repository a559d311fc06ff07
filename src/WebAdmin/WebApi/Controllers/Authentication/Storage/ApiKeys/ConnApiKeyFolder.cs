/*
 * Computes where connection API keys live on disk, one file per key in a conn subfolder of the
 * organization's key folder, and checks whether a key's file exists.
 */
using System.IO;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys
{
    public class ConnApiKeyFolder
    {
        public ConnApiKeyFolder(string basePath)
        {
            mBasePath = basePath;
        }

        public bool Exists(uint orgId, string apiKey)
        {
            return File.Exists(GetFilePath(orgId, apiKey));
        }

        /// <summary>
        /// Example: key "abc" gives the org key folder, then conn, then abc.key.
        /// </summary>
        public string GetFilePath(uint orgId, string apiKey)
        {
            return Path.Combine(
                GetFolder(orgId),
                ApiKeyStorageDisk.GetFileName(apiKey));
        }

        public string GetFolder(uint orgId)
        {
            string orgFolderPath = ApiKeyStorageDisk
                .GetDefaultStoragePath(orgId, mBasePath);
            return Path.Combine(orgFolderPath, CONN_FOLDER_NAME);
        }

        private readonly string mBasePath;

        private const string CONN_FOLDER_NAME = "conn";
    }
}
