/*
 * Saves, updates and deletes stored mergebot configurations, stopping a running mergebot around an
 * edit and starting any plugs its configuration selects. There are two entry families: overloads
 * that take a MergebotConfigModel from the UI form, and overloads that take a JObject and also
 * record a feature-use event. Each public action runs its work inside a try/catch that logs the
 * message and stack trace and then rethrows. New configurations get a freshly generated connection
 * API key, while edits keep the old type and key. A rename saves under the new name first and
 * deletes the old entry afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Models;

using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class MergebotConfigActions
    {
        /// <summary>
        /// Model-based creation: DoSaveNew does the work, and failures are logged under the model's
        /// DisplayName before being rethrown.
        /// </summary>
        internal static void SaveNew(
            uint orgId,
            string mergebotType,
            MergebotConfigModel configModel,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            try
            {
                DoSaveNew(orgId, mergebotType, configModel, apiKeyStorage, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start new mergebot '{0}'",
                    configModel.DisplayName);

                // Rethrowing with a bare throw keeps the original stack trace, so callers still
                // see the failure after it has been logged.
                throw;
            }
        }

        /// <summary>
        /// JObject-based creation: generates the key, builds and saves the config, optionally
        /// starts plugs and the mergebot, then records a "save new mergebot config" event.
        /// </summary>
        internal static void SaveNew(
            string organization,
            uint orgId,
            string name,
            string description,
            string type,
            ApiKeyStorage apiKeyStorage,
            string mergebotsPath,
            JObject configuration,
            bool bStart,
            SEID user)
        {
            try
            {
                // The key is written to key storage before the configuration is built, so it is
                // already stored if a later step throws.
                string connApiKey = GenerateAndSaveConnApiKey(orgId, apiKeyStorage);

                MergebotConfig mergebotConfig = MergebotConfigBuilder.Build(
                    name,
                    description,
                    type,
                    configuration,
                    connApiKey);

                MergebotConfigStorage.SaveMergebot(mergebotsPath, mergebotConfig);

                // Plugs are started before the mergebot, so the plugs the bot's configuration
                // selects are already running when it starts.
                if (bStart)
                {
                    StartConfiguredPlugs(orgId, configuration);

                    Mergebot.Start(orgId, name);
                }

                // The type is lower-cased and has its spaces removed, so "Trunk Bot" is reported
                // as "type=trunkbot" and a null type as "type=".
                string displayTypeName = type == null ? string.Empty : type.ToLower().Replace(" ", "");
                string eventDetails = string.Format("type={0}",
                    displayTypeName);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organization,
                    user,
                   "save new mergebot config",
                    eventDetails);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start new mergebot '{0}'",
                    name);

                throw;
            }
        }

        /// <summary>
        /// Generates a connection key for the organization and writes it to the Conn store, and the
        /// same value goes into the mergebot config.
        /// </summary>
        static string GenerateAndSaveConnApiKey(uint orgId, ApiKeyStorage apiKeyStorage)
        {
            string connApiKey = WebApi.Controllers.Authentication.GenerateApiKey.Generate(orgId, apiKeyStorage);

            apiKeyStorage.Conn.Write(orgId, connApiKey);

            return connApiKey;
        }

        /// <summary>
        /// Model-based update: DoSaveExisting does the work, and failures are logged under the new
        /// DisplayName.
        /// </summary>
        internal static void SaveExisting(
            uint orgId,
            string oldName,
            MergebotConfigModel configModel,
            string devopsStoragePath)
        {
            try
            {
                DoSaveExisting(orgId, oldName, configModel, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start existing mergebot '{0}'",
                    configModel.DisplayName);

                throw;
            }
        }

        /// <summary>
        /// JObject-based update: stops the bot if it is running, rebuilds the config with the old
        /// type and key, saves it, handles a rename, records the event and restarts the bot only if
        /// it was running before.
        /// </summary>
        internal static void SaveExisting(
            string organization,
            uint orgId,
            string oldName,
            string newName,
            string newDescription,
            JObject configuration,
            string devopsStoragePath,
            SEID user)
        {
            try
            {
                MergebotConfig oldMergebotConfig = FindMergebotConfig.Find(
                    oldName,
                    MergebotConfigStorage.LoadAllMergebots(devopsStoragePath));

                // Running state is captured before the stop, because after the stop it can no
                // longer tell whether the bot must be restarted.
                bool bMergebotIsRunning = IsRunningMergebot(orgId, oldName);
                if (bMergebotIsRunning)
                {
                    Mergebot.Stop(orgId, oldMergebotConfig.Name);
                }

                // The comparison is exact and case-sensitive. For a trunkbot,
                // KeepBotUserFromOldConfigForTrunkBot.Keep is called with the new JObject and the
                // old stored configuration before the new config is built.
                if (oldMergebotConfig.Type == "trunkbot")
                {
                    KeepBotUserFromOldConfigForTrunkBot.Keep(configuration, oldMergebotConfig.Configuration);
                }

                // Type and ApiKey come from the stored config, so an edit cannot change the bot's
                // type or connection key.
                MergebotConfig mergebotConfig = MergebotConfigBuilder.Build(
                    newName,
                    newDescription,
                    oldMergebotConfig.Type,
                    configuration,
                    oldMergebotConfig.ApiKey);

                MergebotConfigStorage.SaveMergebot(devopsStoragePath, mergebotConfig);

                // The comparison is ordinal, so a case-only change such as "Bot" to "bot" also
                // counts as a rename and removes the old-named entry.
                if (oldName != mergebotConfig.Name)
                {
                    MergebotConfigStorage.DeleteMergebot(devopsStoragePath, oldMergebotConfig.Name);
                }

                string displayTypeName = oldMergebotConfig.Type == null ? string.Empty :
                oldMergebotConfig.Type.ToLower().Replace(" ", "");
                string eventDetails = string.Format("type={0}",
                    displayTypeName);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organization,
                    user,
                    "update mergebot config",
                    eventDetails);

                // A bot that was stopped before the edit stays stopped. Its plugs are also not
                // started here.
                if (!bMergebotIsRunning)
                {
                    return;
                }

                StartConfiguredPlugs(orgId, configuration);

                Mergebot.Start(orgId, mergebotConfig.Name);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not save and start existing mergebot '{0}'",
                    oldName);

                throw;
            }
        }

        /// <summary>
        /// The delete event is recorded only when the delete did not throw.
        /// </summary>
        internal static void Delete(string organization, uint orgId, string name, string devopsStoragePath, SEID user)
        {
            Delete(orgId, name, devopsStoragePath);

            TrackEvent.TrackPlasticFeatureUseEvent(
                organization,
                user,
                "delete mergebot config",
                string.Empty);
        }

        /// <summary>
        /// Failures are logged with the mergebot name and rethrown.
        /// </summary>
        internal static void Delete(uint orgId, string name, string devopsStoragePath)
        {
            try
            {
                DoDelete(orgId, name, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not stop and delete existing mergebot '{0}'",
                    name);

                throw;
            }
        }

        /// <summary>
        /// Rebuilds the edit model with an empty API-key list, only to read which plugs it selects.
        /// Errors are logged and swallowed, not rethrown.
        /// </summary>
        internal static void StartAllConfiguredPlugs(uint orgId, string mergebotName)
        {
            try
            {
                MergebotConfigModel model = MergebotConfigModelBuilder.BuildForEdition(
                    orgId, mergebotName, new List<UserApiKey>());

                StartConfiguredPlugs(orgId, model);
            }
            catch (Exception ex)
            {
                LogException(ex,
                    "Could not start configured plugs for mergebot '{0}'",
                    mergebotName);
            }
        }

        /// <summary>
        /// Loads every stored config on each call and matches names exactly with ordinal
        /// comparison.
        /// </summary>
        internal static bool Exists(string mergebotName, string devopsStoragePath)
        {
            return MergebotConfigStorage.
                LoadAllMergebots(devopsStoragePath).
                Any(m => m.Name == mergebotName);
        }

        /// <summary>
        /// Saves the new config and starts its plugs, but does not start the mergebot itself.
        /// </summary>
        static void DoSaveNew(
            uint orgId,
            string mergebotType,
            MergebotConfigModel configModel,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            string connApiKey = GenerateAndSaveConnApiKey(orgId, apiKeyStorage);

            MergebotConfig mergebotConfig = MergebotConfigBuilder.Build(
                mergebotType,
                configModel,
                connApiKey);

            MergebotConfigStorage.SaveMergebot(devopsStoragePath, mergebotConfig);

            StartConfiguredPlugs(orgId, configModel);
        }

        /// <summary>
        /// Same sequence as the JObject update, but without the trunkbot user step and without
        /// event tracking.
        /// </summary>
        static void DoSaveExisting(
            uint orgId,
            string oldName,
            MergebotConfigModel configModel,
            string devopsStoragePath)
        {
            MergebotConfig oldMergebotConfig = FindMergebotConfig.Find(
                oldName,
                MergebotConfigStorage.LoadAllMergebots(devopsStoragePath));

            bool bMergebotIsRunning = IsRunningMergebot(orgId, oldName);
            if (bMergebotIsRunning)
            {
                Mergebot.Stop(orgId, oldMergebotConfig.Name);
            }

            MergebotConfig mergebotConfig = MergebotConfigBuilder.Build(
                oldMergebotConfig.Type,
                configModel,
                oldMergebotConfig.ApiKey);

            MergebotConfigStorage.SaveMergebot(devopsStoragePath, mergebotConfig);

            if (oldName != mergebotConfig.Name)
            {
                MergebotConfigStorage.DeleteMergebot(devopsStoragePath, oldMergebotConfig.Name);
            }

            if (!bMergebotIsRunning)
            {
                return;
            }

            StartConfiguredPlugs(orgId, configModel);

            Mergebot.Start(orgId, mergebotConfig.Name);
        }

        /// <summary>
        /// A running bot is stopped before its stored config is removed.
        /// </summary>
        static void DoDelete(uint orgId, string name, string devopsStoragePath)
        {
            if (IsRunningMergebot(orgId, name))
            {
                Mergebot.Stop(orgId, name);
            }

            MergebotConfigStorage.DeleteMergebot(devopsStoragePath, name);
        }

        /// <summary>
        /// Takes one snapshot of the running plugs, then starts each configured plug that is not in
        /// it. Plugs are read from the model's UI elements.
        /// </summary>
        static void StartConfiguredPlugs(uint orgId, MergebotConfigModel config)
        {
            IDevopsPlugService plugService = DevopsPlugService.Get();

            List<string> runningPlugs = plugService.GetRunningPlugs(orgId);

            List<string> configuredPlugsNames = MergebotConfigModelFinder.
                FindConfiguredPlugs(config.ConfigurationFields);

            foreach (string plugName in configuredPlugsNames)
            {
                if (!runningPlugs.Contains(plugName))
                {
                    plugService.StartPlug(orgId, plugName);
                }
            }
        }

        static bool IsRunningMergebot(uint orgId, string name)
        {
            return DevopsMergebotService.Get().GetRunningMergebots(orgId).Contains(name);
        }

        /// <summary>
        /// Same as the model overload, but plug names are read from top-level properties of the
        /// configuration JSON.
        /// </summary>
        static void StartConfiguredPlugs(uint orgId, JObject configuration)
        {
            IDevopsPlugService plugService = DevopsPlugService.Get();

            List<string> runningPlugs = plugService.GetRunningPlugs(orgId);

            List<string> configuredPlugsNames =
                MergebotConfigModelFinder.FindConfiguredPlugs(configuration);

            foreach (string plugName in configuredPlugsNames)
            {
                if (!runningPlugs.Contains(plugName))
                {
                    plugService.StartPlug(orgId, plugName);
                }
            }
        }

        /// <summary>
        /// Writes "&lt;formatted message&gt;: &lt;exception message&gt;" at error level. The stack
        /// trace goes to debug level only.
        /// </summary>
        static void LogException(Exception ex, string formatMsg, params object[] args)
        {
            mLog.ErrorFormat("{0}: {1}",
                string.Format(formatMsg, args), ex.Message);

            mLog.DebugFormat("StackTrace:{0}{1}",
                Environment.NewLine, ex.StackTrace);
        }

        /// <summary>
        /// Shared logger for every action in this class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("mergebotconfigactions");
    }
}
