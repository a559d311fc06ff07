/*
 * Reads, writes and deletes mergebot configurations, stored as one JSON file per mergebot in the
 * start folder under the devops storage path. Property names are matched case-insensitively on
 * load, and all six properties are required. A missing property, an unreadable file or bad JSON
 * makes that file load as null, and LoadAllMergebots then skips it. Saving writes "start" as "yes"
 * or "no" and embeds the configuration string as a JSON object. Save and delete failures are
 * logged and not thrown, so callers get no failure signal.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

using Codice.LogWrapper;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    [Obfuscation(Exclude = true)]
    public class MergebotConfig
    {
        public string Name;
        public string Description;
        public string Type;
        public string ApiKey;
        public bool Start;
        /// <summary>
        /// Holds the raw JSON text of the bot-specific configuration object; SaveMergebot parses it
        /// back, so it must hold a JSON object.
        /// </summary>
        public string Configuration;
    }

    public static class MergebotConfigStorage
    {
        public static List<MergebotConfig> LoadAllMergebots(string devopsStoragePath)
        {
            string mergebotsPath = DevopsStoragePath.GetConfigMergebotsStartFolder(devopsStoragePath);

            // A missing folder means there are no mergebots, so an empty list is returned rather
            // than an error.
            if (!Directory.Exists(mergebotsPath))
                return new List<MergebotConfig>(0);

            string[] mergebotFiles = Directory.GetFiles(mergebotsPath);
            var result = new List<MergebotConfig>();

            // Files are processed in whatever order Directory.GetFiles returns, which is not
            // guaranteed to be sorted.
            foreach (string configFile in mergebotFiles)
            {
                MergebotConfig config = LoadMergebot(configFile);
                if (config == null)
                    continue;

                result.Add(config);
            }

            return result;
        }

        public static MergebotConfig LoadMergebot(string configFile)
        {
            try
            {
                JObject contents = JObject.Parse(File.ReadAllText(configFile));
                if (contents == null)
                    return null;

                // Properties are copied into a case-insensitive dictionary, so "ApiKey", "apikey"
                // and "APIKEY" all match; if two keys differ only in case, the later one wins.
                Dictionary<string, JToken> dict = new Dictionary<string, JToken>(
                    StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<string, JToken> pair in contents)
                {
                    dict[pair.Key] = pair.Value;
                }

                MergebotConfig result = new MergebotConfig();

                if (!TryReadMergeBotConfigToken("name", dict, configFile, out JToken token))
                    return null;

                result.Name = token.Value<string>();

                if (!TryReadMergeBotConfigToken("description", dict, configFile, out token))
                    return null;

                result.Description = token.Value<string>();

                if (!TryReadMergeBotConfigToken("type", dict, configFile, out token))
                    return null;

                result.Type = token.Value<string>();

                if (!TryReadMergeBotConfigToken("apikey", dict, configFile, out token))
                    return null;

                result.ApiKey = token.Value<string>();

                if (!TryReadMergeBotConfigToken("start", dict, configFile, out token))
                    return null;

                // SaveMergebot writes this field as "yes" or "no"; turning the token into a bool
                // is left to ReadBooleanConfigFieldFromJson.
                result.Start = ReadBooleanConfigFieldFromJson.Read(token);

                if (!TryReadMergeBotConfigToken("configuration", dict, configFile, out token))
                    return null;

                // Kept as serialized JSON text rather than as a parsed object.
                result.Configuration = token.ToString();

                return result;
            }
            catch (Exception e)
            {
                LogException(e,
                    "Mergebot configuration '{0}' cannot be read",
                    configFile);
                return null;
            }
        }

        public static void SaveMergebot(string devopsStoragePath, MergebotConfig config)
        {
            string mergebotPath = DevopsStoragePath.GetConfigMergebotsStartFolder(devopsStoragePath);

            try
            {
                EnsureDirectoryExists(mergebotPath);

                JObject jsonObject = new JObject();

                jsonObject.Add(new JProperty("name", config.Name));
                jsonObject.Add(new JProperty("description", config.Description));
                jsonObject.Add(new JProperty("type", config.Type));
                jsonObject.Add(new JProperty("apikey", config.ApiKey));
                jsonObject.Add(new JProperty("start", config.Start ? "yes" : "no"));
                // JObject.Parse throws if Configuration is not a JSON object; the catch below logs
                // it, and no file is written.
                jsonObject.Add(new JProperty("configuration", JObject.Parse(config.Configuration)));

                string mergebotFile = Path.Combine(mergebotPath,
                    DevopsStoragePath.GetMergebotConfigFileNameFromName(config.Name));

                // File.WriteAllText replaces any file already at that path.
                File.WriteAllText(mergebotFile, jsonObject.ToString());
            }
            catch (Exception e)
            {
                LogException(e,
                    "Mergebot configuration '{0}' cannot be written",
                    config.Name);
            }
        }

        public static void DeleteMergebot(string devopsStoragePath, string mergebotName)
        {
            string mergebotPath = DevopsStoragePath.GetConfigMergebotsStartFolder(devopsStoragePath);

            try
            {
                // Files are matched by the Name stored inside them, not by file name. Only the
                // first match is deleted, and unreadable files are skipped. A missing folder makes
                // GetFiles throw, which is logged.
                string[] mergebotFiles = Directory.GetFiles(mergebotPath);

                foreach (string configFile in mergebotFiles)
                {
                    MergebotConfig config = LoadMergebot(configFile);
                    if (config == null)
                        continue;

                    // The string != comparison is ordinal and case-sensitive, unlike the property
                    // name lookup on load.
                    if (config.Name != mergebotName)
                        continue;

                    File.Delete(configFile);
                    return;
                }
            }
            catch (Exception e)
            {
                LogException(e,
                    "Mergebot configuration '{0}' cannot be deleted",
                    mergebotName);
            }
        }

        /// <summary>
        /// For a missing property, logs the file and property name, sets token to null and returns
        /// false, which makes LoadMergebot return null.
        /// </summary>
        private static bool TryReadMergeBotConfigToken(
            string property, Dictionary<string, JToken> dict,
            string configFile, out JToken token)
        {
            if (dict.TryGetValue(property, out token))
                return true;

            mLog.DebugFormat("Mergebot configuration {0} must have a '{1}' property",
                configFile,
                property);
            token = null;
            return false;
        }

        private static void EnsureDirectoryExists(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
                return;

            Directory.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Logs the formatted message with the exception text at error level, and the stack trace
        /// only at debug level.
        /// </summary>
        private static void LogException(Exception ex, string message, params object[] formatArgs)
        {
            mLog.ErrorFormat("{0}: {1}",
                string.Format(message, formatArgs),
                ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}",
                Environment.NewLine,
                ex.StackTrace);
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
