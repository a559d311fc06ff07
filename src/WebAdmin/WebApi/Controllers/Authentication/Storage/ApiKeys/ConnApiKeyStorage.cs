/*
 * Stores connection API keys as small JSON files holding only the key, one file per key at the
 * path ConnApiKeyFolder computes. Writing creates the folder when needed and replaces any existing
 * file for that key. Reading returns null for a missing file, and listing reads every file in the
 * organization's conn folder, logging and skipping any that fail.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json.Linq;

using Codice.LogWrapper;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys
{
    public class ConnApiKeyStorage
    {
        private readonly ConnApiKeyFolder mFolder;

        internal ConnApiKeyStorage(string basePath)
        {
            mFolder = new ConnApiKeyFolder(basePath);
        }

        /// <summary>
        /// Returns null when no file exists for this key; malformed content makes Read throw to the
        /// caller.
        /// </summary>
        internal ConnApiKey Get(uint orgId, string apiKey)
        {
            return Read(mFolder.GetFilePath(orgId, apiKey));
        }

        /// <summary>
        /// File.WriteAllText replaces the content, so writing a key twice leaves one file.
        /// </summary>
        public void Write(uint orgId, string apiKey)
        {
            string path = mFolder.GetFilePath(orgId, apiKey);
            ApiKeyStorageDisk.EnsureDirectoryExists(path);
            File.WriteAllText(path, new JObject(
                new JProperty("key", apiKey)).ToString());
        }

        public bool Exists(uint orgId, string apiKey)
        {
            return mFolder.Exists(orgId, apiKey);
        }

        internal void Delete(uint orgId, string apiKey)
        {
            ApiKeyStorageDisk.Delete(mFolder.GetFilePath(orgId, apiKey));
        }

        /// <summary>
        /// Order follows Directory.GetFiles; a file that throws while being read or parsed is
        /// logged with its message, its stack trace at debug level, and left out, so one bad file
        /// does not stop the listing.
        /// </summary>
        internal List<ConnApiKey> GetAll(uint orgId)
        {
            var apiKeys = new List<ConnApiKey>();
            foreach (string path in ApiKeyStorageDisk.GetDirectoryEntries(
                mFolder.GetFolder(orgId)))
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

        /// <summary>
        /// JObject.Parse throws on malformed JSON, which GetAll catches and Get does not.
        /// </summary>
        private static ConnApiKey Read(string path)
        {
            if (!File.Exists(path)) return null;
            var content = JObject.Parse(File.ReadAllText(path));
            return new ConnApiKey
            {
                Key = content.Value<string>("key"),
            };
        }

        private static readonly ILog mLog = LogManager.GetLogger("apikeystorage");
    }
}
