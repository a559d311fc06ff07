/*
 * Reads plug definitions from devops storage and turns them into view models, split into built-in
 * and custom types. It also creates, finds and edits custom plug definition files. On creation, a
 * custom type's file name comes from its display name, with path-unsafe characters and spaces
 * replaced. It lists the stored configurations of one type with a connection state taken from the
 * plug service's running list for org 0, and reads a plug's log file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    public static class PlugTypesModelBuilder
    {
        internal static PlugTypesModel BuildModel()
        {
            List<PlugDefinition> plugs =
                PlugDefinitionStorage.LoadAllPlugs(DevopsStoragePath.Get());

            // Where and Select are deferred, so the model holds queries over the loaded list and
            // the Build methods run each time the sequences are enumerated.
            IEnumerable<BuiltInPlugTypeModel> builtInPlugTypes = plugs
                .Where(plug => plug.BuiltIn)
                .Select(plug => BuildBuiltInPlug(plug));

            IEnumerable<CustomPlugTypeModel> customPlugTypes = plugs
                .Where(plug => !plug.BuiltIn)
                .Select(plug => BuildCustomPlug(plug));

            return new PlugTypesModel()
            {
                BuiltInPlugTypes = builtInPlugTypes,
                CustomPlugTypes = customPlugTypes
            };
        }

        internal static void Create(CustomPlugTypeModel model, string devopsStoragePath)
        {
            PlugDefinition plugDefinition = BuildPlugDefinition(model);
            // The name is derived only here, at creation, and any Name already on the model is
            // overwritten. Example: "My plug:v2" becomes "My-plug-v2".
            plugDefinition.Name = GetNameFromDisplayName(model.DisplayName);

            var path = PlugDefinitionStorage.GetDefinitionFilePath(devopsStoragePath, plugDefinition.Name);

            PlugDefinitionStorage.SavePlug(plugDefinition, path);
        }

        internal static CustomPlugTypeModel Find(string plugTypeName, string devopsStoragePath)
        {
            string path = PlugDefinitionStorage.FindDefinitionFilePath(devopsStoragePath, plugTypeName);

            PlugDefinition plugDefinition = PlugDefinitionStorage.LoadPlug(path);

            // Built-in definitions return null here, so they cannot be loaded as custom types.
            if (plugDefinition == null || plugDefinition.BuiltIn)
                return null;

            return BuildCustomPlug(plugDefinition);
        }

        internal static void Edit(CustomPlugTypeModel model, string devopsStoragePath)
        {
            // Edit keeps the model's Name, so the existing file is overwritten and a changed
            // display name does not change the file name.
            PlugDefinition plugDefinition = BuildPlugDefinition(model);

            var path = PlugDefinitionStorage.FindDefinitionFilePath(devopsStoragePath, plugDefinition.Name);
            PlugDefinitionStorage.SavePlug(plugDefinition, path);
        }

        internal static IEnumerable<PlugModel> GetRunningConfigurations(string plugTypeName, string devopsStoragePath)
        {
            string path = PlugDefinitionStorage.FindDefinitionFilePath(devopsStoragePath, plugTypeName);

            PlugDefinition plugDefinition = PlugDefinitionStorage.LoadPlug(path);
            if (plugDefinition == null)
                return null;

            // Configurations come from DevopsStoragePath.Get(), not from the devopsStoragePath
            // argument used for the definition.
            var definitionPaths = PlugConfigStorage.LoadAllPlugs(DevopsStoragePath.Get());

            List<string> runningPlugs = new List<string>();
            // With no plug service the running list stays empty, so every configuration is
            // reported NotConnected.
            if (DevopsPlugService.Get() != null)
                runningPlugs = DevopsPlugService.Get().GetRunningPlugs(0);

            // ToList takes the result once, here, unlike the lazy sequences in BuildModel.
            return definitionPaths.Where(
                    plug => plug.Plug == plugTypeName)
                .Select(plug => BuildPlugModel(plug, plugDefinition.BuiltIn, runningPlugs))
                .ToList();
        }

        /// <summary>
        /// True only if a file exists on disk at the path returned for that name.
        /// </summary>
        public static bool Exists(string plugTypeName, string devopsStoragePath)
        {
            string path = PlugDefinitionStorage.FindDefinitionFilePath(devopsStoragePath, plugTypeName);
            return File.Exists(path);
        }

        static PlugModel BuildPlugModel(PlugConfig plug, bool isBuiltIn, List<string> runningPlugs)
        {
            var plugStatus = runningPlugs.Contains(plug.Name) ?
                WebAdmin.DevOps.Models.PlugStatus.Connected : WebAdmin.DevOps.Models.PlugStatus.NotConnected;

            return new PlugModel(plug.Name, plug.Plug, isBuiltIn, plugStatus);
        }

        internal static string GetLog(string plugName)
        {
            return DevopsLogFile.ReadLogFile(DevopsStoragePath.Get(), plugName);
        }

        static BuiltInPlugTypeModel BuildBuiltInPlug(PlugDefinition plug)
        {
            return new BuiltInPlugTypeModel()
            {
                Name = plug.Name,
                DisplayName = plug.DisplayName,
                Type = plug.Type,
                Description = plug.Description
            };
        }

        static CustomPlugTypeModel BuildCustomPlug(PlugDefinition plug)
        {
            return new CustomPlugTypeModel()
            {
                Name = plug.Name,
                DisplayName = plug.DisplayName,
                Description = plug.Description,
                CommandLine = plug.Command,
                TemplateFile = plug.Template,
                Type = plug.Type,
            };
        }

        static PlugDefinition BuildPlugDefinition(CustomPlugTypeModel model)
        {
            return new PlugDefinition()
            {
                Name = model.Name,
                DisplayName = model.DisplayName,
                Type = model.Type,
                BuiltIn = false,
                Description = model.Description,
                Command = model.CommandLine,
                Template = model.TemplateFile
            };
        }

        static string GetNameFromDisplayName(string displayName)
        {
            // Any of these characters, including the space, is mapped to '-'.
            char[] restricted = new char[] { '/', '\\', '<', '>', ':', '"', '|', '?', '*', ' '};

            string sanitized = displayName;
            // The check only skips the replace loop when nothing matches; the result is the same
            // either way. Example: "a b/c" gives "a-b-c". A null display name throws here.
            if (displayName.IndexOfAny(restricted) != -1)
            {
                foreach (char blockedChar in restricted)
                    sanitized = sanitized.Replace(blockedChar, '-');
            }

            return sanitized;
        }
    }
}
