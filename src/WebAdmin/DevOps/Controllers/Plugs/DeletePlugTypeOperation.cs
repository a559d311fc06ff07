/*
 * Deletes a plug type, which means its definition file and every plug configuration created from
 * it, unless some mergebot uses one of those configurations. Delete gathers the configured plugs
 * whose Plug equals the type name and loads the type's definition. EnsurePlugTypeIsNotUsed then
 * resolves, for each mergebot, the template entries of that plug type to qualified names. It
 * recursively scans the mergebot's JSON configuration for an entry at one of those names whose
 * value is one of the gathered plug names. A hit throws before anything is removed. Otherwise the
 * configurations are deleted first and the definition file last. GetQualifiedPlugNamesInTemplate
 * is also used by DeletePlugOperation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.WebApi.Controllers.ConfigUi;

using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    internal static class DeletePlugTypeOperation
    {
        internal static void Delete(uint orgId, string plugTypeName, string devopsStoragePath)
        {
            // This Where query is lazy, so plug storage is read once for the name list passed to
            // the check and again in the deletion loop.
            IEnumerable<PlugConfig> configuredPlugs = PlugConfigStorage
                .LoadAllPlugs(devopsStoragePath)
                .Where(m => m.Plug == plugTypeName);

            string pluginFileToDelete = PlugDefinitionStorage
                .FindDefinitionFilePath(devopsStoragePath, plugTypeName);

            PlugDefinition plugDefinitionToDelete =
                PlugDefinitionStorage.LoadPlug(pluginFileToDelete);

            // The check runs before any deletion, so a thrown exception leaves both the
            // configurations and the definition file in place.
            EnsurePlugTypeIsNotUsed(
                plugDefinitionToDelete.Type,
                plugTypeName,
                configuredPlugs.Select(m => m.Name).ToList(),
                devopsStoragePath);

            foreach (PlugConfig plug in configuredPlugs)
            {
                PlugConfigActions.Delete(orgId, plug.Name, devopsStoragePath);
            }

            // The definition file goes last, after every configuration of this type has been
            // deleted.
            PlugDefinitionStorage.DeletePlug(pluginFileToDelete);
        }

        /// <summary>
        /// Returns an empty list when no mergebot definition has this name. Callers read an empty
        /// list as "this mergebot cannot use the plug type" and skip it.
        /// </summary>
        internal static List<string> GetQualifiedPlugNamesInTemplate(
            string mergebotTypeName, PlugType plugType, string devopsStoragePath)
        {
            List<string> result = new List<string>();

            PlugDefinition mergebotDefinition = MergebotDefinitionStorage
                .LoadAllMergebots(devopsStoragePath)
                .FirstOrDefault(m => m.Name == mergebotTypeName);

            if (mergebotDefinition == null)
            {
                return result;
            }

            string templatePath = BuiltInVar.Replace(devopsStoragePath, mergebotDefinition.Template);
            List<TemplateEntry> templateEntries = TemplateStorage.Load(templatePath);

            FindQualifiedPlugNameInTemplateEntries(templateEntries, result, plugType, null);
            return result;
        }

        /// <summary>
        /// A depth-first walk. A parent's qualified name is added before its children's, and
        /// children are searched whether or not the parent matched. For example, a matching entry
        /// "b" inside an entry "a" is recorded as QualifiedName.GetQualifiedName(qualified name of
        /// "a", "b").
        /// </summary>
        public static void FindQualifiedPlugNameInTemplateEntries(
            List<TemplateEntry> templateEntries,
            List<string> result,
            PlugType plugType,
            string parentQualifiedName)
        {
            foreach (TemplateEntry entry in templateEntries)
            {
                string qualifiedName = QualifiedName.GetQualifiedName(parentQualifiedName, entry.Name);

                if (MergebotConfigUIBuilder.IsEntryOfPlugType(entry, plugType))
                {
                    result.Add(qualifiedName);
                }

                if (entry.Items != null)
                {
                    FindQualifiedPlugNameInTemplateEntries(entry.Items, result, plugType, qualifiedName);
                }
            }
        }

        static void EnsurePlugTypeIsNotUsed(
            PlugType plugType,
            string plugTypeName,
            List<string> configuredPlugs,
            string devopsStoragePath)
        {
            IEnumerable<MergebotConfig> allMergebots =
                MergebotConfigStorage.LoadAllMergebots(devopsStoragePath);

            foreach (MergebotConfig mergebot in allMergebots)
            {
                List<string> qualifiedPlugNames =
                    GetQualifiedPlugNamesInTemplate(mergebot.Type, plugType, devopsStoragePath);

                if (qualifiedPlugNames.Count == 0)
                {
                    continue;
                }

                List<WebApi.Controllers.Config.ConfigEntry> configEntries = JsonConfig
                    .ReadJsonObject(JObject.Parse(mergebot.Configuration));

                foreach (WebApi.Controllers.Config.ConfigEntry configEntry in configEntries)
                {
                    EnsurePlugTypeIsNotUsedInConfigEntry(
                        configEntry, plugType, plugTypeName, mergebot.Name, qualifiedPlugNames, configuredPlugs, null);
                }
            }
        }

        static void EnsurePlugTypeIsNotUsedInConfigEntry(
            WebApi.Controllers.Config.ConfigEntry entry,
            PlugType plugType,
            string plugTypeName,
            string mergebotName,
            List<string> qualifiedPlugNames,
            List<string> configuredPlugs,
            string parentQualifiedName)
        {
            string qualifiedName = QualifiedName.GetQualifiedName(parentQualifiedName, entry.Name);

            // The value is compared against the names of all configurations of this type, so any
            // one of them in use blocks the deletion. That value is named in the message.
            if (qualifiedPlugNames.Contains(qualifiedName) &&
                configuredPlugs.Contains(entry.Value))
            {
                throw new Exception(string.Format(
                    "Cannot delete '{0}'. Mergebot '{1}' uses a configuration of this plug type ('{2}'). " +
                    "Ensure that any mergebot uses this plug type and try again.",
                    plugTypeName, mergebotName, entry.Value));
            }

            // Leaf entries stop the recursion.
            if (entry.Items == null)
            {
                return;
            }

            foreach (WebApi.Controllers.Config.ConfigEntry subitem in entry.Items)
            {
                EnsurePlugTypeIsNotUsedInConfigEntry(
                    subitem, plugType, plugTypeName, mergebotName, qualifiedPlugNames, configuredPlugs, qualifiedName);
            }
        }
    }
}
