/*
 * Rewrites the stored repository name inside mergebot configurations when a repository is renamed.
 * Update loads every stored mergebot, skips all but the trunkbot and conflictsbot types, and hands
 * each remaining one to UpdateMergebotConfig. That method parses the JSON configuration, replaces
 * a matching "repository" value and saves the bot back. Errors are logged, not thrown: a failed
 * load behaves like an empty list, and a failure on one bot leaves the others unaffected.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    static class UpdateRepositoryNameForMergebots
    {
        internal static void Update(
            string oldName,
            string newName,
            string devopsStoragePath)
        {
            List<MergebotConfig> mergebots = ReadMergebotConfigs(
                oldName, newName, devopsStoragePath);

            if (mergebots.Count == 0)
                return;

            foreach(MergebotConfig mergebot in mergebots)
            {
                // Only trunkbot and conflictsbot have a repository configuration.
                // So right now it doesn't make sense to check it for the rest of the bots.
                if (mergebot.Type != "trunkbot" && mergebot.Type != "conflictsbot")
                    continue;

                UpdateMergebotConfig(mergebot, oldName, newName, devopsStoragePath);
            }
        }

        static List<MergebotConfig> ReadMergebotConfigs(
            string oldName,
            string newName,
            string devopsStoragePath)
        {
            try
            {
                return MergebotConfigStorage.LoadAllMergebots(devopsStoragePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Failed to read the list of mergebots to update the repository from " +
                    "'{0}' to '{1}' (devops path: {2}). Error: {3}{4}{5}",
                    oldName, newName, devopsStoragePath, ex.Message,
                    Environment.NewLine, ex.StackTrace);

                // An empty list makes Update return without touching any bot.
                return new List<MergebotConfig>(0);
            }
        }

        static void UpdateMergebotConfig(
            MergebotConfig mergebotConfig,
            string oldName,
            string newName,
            string devopsStoragePath)
        {
            try
            {
                JObject bot_config = JObject.Parse(mergebotConfig.Configuration);

                // A missing "repository" key yields a null token, which is treated like an empty
                // value below.
                JToken repository_token = bot_config["repository"];
                string serialized_repository = repository_token != null ?
                    repository_token.Value<string>() :
                    null;

                // With no repository name there is nothing to rename, so the bot is not saved.
                if (string.IsNullOrEmpty(serialized_repository))
                    return;

                // The comparison ignores case, so a stored "Code" matches an oldName of "code" and
                // is rewritten to newName.
                if (!string.Equals(serialized_repository, oldName, StringComparison.OrdinalIgnoreCase))
                    return;

                bot_config["repository"] = newName;

                // The edited JSON is written back to the config object before saving, so
                // SaveMergebot persists the new name.
                mergebotConfig.Configuration = JsonConvert.SerializeObject(bot_config);

                MergebotConfigStorage.SaveMergebot(devopsStoragePath, mergebotConfig);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Failed to update the repository of the mergebot '{0}' config from " +
                    "'{1}' to '{2}' (devops path: {3}). Error: {4}{5}{6}",
                    mergebotConfig.Name, oldName, newName, devopsStoragePath,
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// One logger is shared by both error paths.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("UpdateRepositoryNameForMergebots");
    }
}
