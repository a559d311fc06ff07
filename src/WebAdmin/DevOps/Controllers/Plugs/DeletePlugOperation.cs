/*
 * Deletes one named plug configuration, but only when no mergebot configuration refers to it.
 * Delete finds the plug by name and does nothing when there is no match. EnsurePlugIsNotUsed then
 * goes through every mergebot. It asks DeletePlugTypeOperation for the qualified names of the
 * template entries that hold this plug's type, parses the mergebot's JSON configuration, and walks
 * its entries recursively. A matching entry throws, so PlugConfigActions.Delete is reached only
 * when the check finds no use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    internal static class DeletePlugOperation
    {
        internal static void Delete(
            uint orgId,
            string plugName,
            string devopsStoragePath
        )
        {
            PlugConfig plugConfigToDelete = PlugConfigStorage
                .LoadAllPlugs(devopsStoragePath)
                .FirstOrDefault(m => m.Name == plugName);

            // An unknown name is a silent no-op, so deleting the same plug twice does not fail.
            if (plugConfigToDelete == null)
            {
                return;
            }

            EnsurePlugIsNotUsed(
                plugConfigToDelete.Type,
                plugName,
                devopsStoragePath
            );

            PlugConfigActions.Delete(orgId, plugName, devopsStoragePath);
        }

        static void EnsurePlugIsNotUsed(
            PlugType plugType,
            string plugName,
            string devopsStoragePath
        )
        {
            IEnumerable<MergebotConfig> allMergebots =
                MergebotConfigStorage.LoadAllMergebots(devopsStoragePath);

            foreach (MergebotConfig mergebot in allMergebots)
            {
                List<string> qualifiedPlugNames =
                    DeletePlugTypeOperation.GetQualifiedPlugNamesInTemplate(mergebot.Type, plugType, devopsStoragePath);

                // A mergebot whose template has no slot of this plug type cannot reference the
                // plug, so its JSON is never parsed.
                if (qualifiedPlugNames.Count == 0)
                {
                    continue;
                }

                List<WebApi.Controllers.Config.ConfigEntry> configEntries = WebApi.Controllers.ConfigUi.JsonConfig
                    .ReadJsonObject(JObject.Parse(mergebot.Configuration));

                foreach (WebApi.Controllers.Config.ConfigEntry configEntry in configEntries)
                {
                    EnsurePlugIsNotUsedInConfigEntry(
                        configEntry, plugName, mergebot.Name, qualifiedPlugNames, null);
                }
            }
        }

        static void EnsurePlugIsNotUsedInConfigEntry(
            WebApi.Controllers.Config.ConfigEntry entry,
            string plugName,
            string mergebotName,
            List<string> qualifiedPlugNames,
            string parentQualifiedName)
        {
            // The path is built from the parent's qualified name (null at the top level), so it
            // lines up with the names GetQualifiedPlugNamesInTemplate produced from the template
            // tree.
            string qualifiedName =
                WebApi.Controllers.Template.QualifiedName.GetQualifiedName(parentQualifiedName, entry.Name);

            // Both tests are needed: the entry must be a plug slot of this type and hold this
            // plug's name. The same text in an unrelated field does not block deletion.
            if (qualifiedPlugNames.Contains(qualifiedName) && plugName == entry.Value)
            {
                throw new Exception(string.Format(
                    "Cannot delete '{0}'. Mergebot '{1}' uses it. " +
                    "Ensure that any mergebot uses it and try again.",
                    plugName, mergebotName));
            }

            // Leaf entries end the recursion; any entry with Items is searched to full depth.
            if (entry.Items == null)
            {
                return;
            }

            foreach (WebApi.Controllers.Config.ConfigEntry subitem in entry.Items)
            {
                EnsurePlugIsNotUsedInConfigEntry(
                    subitem, plugName, mergebotName, qualifiedPlugNames, qualifiedName);
            }
        }
    }
}
