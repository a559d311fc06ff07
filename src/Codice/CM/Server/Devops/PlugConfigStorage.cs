/*
 * Reads, writes and deletes plug start configurations stored as one JSON file per plug in a start
 * folder under the devops storage path. Loading copies each file's properties into a
 * case-insensitive map and requires name, plug, apikey, start, type and configuration. It returns
 * null with a log entry when a file lacks one, fails to parse, or declares a Mergebot type, so a
 * bad file is left out rather than failing the whole list. Saving writes the same property names
 * back, with start as "yes" or "no" and configuration as a nested object.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    public static class PlugConfigStorage
    {
        /// <summary>
        /// A missing folder gives an empty list. Every file in the folder is tried whatever its
        /// extension, and files that do not load are simply left out.
        /// </summary>
        public static List<PlugConfig> LoadAllPlugs(string devopsStoragePath)
        {
            string startFolder = Path.Combine(
                devopsStoragePath, "config", "plugs", "start");

            if (!Directory.Exists(startFolder))
                return new List<PlugConfig>(0);

            string[] configFilePaths = Directory.GetFiles(startFolder);

            List<PlugConfig> plugConfigurations = new List<PlugConfig>();
            foreach (string configFilePath in configFilePaths)
            {
                PlugConfig plugConfiguration = LoadPlug(configFilePath);
                if (plugConfiguration != null)
                    plugConfigurations.Add(plugConfiguration);
            }

            return plugConfigurations;
        }

        /// <summary>
        /// Any exception from reading, parsing or converting a value is caught and logged, so
        /// callers only ever receive a PlugConfig or null.
        /// </summary>
        public static PlugConfig LoadPlug(string configFile)
        {
            try
            {
                PlugConfig plugConfig = new PlugConfig();

                // JObject.Parse throws for text that is not a JSON object, and the catch below
                // turns that into a null result.
                JObject plugData = JObject.Parse(File.ReadAllText(configFile));

                if (plugData == null)
                    return null;

                // Copying into an OrdinalIgnoreCase dictionary lets "Name", "NAME" and "name" all
                // match. If a file repeats a key in different cases, the later one wins.
                var plugDataWithIgnoreCaseComparer = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

                foreach (var entry in plugData)
                {
                    plugDataWithIgnoreCaseComparer[entry.Key] = entry.Value;
                }

                if (!TryReadPlugConfigToken("name", plugDataWithIgnoreCaseComparer, configFile, out JToken token))
                {
                    return null;
                }
                plugConfig.Name = token.Value<string>();

                if (!TryReadPlugConfigToken("plug", plugDataWithIgnoreCaseComparer, configFile, out token))
                {
                    return null;
                }
                plugConfig.Plug = token.Value<string>();

                if (!TryReadPlugConfigToken("apikey", plugDataWithIgnoreCaseComparer, configFile, out token))
                {
                    return null;
                }
                plugConfig.ApiKey = token.Value<string>();

                if (!TryReadPlugConfigToken("start", plugDataWithIgnoreCaseComparer, configFile, out token))
                {
                    return null;
                }
                // SavePlug writes this field as "yes" or "no", and ReadBooleanConfigFieldFromJson
                // turns the token back into a bool.
                plugConfig.Start = ReadBooleanConfigFieldFromJson.Read(token);

                if (!TryReadPlugConfigToken("type", plugDataWithIgnoreCaseComparer, configFile, out token))
                {
                    return null;
                }
                plugConfig.Type = ReadPlugType(token);

                if (!TryReadPlugConfigToken("configuration", plugDataWithIgnoreCaseComparer, configFile, out token))
                {
                    return null;
                }
                // The configuration token is kept as JSON text. SavePlug parses it back with
                // JObject.Parse, so it must be a JSON object for a later save to succeed.
                plugConfig.Configuration = token.ToString();

                return plugConfig;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Plug configuration {0} cannot be read. Error:{1}",
                    configFile, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, including a Configuration that is not a JSON object.
        /// The file name comes only from the plug name, so saving a plug under an existing name
        /// rewrites that file.
        /// </summary>
        public static void SavePlug(
            string devopsStoragePath, PlugConfig config)
        {
            string startFolder = DevopsStoragePath.GetConfigPlugsStartFolder(
                devopsStoragePath);

            try
            {
                EnsureDirectoryExists(startFolder);

                JObject configJSON = new JObject();
                configJSON.Add(new JProperty("name", config.Name));
                configJSON.Add(new JProperty("plug", config.Plug));
                configJSON.Add(new JProperty("apikey", config.ApiKey));
                configJSON.Add(new JProperty("start", config.Start ? "yes" : "no"));
                configJSON.Add(new JProperty("type", config.Type.ToString()));
                configJSON.Add(new JProperty("configuration", JObject.Parse(config.Configuration)));

                string filePath = Path.Combine(
                    startFolder,
                    DevopsStoragePath.GetPlugConfigFileNameFromName(config.Name));

                File.WriteAllText(filePath, configJSON.ToString());
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Plug configuration '{0}' cannot be written. Error {1}",
                    config.Name, ex.Message);
            }
        }

        /// <summary>
        /// Each file is loaded, and only the first whose stored Name equals plugName is deleted.
        /// That comparison is case-sensitive, unlike the property-key lookup. A missing folder
        /// makes GetFiles throw, and the catch logs it.
        /// </summary>
        public static void DeletePlug(string devopsStoragePath, string plugName)
        {
            string startFolder = DevopsStoragePath.GetConfigPlugsStartFolder(
                devopsStoragePath);

            try
            {
                string[] configFilePaths = Directory.GetFiles(startFolder);
                foreach (string configFilePath in configFilePaths)
                {
                    PlugConfig plugConfiguration = LoadPlug(configFilePath);
                    if (plugConfiguration == null)
                        continue;
                    if (plugConfiguration.Name != plugName)
                        continue;

                    File.Delete(configFilePath);
                    break;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Plug configuration '{0}' cannot be deleted. Error: {1}",
                    plugName, ex.Message);
            }
        }

        /// <summary>
        /// Accepts only a JSON string that ClientTypeParser recognizes and that is not Mergebot. A
        /// number or an unknown name throws NotSupportedException, and LoadPlug turns that into a
        /// null result.
        /// </summary>
        private static PlugType ReadPlugType(JToken token)
        {
            if (token.Type != JTokenType.String)
            {
                throw new NotSupportedException(
                    string.Format("Value {0} is not supported as plug type", token.ToString()));
            }

            string plugType = token.Value<string>();
            if (ClientTypeParser.TryParse(plugType, out PlugType result))
            {
                // We don't want to allow deserializing a mergebot type here to switch
                // a git conv plug to a mergebot for example.
                if (result != PlugType.Mergebot)
                {
                    return result;
                }
            }

            throw new NotSupportedException(
                    string.Format("Value {0} is not supported as plug type", plugType));
        }

        /// <summary>
        /// The dictionary's comparer makes the property lookup case-insensitive. A miss is logged
        /// only at debug level, so rejected files appear in the log only when debug output is
        /// enabled.
        /// </summary>
        private static bool TryReadPlugConfigToken(
            string property,
            Dictionary<string, JToken> dict,
            string configFile,
            out JToken token)
        {
            if (dict.TryGetValue(property, out token))
            {
                return true;
            }
            mLog.DebugFormat(
                    "Plug configuration {0} must have a '{1}' property",
                    configFile, property);
            token = null;
            return false;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static void EnsureDirectoryExists(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
                return;

            Directory.CreateDirectory(directoryPath);
        }

        private static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
