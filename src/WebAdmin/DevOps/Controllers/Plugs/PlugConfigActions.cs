/*
 * Saves, edits, deletes and checks plug configurations in devops storage, and wraps each public
 * operation in a try block that logs the failure with the plug's name and rethrows it. New plugs
 * take their type from the matching plug definition, and their API key is written to the org's key
 * storage before the configuration is saved. Edits and deletes first ask the plug service which
 * plugs are running and stop a running one before changing storage. Edits then start it again
 * under the new name. PlugConfigBuilder turns either a UI model or raw JSON into the PlugConfig
 * that is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    static class PlugConfigActions
    {
        internal static void SaveNew(
            uint orgId,
            string plugTypeName,
            PlugConfigModel model,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            try
            {
                DoSaveNew(orgId, plugTypeName, model,
                    apiKeyStorage, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex, "Could not save and start new plug '{0}'",
                    model.DisplayName);
                // A bare throw keeps the original stack trace, so callers still see the failure
                // after it is logged.
                throw;
            }
        }

        /// <summary>
        /// Definitions are read from devopsStoragePath, but the configuration is saved under
        /// plugsStoragePath, which may be a different folder.
        /// </summary>
        internal static void SaveNew(
            uint orgId,
            string plugTypeName,
            string displayName,
            string apiKey,
            bool start,
            JObject configuration,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath,
            string plugsStoragePath)
        {
            try
            {
                List<PlugDefinition> availablePlugs =
                    PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath);

                PlugConfig plug = PlugConfigBuilder.Build(
                    plugTypeName, displayName, apiKey, start,
                    GetTypeFromDefinition(plugTypeName, availablePlugs),
                    configuration);

                // The key is written before the configuration is saved, so a failing SavePlug
                // leaves the key already stored.
                apiKeyStorage.Conn.Write(orgId, apiKey);
                PlugConfigStorage.SavePlug(
                    plugsStoragePath, plug);
            }
            catch (Exception ex)
            {
                LogException(ex, "Could not save and start new plug '{0}'",
                    displayName);
                throw;
            }
        }

        internal static void SaveExisting(
            uint orgId,
            string oldName,
            PlugConfigModel model,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            try
            {
                DoSaveExisting(orgId, oldName, model, apiKeyStorage, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex, "Could not save and start existing mergebot '{0}'",
                    model.DisplayName);
                throw;
            }
        }

        /// <summary>
        /// Keeps the old plug's type name, API key, start flag and type; only the display name and
        /// the configuration come from the caller.
        /// </summary>
        internal static void SaveExisting(
            uint orgId,
            string oldName,
            string displayName,
            JObject configuration,
            string devopsStoragePath)
        {
            try
            {
                List<string> runningPlugs = DevopsPlugService.Get().GetRunningPlugs(orgId);
                // Checked before anything changes, so a running plug is stopped before its file is
                // rewritten and started again afterwards; a stopped plug stays stopped.
                bool wasStarted = runningPlugs.Contains(oldName);

                PlugConfig oldPlug = FindPlugConfig.Find(oldName, PlugConfigStorage.LoadAllPlugs(devopsStoragePath));

                if (wasStarted)
                    Plug.Stop(orgId, oldPlug.Name);

                PlugConfig newPlug = PlugConfigBuilder.Build(
                    oldPlug.Plug, displayName, oldPlug.ApiKey, oldPlug.Start, oldPlug.Type, configuration);

                PlugConfigStorage.SavePlug(
                    devopsStoragePath, newPlug);

                // The builder sets Name from the display name, so a new display name is a rename:
                // the new entry is saved first, then the old one is deleted. Example: editing "ci"
                // to "ci-main" saves "ci-main" and then deletes "ci".
                if (oldName != newPlug.Name)
                    PlugConfigStorage.DeletePlug(
                        devopsStoragePath, oldPlug.Name);

                // Started under the new name, because after a rename the old name is no longer in
                // storage.
                if (wasStarted)
                    Plug.Start(orgId, newPlug.Name);
            }
            catch (Exception ex)
            {
                LogException(ex, "Could not save and start existing mergebot '{0}'",
                    displayName);
                throw;
            }
        }


        internal static void Delete(uint orgId, string name, string devopsStoragePath)
        {
            try
            {
                DoDelete(orgId, name, devopsStoragePath);
            }
            catch (Exception ex)
            {
                LogException(ex, "Could not stop and delete existing plug '{0}'",
                    name);
                throw;
            }
        }

        /// <summary>
        /// Scans every stored configuration and compares names with exact, case-sensitive equality.
        /// </summary>
        internal static bool Exists(string plugName, string devopsStoragePath)
        {
            return PlugConfigStorage.LoadAllPlugs(
                 devopsStoragePath).Any(m => m.Name == plugName);
        }

        static void DoSaveNew(
            uint orgId,
            string plugTypeName,
            PlugConfigModel model,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            List<PlugDefinition> availablePlugs = PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath);

            PlugConfig plug = PlugConfigBuilder.Build(
                plugTypeName, GetTypeFromDefinition(plugTypeName, availablePlugs), model);

            apiKeyStorage.Conn.Write(orgId, model.ApiKey);
            PlugConfigStorage.SavePlug(
                devopsStoragePath, plug);
        }

        static void DoSaveExisting(
            uint orgId,
            string oldName,
            PlugConfigModel model,
            ApiKeyStorage apiKeyStorage,
            string devopsStoragePath)
        {
            List<string> runningPlugs = DevopsPlugService.Get().GetRunningPlugs(orgId);
            bool wasStarted = runningPlugs.Contains(oldName);

            PlugConfig oldPlug = FindPlugConfig.Find(oldName, PlugConfigStorage.LoadAllPlugs(devopsStoragePath));

            if (wasStarted)
                Plug.Stop(orgId, oldPlug.Name);

            PlugConfig newPlug = PlugConfigBuilder.Build(
                oldPlug.Plug, oldPlug.Type, model);

            // Unlike new plugs, the key is written only when it is not already stored for this
            // org.
            if (!apiKeyStorage.Conn.Exists(orgId, model.ApiKey))
                apiKeyStorage.Conn.Write(orgId, model.ApiKey);

            PlugConfigStorage.SavePlug(
                    devopsStoragePath, newPlug);

            if (oldName != newPlug.Name)
                PlugConfigStorage.DeletePlug(
                    devopsStoragePath, oldPlug.Name);

            if (wasStarted)
                Plug.Start(orgId, newPlug.Name);
        }

        /// <summary>
        /// Takes the first definition whose name equals the type name; with no match it throws, and
        /// the public callers log that exception and rethrow it.
        /// </summary>
        static PlugType GetTypeFromDefinition(
            string plugTypeName, List<PlugDefinition> availablePlugs)
        {
            PlugDefinition plugDefinition = availablePlugs.FirstOrDefault(
                p => p.Name == plugTypeName);
            if (plugDefinition == null)
                throw new Exception(
                    string.Format("Impossible to find the PlugType for '{0}'.",
                    plugTypeName));
            return plugDefinition.Type;
        }

        static void DoDelete(uint orgId, string name, string devopsStoragePath)
        {
            List<string> runningPlugs = DevopsPlugService.Get().GetRunningPlugs(orgId);
            bool wasStarted = runningPlugs.Contains(name);

            // Only a running plug is stopped; a stopped one is just removed from storage.
            if (wasStarted)
                Plug.Stop(orgId, name);

            PlugConfigStorage.DeletePlug(
                devopsStoragePath, name);
        }

        /// <summary>
        /// The error line holds the formatted message plus the exception message, and the stack
        /// trace goes only to debug level. Example: name "x" gives "Could not stop and delete
        /// existing plug 'x': " followed by the exception message.
        /// </summary>
        static void LogException(Exception ex, string formatMsg, params object[] args)
        {
            mLog.ErrorFormat("{0}: {1}",
                string.Format(formatMsg, args), ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
        }

        static readonly ILog mLog = LogManager.GetLogger("plugconfigactions");
    }

    class PlugConfigBuilder
    {
        /// <summary>
        /// Converts the model's UI configuration fields to a JSON object through the config UI
        /// pipeline, then delegates to the overload below.
        /// </summary>
        internal static PlugConfig Build(string plugTypeName, PlugType plugType, PlugConfigModel model)
        {
            var jsonConfig = WebAdmin.WebApi.Controllers.ConfigUi.JsonConfig.BuildJsonObject(
                WebAdmin.WebApi.Controllers.ConfigUi.ConfigBuilder.BuildFromUIResult(
                        WebAdmin.WebApi.Controllers.ConfigUi.MergebotConfigUIResult.Build(model.ConfigurationFields)));

            return Build(plugTypeName, model.DisplayName, model.ApiKey, model.StartAutomatically, plugType, jsonConfig);
        }

        internal static PlugConfig Build(string plugTypeName, string displayName, string apiKey,
            bool start, PlugType plugType, JObject jsonConfig)
        {
            // Name comes from the display name and Plug holds the type name. The JSON is stored as
            // the string that JObject.ToString produces, which is indented.
            return new PlugConfig()
            {
                Name = displayName,
                ApiKey = apiKey,
                Start = start,
                Plug = plugTypeName,
                Type = plugType,
                Configuration = jsonConfig.ToString()
            };
        }
    }
}
