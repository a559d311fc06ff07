/*
 * Stores user API keys as one JSON file per key in a user subfolder of the organization's key
 * folder, each file holding the key, a description and a seid. The path logic mirrors
 * ConnApiKeyFolder but lives here as private methods. Reads return null for a missing file, writes
 * create the folder first and replace any existing file for that key, and listing logs and skips
 * files that fail to read.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json.Linq;

using Codice.LogWrapper;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys
{
    public class UserApiKeyStorage
    {
        internal UserApiKeyStorage(string basePath)
        {
            mBasePath = basePath;
        }

        public UserApiKey Get(uint orgId, string apiKey)
        {
            return Read(GetUserApiKeyFilePath(orgId, apiKey));
        }

        /// <summary>
        /// Only the apikey value selects the file name, so the same value must later be passed to
        /// Get, Exists and Delete.
        /// </summary>
        internal void Write(uint orgId, string apikey, string description, string seid)
        {
            string path = GetUserApiKeyFilePath(orgId, apikey);
            ApiKeyStorageDisk.EnsureDirectoryExists(path);
            File.WriteAllText(
                path,
                new JObject(
                    new JProperty("key", apikey),
                    new JProperty("description", description),
                    new JProperty("seid", seid)
                )
                    .ToString());
        }

        /// <summary>
        /// Returns an empty list when the user folder does not exist; unreadable files are logged
        /// at error level, with the stack trace at debug level, and skipped.
        /// </summary>
        internal List<UserApiKey> GetAll(uint orgId)
        {
            string folderPath = GetUserApiKeyFolder(orgId);

            var apiKeys = new List<UserApiKey>();
            foreach (string path in ApiKeyStorageDisk.GetDirectoryEntries(folderPath))
            {
                try
                {
                    apiKeys.Add(Read(path));
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The conn api key file '{0}' cannot be read: {1}",
                        path, ex.Message);
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
            }
            return apiKeys;
        }

        internal void Delete(uint orgId, string apiKey)
        {
            ApiKeyStorageDisk.Delete(GetUserApiKeyFilePath(orgId, apiKey));
        }

        public bool Exists(uint orgId, string apiKey)
        {
            return File.Exists(GetUserApiKeyFilePath(orgId, apiKey));
        }

        /// <summary>
        /// The stored seid property comes back as User; Value&lt;string&gt; yields null for a
        /// property absent from the file.
        /// </summary>
        static UserApiKey Read(string path)
        {
            if (!File.Exists(path)) return null;
            var content = JObject.Parse(File.ReadAllText(path));
            return new UserApiKey
            {
                Key = content.Value<string>("key"),
                Description = content.Value<string>("description"),
                User = content.Value<string>("seid")
            };
        }

        /// <summary>
        /// Example: key "abc" gives the org key folder, then user, then abc.key; path segments in
        /// the key are dropped by GetFileName.
        /// </summary>
        private string GetUserApiKeyFilePath(uint orgId, string apiKey)
        {
            return Path.Combine(
                GetUserApiKeyFolder(orgId),
                ApiKeyStorageDisk.GetFileName(apiKey));
        }

        private string GetUserApiKeyFolder(uint orgId)
        {
            string orgFolderPath = ApiKeyStorageDisk
                .GetDefaultStoragePath(orgId, mBasePath);
            return Path.Combine(orgFolderPath, USER_FOLDER_NAME);
        }

        private readonly string mBasePath;

        private const string USER_FOLDER_NAME = "user";

        private static readonly ILog mLog = LogManager.GetLogger("apikeystorage");
    }
}
