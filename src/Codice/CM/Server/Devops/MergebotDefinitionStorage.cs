/*
 * Stores each mergebot plug definition as its own JSON file in the storage's available-mergebots
 * folder and reads them back through MergebotDefinitionJson. Saving and loading both accept only
 * definitions whose Type is PlugType.Mergebot. Other types are logged at debug level and dropped
 * rather than raised. Loading is forgiving: a missing file, a failed parse or a wrong type gives
 * null, and the bulk loaders skip such files. LoadAllMergebots returns definitions grouped so that
 * trunk-style bots come first and the conflicts bot comes last.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;


namespace Codice.CM.Server.Devops
{
    public static class MergebotDefinitionStorage
    {
        public static void SaveMergebot(
            PlugDefinition mergebot,
            string definitionFilePath)
        {
            // A non-mergebot definition would be rejected by LoadMergebot anyway, so it is not
            // written, and the caller gets no error.
            if (mergebot.Type != PlugType.Mergebot)
            {
                mLog.DebugFormat("Not valid mergebot definition '{0}'. The type {1} is not valid.",
                    mergebot.Name, mergebot.Type.ToString());
                return;
            }

            // The folder is created outside the try block, so a failure to create it reaches the
            // caller, while serialization and write failures below are only logged.
            if (!Directory.Exists(Path.GetDirectoryName(definitionFilePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(definitionFilePath));

            try
            {
                string asjson = MergebotDefinitionJson.Serialize(mergebot);
                File.WriteAllText(definitionFilePath, asjson);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Mergebot definition [{0}] cannot be serialized to file [{1}]. Error:{2}",
                    mergebot.Name, definitionFilePath, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        public static void DeleteMergebot(string definitionFilePath)
        {
            if (!File.Exists(definitionFilePath))
                return;

            File.Delete(definitionFilePath);
        }

        public static List<PlugDefinition> LoadAllMergebots(string devopsStoragePath)
        {
            string mergebotsPath = DevopsStoragePath.GetConfigMergebotsAvailableFolder(
                devopsStoragePath);

            // A storage with no mergebots folder yields an empty list instead of an error.
            if (!Directory.Exists(mergebotsPath))
                return new List<PlugDefinition>(0);

            string[] storedMergebots = Directory.GetFiles(mergebotsPath);
            var result = new List<PlugDefinition>();

            // put trunk mergebots before conflicts mergebots
            var conflictsMergebots = new List<PlugDefinition>();
            var trunkMergebots = new List<PlugDefinition>();
            var otherMergebots = new List<PlugDefinition>();

            // Files for which LoadMergebot returns null are skipped. Within each group, the order
            // is the one Directory.GetFiles returned.
            foreach (var storedMergebot in storedMergebots)
            {
                var loadedMergebot = LoadMergebot(storedMergebot);
                if (loadedMergebot == null) continue;

                if (IsTrunkBot(loadedMergebot.Name))
                {
                    trunkMergebots.Add(loadedMergebot);
                    continue;
                }

                if (IsConflictsBot(loadedMergebot.Name))
                {
                    conflictsMergebots.Add(loadedMergebot);
                    continue;
                }

                otherMergebots.Add(loadedMergebot);
            }

            // The final order is trunk bots, then any other bots, then conflicts bots.
            result.AddRange(trunkMergebots);
            result.AddRange(otherMergebots);
            result.AddRange(conflictsMergebots);

            return result;
        }

        public static PlugDefinition LoadMergebot(string definitionFilePath)
        {
            if (!File.Exists(definitionFilePath))
                return null;

            try
            {
                // Any exception from reading or parsing is caught below, so callers only ever see
                // null for an unusable file.
                PlugDefinition mergebot = MergebotDefinitionJson.Deserialize(definitionFilePath);

                if (mergebot.Type == PlugType.Mergebot)
                    return mergebot;

                mLog.DebugFormat("Not valid mergebot definition '{0}' ('{1}'). The type {2} is not valid.",
                    mergebot.Name, definitionFilePath, mergebot.Type.ToString());
                return null;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Mergebot definition file [{0}] cannot be loaded. Error:{1}",
                    definitionFilePath, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        public static string FindDefinitionFilePath(
            string devopsStoragePath,
            string mergebotName)
        {
            // Unlike LoadAllMergebots, this has no folder existence check, so a missing folder
            // surfaces as the exception from Directory.GetFiles.
            string[] storedMergebots = Directory.GetFiles(
                DevopsStoragePath.GetConfigMergebotsAvailableFolder(
                    devopsStoragePath));

            foreach (var storedMergebot in storedMergebots)
            {
                var loadedMergebot = LoadMergebot(storedMergebot);

                if (loadedMergebot == null)
                    continue;

                // Matching uses the Name stored inside the definition with exact, case-sensitive
                // comparison, not the file name, and the first match in listing order wins.
                if (loadedMergebot.Name != mergebotName)
                    continue;

                return storedMergebot;
            }

            return null;
        }

        public static string GetDefinitionFilePath(
            string devopsStoragePath,
            string mergebotName)
        {
            // For a mergebot named "trunk" this gives "<available folder>/trunk.definition.conf";
            // nothing here checks whether the file exists.
            return Path.Combine(
                DevopsStoragePath.GetConfigMergebotsAvailableFolder(devopsStoragePath),
                mergebotName + ".definition.conf");
        }

        static bool IsTrunkBot(string name)
        {
            // Example: " TrunkBot-Main " becomes "trunkbot-main", which starts with "trunk" and
            // contains "bot", so it is a trunk bot. A bare "trunk" is not.
            name = name.ToLowerInvariant().Trim();
            return name.StartsWith("trunk") && name.Contains("bot");
        }

        static bool IsConflictsBot(string name)
        {
            // Only an exact "conflictsbot" after lowering and trimming matches, so "conflictsbot2"
            // falls into the other group.
            return name.ToLowerInvariant().Trim().Equals("conflictsbot");
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
