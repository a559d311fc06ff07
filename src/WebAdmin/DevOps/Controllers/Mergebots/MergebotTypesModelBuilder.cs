/*
 * Manages mergebot type definitions, stored as PlugDefinition records under the DevOps storage
 * path. It lists them split into built-in and custom types, finds, creates and edits custom ones,
 * and lists a type's configurations with their running status. Built-in definitions are read-only
 * here: Find returns null for them, and the write paths only build non-built-in records.
 * Configuration status follows the dashboard rule, where a name in the service's running list is
 * Running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using WebAdmin.DevOps.Models;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public static class MergebotTypesModelBuilder
    {
        internal static MergebotTypesModel BuildModel()
        {
            List<PlugDefinition> allMergebots =
                MergebotDefinitionStorage.LoadAllMergebots(
                    DevopsStoragePath.Get());

            // Where and Select are deferred, so both sequences are built from the loaded list only
            // when enumerated, and each enumeration rebuilds the models.
            IEnumerable<BuiltInMergebotTypeModel> builtInMergebotTypes =
                allMergebots
                    .Where(mergebot => mergebot.BuiltIn)
                    .Select(mergebot => BuildBuiltInMergebot(mergebot));

            IEnumerable<CustomMergebotTypeModel> customMergebotTypes =
                allMergebots
                    .Where(mergebot => !mergebot.BuiltIn)
                    .Select(mergebot => BuildCustomMergebot(mergebot));

            return new MergebotTypesModel()
            {
                BuiltInMergebotTypes = builtInMergebotTypes,
                CustomMergebotTypes = customMergebotTypes
            };
        }

        /// <summary>
        /// Returns null when the definition can't be loaded or is built-in, so only custom types
        /// come back.
        /// </summary>
        internal static CustomMergebotTypeModel Find(
            string mergebotTypeName,
            string devopsStoragePath)
        {
            string filePath = MergebotDefinitionStorage
                .FindDefinitionFilePath(
                    devopsStoragePath,
                    mergebotTypeName);

            PlugDefinition mergebot =
                MergebotDefinitionStorage.LoadMergebot(filePath);

            if (mergebot == null)
                return null;

            if (mergebot.BuiltIn)
                return null;

            return BuildCustomMergebot(mergebot);
        }

        /// <summary>
        /// The stored name ignores model.Name and is derived from the display name, so the file
        /// location follows the sanitized display name; Create builds the path with
        /// GetDefinitionFilePath, where Edit, Find and Exists use FindDefinitionFilePath.
        /// </summary>
        internal static void Create(
            CustomMergebotTypeModel model,
            string devopsStoragePath)
        {
            PlugDefinition mergebot = BuildPlugDefinition(model);
            mergebot.Name = GetNameFromDisplayName(model.DisplayName);

            string filePath =
                MergebotDefinitionStorage
                    .GetDefinitionFilePath(
                        devopsStoragePath,
                        mergebot.Name);

            MergebotDefinitionStorage.SaveMergebot(mergebot, filePath);
        }

        /// <summary>
        /// Keeps model.Name as sent and uses it to look up the file; the whole record is rewritten
        /// from the model with BuiltIn forced to false.
        /// </summary>
        internal static void Edit(
            CustomMergebotTypeModel model,
            string devopsStoragePath)
        {
            PlugDefinition mergebot = BuildPlugDefinition(model);

            string filePath =
                MergebotDefinitionStorage
                    .FindDefinitionFilePath(
                        devopsStoragePath,
                        mergebot.Name);

            MergebotDefinitionStorage.SaveMergebot(mergebot, filePath);
        }

        public static bool Exists(
            string mergebotTypeName,
            string devopsStoragePath)
        {
            string filePath =
                MergebotDefinitionStorage
                    .FindDefinitionFilePath(
                        devopsStoragePath,
                        mergebotTypeName);

            return File.Exists(filePath);
        }

        static BuiltInMergebotTypeModel BuildBuiltInMergebot(
            PlugDefinition mergebot)
        {
            return new BuiltInMergebotTypeModel()
            {
                Name = mergebot.Name,
                DisplayName = mergebot.DisplayName,
                Description = mergebot.Description
            };
        }

        static CustomMergebotTypeModel BuildCustomMergebot(
            PlugDefinition mergebot)
        {
            return new CustomMergebotTypeModel()
            {
                Name = mergebot.Name,
                DisplayName = mergebot.DisplayName,
                Description = mergebot.Description,
                CommandLine = mergebot.Command,
                TemplateFile = mergebot.Template
            };
        }

        /// <summary>
        /// Type is always Mergebot and BuiltIn always false, whatever the model holds.
        /// </summary>
        static PlugDefinition BuildPlugDefinition(CustomMergebotTypeModel model)
        {
            var mergebot = new PlugDefinition();
            mergebot.Name = model.Name;
            mergebot.Type = PlugType.Mergebot;
            mergebot.BuiltIn = false;
            mergebot.DisplayName = model.DisplayName;
            mergebot.Description = model.Description;
            mergebot.Command = model.CommandLine;
            mergebot.Template = model.TemplateFile;
            return mergebot;
        }

        /// <summary>
        /// Replaces path-unsafe characters and spaces with '-', so "My Bot: v2" becomes
        /// "My-Bot--v2"; each character is replaced separately and runs are not collapsed. The
        /// IndexOfAny check skips the loop when nothing needs changing.
        /// </summary>
        static string GetNameFromDisplayName(string displayName)
        {
            char[] invalidChars =
                new char[] {
                '/', '\\', '<', '>', ':', '"', '|', '?', '*', ' ' };

            string result = displayName;

            if (displayName.IndexOfAny(invalidChars) != -1)
            {
                foreach (char invalidChar in invalidChars)
                {
                    result = result.Replace(invalidChar, '-');
                }
            }

            return result;
        }

        /// <summary>
        /// Returns every configuration of the type, running or not, each with its status and report
        /// count; returns null when the type's definition can't be loaded, and marks all Stopped
        /// when no service is available.
        /// </summary>
        internal static IEnumerable<MergebotModel> GetRunningConfigurations(
            string mergebotTypeName,
            string devopsStoragePath)
        {
            string filePath =
                MergebotDefinitionStorage.FindDefinitionFilePath(
                    devopsStoragePath,
                    mergebotTypeName);

            PlugDefinition mergebot =
                MergebotDefinitionStorage.LoadMergebot(filePath);

            if (mergebot == null)
                return null;

            List<MergebotConfig> allConfigs =
                MergebotConfigStorage.LoadAllMergebots(
                    DevopsStoragePath.Get());

            List<string> runningMergebots = new List<string>();

            if (DevopsMergebotService.Get() != null)
                runningMergebots = DevopsMergebotService.Get()
                    .GetRunningMergebots(0); // ORGID

            // Configs are matched by comparing their Type with the type name; ToList runs the
            // query at once, and each model reads DateTime.UtcNow as it is built.
            return allConfigs
                .Where(mergebot => mergebot.Type == mergebotTypeName)
                .Select(mergebot => BuildMergebotModel(
                    mergebot, runningMergebots, DateTime.UtcNow)).ToList();
        }

        static MergebotModel BuildMergebotModel(
            MergebotConfig mergebot,
            List<string> runningMergebots,
            DateTime utcNow)
        {
            MergebotStatus status = runningMergebots
                .Contains(mergebot.Name) ? MergebotStatus.Running :
                MergebotStatus.Stopped;

            return new MergebotModel(
                mergebot.Name,
                mergebot.Type,
                mergebot.Description,
                status,
                DashboardModelBuilder.GetMergeReportsCount(
                    mergebot.Name, utcNow));
        }

        /// <summary>
        /// Reads the log through DevopsLogFile for the given mergebot name under the storage path.
        /// </summary>
        internal static string GetLog(string mergeBotName)
        {
            return DevopsLogFile.ReadLogFile(
                DevopsStoragePath.Get(), mergeBotName);
        }
    }
}
