/*
 * Builds the plug configuration form model for creating or editing a plug configuration. Creation
 * picks a plug definition, optionally filtered by type through LoadPlugTypes, and lays out fields
 * from its template with no saved values. Edition finds the stored configuration by name, then its
 * definition, and fills the template's fields from the stored JSON. The two "updated" builders
 * rebuild a fresh model through these builders, copy the display name, API key and start flag from
 * the posted model, and then apply the posted form values to every field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.ConfigUI;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    static class PlugConfigModelBuilder
    {
        /// <summary>
        /// Returns null when no definition matches the type filter. An unknown plugTypeName falls
        /// back to the first definition, so the form always has a template.
        /// </summary>
        internal static PlugConfigModel BuildForCreation(
            string plugTypeName, PlugType? plugType, string apiKey)
        {
            string devopsStoragePath = DevopsStoragePath.Get();
            List<PlugDefinition> availablePlugs = LoadPlugTypes(devopsStoragePath, plugType);
            if (availablePlugs == null || availablePlugs.Count == 0)
                return null;

            // The match is an exact string comparison. If two definitions share the name, the
            // first one in the loaded list wins.
            PlugDefinition plugDefinition = availablePlugs.Find(
                m => m.Name == plugTypeName);

            if (plugDefinition == null)
                plugDefinition = availablePlugs[0];

            // Built-in variables in the template path are replaced using the storage path before
            // loading. The empty entry list means no saved values are applied to the fields.
            var result = new PlugConfigModel()
            {
                ApiKey = apiKey,
                StartAutomatically = true,
                ConfigurationFields = PlugConfigUIBuilder.BuildPlugUI(
                    TemplateStorage.Load(BuiltInVar.Replace(devopsStoragePath, plugDefinition.Template)),
                    new List<WebApi.Controllers.Config.ConfigEntry>())
            };
            return result;
        }

        internal static PlugConfigModel BuildForEdition(string plugName)
        {
            string devopsStoragePath = DevopsStoragePath.Get();
            PlugConfig currentPlug = FindPlugConfig.Find(plugName,
                PlugConfigStorage.LoadAllPlugs(devopsStoragePath));

            // Null tells the caller that no configuration has this name.
            if (currentPlug == null)
                return null;

            // The definition is found through the configuration's Plug type name, and its template
            // gives the field layout for the edit form.
            PlugDefinition plugDefinition = FindPlugDefinition.Find(
                currentPlug.Plug, PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath));

            // The stored Configuration string is parsed as a JSON object, and its entries supply
            // the current values shown in each field.
            var result = new PlugConfigModel()
            {
                DisplayName = currentPlug.Name,
                ApiKey = currentPlug.ApiKey,
                StartAutomatically = currentPlug.Start,
                ConfigurationFields = PlugConfigUIBuilder.BuildPlugUI(
                    TemplateStorage.Load(BuiltInVar.Replace(devopsStoragePath, plugDefinition.Template)),
                    JsonConfig.ReadJsonObject(Newtonsoft.Json.Linq.JObject.Parse(currentPlug.Configuration)))
            };
            return result;
        }

        /// <summary>
        /// Rebuilds the form fields from the template and then applies the posted values. This
        /// keeps the fields in step with the template's current shape.
        /// </summary>
        internal static PlugConfigModel BuildUpdatedModelForCreation(PlugConfigModel baseModel,
            IDictionary<string,string> form, string plugTypeName,
            PlugType? plugType)
        {
            // The base model's API key is passed through, so the rebuilt model keeps it. A null
            // result, meaning no definition fits the type filter, goes straight back to the
            // caller.
            PlugConfigModel newModel = BuildForCreation(plugTypeName, plugType, baseModel.ApiKey);
            if (newModel == null)
                return null;

            newModel.DisplayName = baseModel.DisplayName;
            newModel.ApiKey = baseModel.ApiKey;
            newModel.StartAutomatically = baseModel.StartAutomatically;

            // An empty prefix means the entries are matched from the top level of the form.
            foreach (object entry in newModel.ConfigurationFields)
                ConfigurationUpdater.UpdateEntry(string.Empty, entry, form);

            return newModel;
        }

        internal static PlugConfigModel BuildUpdatedModelForEdition(string oldPlugName, PlugConfigModel baseModel,
            IDictionary<string, string> form)
        {
            // The fields start from the stored values of the old configuration, and the posted
            // form values are then applied over them.
            PlugConfigModel newModel = BuildForEdition(oldPlugName);
            if (newModel == null)
                return null;

            newModel.DisplayName = baseModel.DisplayName;
            newModel.ApiKey = baseModel.ApiKey;
            newModel.StartAutomatically = baseModel.StartAutomatically;

            foreach (object entry in newModel.ConfigurationFields)
                ConfigurationUpdater.UpdateEntry(string.Empty, entry, form);

            return newModel;
        }

        internal static List<PlugDefinition> LoadPlugTypes(
            string devopsStoragePath, PlugType? plugType)
        {
            // No type means no filtering, so every definition is returned.
            if (!plugType.HasValue)
                return PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath);

            // A type with no matching definitions gives an empty list, not null. BuildForCreation
            // treats that empty list the same as null.
            return PlugDefinitionStorage.LoadAllPlugs(devopsStoragePath)
                .Where(m => m.Type == plugType).ToList();
        }
    }
}
