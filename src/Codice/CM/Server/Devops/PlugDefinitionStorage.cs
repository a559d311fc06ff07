/*
 * Manages plug definition files, serialized through PlugDefinitionJson, in an available folder
 * under the devops storage path. Definitions of type Mergebot are refused on both save and load,
 * so this storage only yields other plug types. Loading returns null for missing, unreadable or
 * refused files, and the listing and lookup methods skip those nulls.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public static class PlugDefinitionStorage
    {
        /// <summary>
        /// A Mergebot definition is logged and not written. The directory is created outside the
        /// try, so a failure there reaches the caller, while serialization and write errors are
        /// only logged.
        /// </summary>
        public static void SavePlug(PlugDefinition plug, string definitionFilePath)
        {
            if (plug.Type == PlugType.Mergebot)
            {
                mLog.DebugFormat(
                    "Invalid plug definition for '{0}'. Type '{1}' is not valid.",
                    plug.Name, plug.Type.ToString());
                return;
            }

            if (!Directory.Exists(Path.GetDirectoryName(definitionFilePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(definitionFilePath));

            try
            {
                string serializedDefinition = PlugDefinitionJson.Serialize(plug);
                File.WriteAllText(definitionFilePath, serializedDefinition);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Plug definition [{0}] cannot be serialized to file [{1}]. " +
                    "Error:{2}",
                    plug.Name, definitionFilePath, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Deleting a file that does not exist does nothing.
        /// </summary>
        public static void DeletePlug(string definitionFilePath)
        {
            if (!File.Exists(definitionFilePath))
                return;

            File.Delete(definitionFilePath);
        }

        /// <summary>
        /// Every file in the folder is tried regardless of extension, and files that fail to load
        /// or hold a Mergebot type are left out.
        /// </summary>
        public static List<PlugDefinition> LoadAllPlugs(string devopsStoragePath)
        {
            string availableGitPlugsFolder = Path.Combine(
                devopsStoragePath, "config", "plugs", "available");

            if (!Directory.Exists(availableGitPlugsFolder))
                return new List<PlugDefinition>(0);

            string[] configFilePaths = Directory.GetFiles(availableGitPlugsFolder);

            List<PlugDefinition> plugDefinitions = new List<PlugDefinition>();
            foreach (string configFilePath in configFilePaths)
            {
                PlugDefinition plugDefinition = LoadPlug(configFilePath);
                if (plugDefinition != null)
                    plugDefinitions.Add(plugDefinition);
            }

            return plugDefinitions;
        }

        /// <summary>
        /// Returns null instead of throwing when the file is missing, cannot be deserialized, or
        /// holds a Mergebot type; these cases are logged at debug level only.
        /// </summary>
        public static PlugDefinition LoadPlug(string definitionFilePath)
        {
            if (!File.Exists(definitionFilePath))
            {
                return null;
            }

            try
            {
                PlugDefinition result = PlugDefinitionJson.Deserialize(definitionFilePath);

                if (result.Type == PlugType.Mergebot)
                {
                    mLog.DebugFormat(
                        "Invalid plug definition '{0}' ('{1}'). " +
                        "Type '{2}' is not a valid plug type.",
                        result.Name, definitionFilePath, result.Type.ToString());
                    return null;
                }

                return result;
            }
            catch (Exception e)
            {
                mLog.DebugFormat("Plug definition {0} cannot be read: {1}",
                    definitionFilePath, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Matches on the Name stored inside each file, case-sensitively, not on the file name, so
        /// it also finds files whose names do not follow GetDefinitionFilePath. It returns null
        /// when nothing matches, and a missing folder makes Directory.GetFiles throw.
        /// </summary>
        public static string FindDefinitionFilePath(string devopsStoragePath, string plugName)
        {
            string availablePlugsFolder = DevopsStoragePath.GetConfigPlugsAvailableFolder(
                devopsStoragePath);

            string[] configFilePaths = Directory.GetFiles(availablePlugsFolder);
            foreach (string configFilePath in configFilePaths)
            {
                PlugDefinition plugDefinition = LoadPlug(configFilePath);
                if (plugDefinition == null)
                    continue;
                if (plugDefinition.Name != plugName)
                    continue;

                return configFilePath;
            }

            return null;
        }

        /// <summary>
        /// The path is built from the name alone and the file need not exist: "mybot" gives
        /// mybot.definition.conf in the available folder.
        /// </summary>
        public static string GetDefinitionFilePath(
            string devopsStoragePath, string plugName)
        {
            string availablePlugsFolder = DevopsStoragePath.GetConfigPlugsAvailableFolder(
                devopsStoragePath);

            return Path.Combine(availablePlugsFolder,
                plugName + PluginDefinitionExtension);
        }

        const string PluginDefinitionExtension = ".definition.conf";

        private static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
