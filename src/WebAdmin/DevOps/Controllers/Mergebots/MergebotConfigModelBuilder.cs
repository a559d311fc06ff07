/*
 * Builds the MergebotConfigModel shown in a mergebot's create or edit form. Creation picks a
 * mergebot definition by type and fills its template with only a default Plastic server entry.
 * Edition loads a saved config, finds the definition for its type and fills the template with the
 * stored JSON values. Both lists offer issue-tracker, CI and notifier plugs from the saved plug
 * configs, plus profile field names for the organization. The "Updated" builders rebuild a fresh
 * model and overlay values a user posted, so the form can be shown again with their input.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;

using WebAdmin.DevOps.Models;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Profile;
using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.DevOps.Controllers.ConfigUI;
using Codice.CM.Server;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public static class MergebotConfigModelBuilder
    {
        /// <summary>
        /// Returns null when no mergebot definitions are stored. IsRunning is always false for a
        /// new bot.
        /// </summary>
        public static MergebotConfigModel BuildForCreation(uint orgId, string mergebotTypeName, List<UserApiKey> apiKeys)
        {
            string storagePath = DevopsStoragePath.Get();

            List<PlugDefinition> devopsMergebots =
                MergebotDefinitionStorage.LoadAllMergebots(storagePath);

            if (devopsMergebots == null || devopsMergebots.Count == 0)
            {
                return null;
            }

            // An unknown type falls back silently: if "x" is not a definition name, the first
            // stored definition's template is used.
            PlugDefinition definition = devopsMergebots.FirstOrDefault(m => m.Name == mergebotTypeName);
            if (definition == null)
            {
                definition = devopsMergebots[0];
            }

            // The template path is expanded with BuiltInVar.Replace against the storage path
            // before loading.
            List<TemplateEntry> templateEntries =
                TemplateStorage.Load(BuiltInVar.Replace(storagePath, definition.Template));

            List<PlugConfig> plugConfigs = PlugConfigStorage.LoadAllPlugs(storagePath);

            List<TemplateEntry> profileTemplateEntries = ProfileTemplateStorage.Load(ProfileTemplateStorage.GetFilePath(orgId));

            MergebotConfigModel model = new MergebotConfigModel
            {
                ConfigurationFields = MergebotConfigUIBuilder.BuildMergebotUI(
                    templateEntries,
                    BuildDefaultConfigEntries(templateEntries),
                    apiKeys,
                    FindPlugsOfType(PlugType.IssueTracker, plugConfigs),
                    FindPlugsOfType(PlugType.ContinuousIntegration, plugConfigs),
                    FindPlugsOfType(PlugType.Notifier, plugConfigs),
                    ProfileFieldNames.Get(profileTemplateEntries).ToArray()),
                IsRunning = false
            };

            return model;
        }

        /// <summary>
        /// Returns null when no saved config has that name. IsRunning is checked with the requested
        /// name.
        /// </summary>
        public static MergebotConfigModel BuildForEdition(uint orgId, string mergebotConfigName, List<UserApiKey> apiKeys)
        {
            string devopsStoragePath = DevopsStoragePath.Get();

            List<MergebotConfig> configs =
                MergebotConfigStorage.LoadAllMergebots(devopsStoragePath);

            MergebotConfig config = FindMergebotConfig.Find(mergebotConfigName, configs);

            if (config == null)
            {
                return null;
            }

            PlugDefinition definition = FindMergebotDefinition.Find(
                config.Type,
                MergebotDefinitionStorage.LoadAllMergebots(devopsStoragePath));

            MergebotConfigModel model = new MergebotConfigModel
            {
                DisplayName = config.Name,
                Description = config.Description,
                IsRunning = DevopsMergebotService.Get().GetRunningMergebots(orgId).Contains(mergebotConfigName)
            };

            List<PlugConfig> plugConfigs = PlugConfigStorage.LoadAllPlugs(devopsStoragePath);

            List<TemplateEntry> profileTemplateEntries = ProfileTemplateStorage.Load(ProfileTemplateStorage.GetFilePath(orgId));

            // Without a matching definition, the model carries only name, description and
            // IsRunning, and ConfigurationFields stays unset.
            if (definition == null)
            {
                return model;
            }

            List<TemplateEntry> templateEntries =
                TemplateStorage.Load(BuiltInVar.Replace(devopsStoragePath, definition.Template));

            // The stored configuration text is parsed as a JSON object, and malformed text makes
            // Parse throw.
            JObject configurationJson = JObject.Parse(config.Configuration);

            List<ConfigEntry> configurationEntries = JsonConfig.ReadJsonObject(configurationJson);

            model.ConfigurationFields = MergebotConfigUIBuilder.BuildMergebotUI(
                templateEntries,
                configurationEntries,
                apiKeys,
                FindPlugsOfType(PlugType.IssueTracker, plugConfigs),
                FindPlugsOfType(PlugType.ContinuousIntegration, plugConfigs),
                FindPlugsOfType(PlugType.Notifier, plugConfigs),
                ProfileFieldNames.Get(profileTemplateEntries).ToArray());

            return model;
        }

        /// <summary>
        /// Returns null when the saved config is gone. Otherwise it keeps the posted name and
        /// description and applies the form values to every field, starting from an empty prefix.
        /// </summary>
        internal static MergebotConfigModel BuildUpdatedModelForEdition(
            uint orgId,
            string oldMergebotName,
            MergebotConfigModel baseModel,
            IDictionary<string, string> form,
            List<UserApiKey> apiKeys)
        {
            MergebotConfigModel model = BuildForEdition(orgId, oldMergebotName, apiKeys);

            if (model == null)
            {
                return null;
            }

            model.DisplayName = baseModel.DisplayName;
            model.Description = baseModel.Description;

            foreach (object entry in model.ConfigurationFields)
            {
                ConfigurationUpdater.UpdateEntry(string.Empty, entry, form);
            }

            return model;
        }

        /// <summary>
        /// Same overlay as the edit variant, built on a creation model for the given type.
        /// </summary>
        internal static MergebotConfigModel BuildUpdatedModelForCreation(
            uint orgId,
            MergebotConfigModel baseModel,
            IDictionary<string, string> form,
            List<UserApiKey> apiKeys,
            string mergebotType)
        {
            MergebotConfigModel model = BuildForCreation(orgId, mergebotType, apiKeys);

            model.DisplayName = baseModel.DisplayName;
            model.Description = baseModel.Description;

            foreach (object entry in model.ConfigurationFields)
            {
                ConfigurationUpdater.UpdateEntry(string.Empty, entry, form);
            }

            return model;
        }

        /// <summary>
        /// Returns the names of plugs whose Type matches, in stored order.
        /// </summary>
        static string[] FindPlugsOfType(PlugType type, List<PlugConfig> availablePlugs)
        {
            return availablePlugs.Where(
                plug => plug.Type == type).Select(
                    plug => plug.Name).ToArray();
        }

        /// <summary>
        /// If the template has an entry of type "plastic_server", that entry defaults to
        /// "machine:port". For example, host BUILD01 on port 8087 gives "BUILD01:8087". Otherwise
        /// there are no defaults.
        /// </summary>
        static List<ConfigEntry> BuildDefaultConfigEntries(List<TemplateEntry> templateEntries)
        {
            if (!TemplateEntryFinder.TryGetEntryByType(
                    templateEntries,
                    "plastic_server",
                    out string entryName))
            {
                return new List<ConfigEntry>();
            }

            string plasticServer = string.Format("{0}:{1}",
                System.Environment.MachineName, ServerConf.Get().Port.Number);

            return WebAdmin.WebApi.Controllers.Config.ConfigBuilder.BuildConfig(
                new Dictionary<string, string>
                {
                    { entryName, plasticServer }
                });
        }
    }
}
