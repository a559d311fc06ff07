/*
 * Builds the DevOps dashboard view models by joining three sources: mergebot and plug
 * configurations stored under the DevOps storage path, the names the running service reports, and,
 * for mergebots, the number of stored merge reports for the current UTC time. Build produces both
 * lists, while ReadMergebotModel and ReadPlugModel rebuild one entry by name through the same
 * Build*Model helpers, so list and single views get status the same way. A missing service yields
 * no models rather than models marked stopped.
 */
using System;
using System.Collections.Generic;

using WebAdmin.DevOps.Models;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    internal static class DashboardModelBuilder
    {
        /// <summary>
        /// Both lists come from one storage path fetched once, and either may be empty on its own;
        /// for example, configured mergebots with no mergebot service give an empty Mergebots list.
        /// </summary>
        internal static DashboardModel Build()
        {
            var result = new DashboardModel();

            string devopsPath = DevopsStoragePath.Get();

            result.Mergebots = ReadMergebotModels(devopsPath);
            result.Plugs = ReadPlugModels(devopsPath);

            return result;
        }

        /// <summary>
        /// Returns null when no configuration matches the name or no mergebot service is available;
        /// otherwise status and report count are computed at call time.
        /// </summary>
        internal static MergebotModel ReadMergebotModel(string name)
        {
            string devopsPath = DevopsStoragePath.Get();

            MergebotConfig config = FindMergebotConfig.Find(
                name, MergebotConfigStorage.LoadAllMergebots(devopsPath));

            if (config == null)
                return null;

            if (DevopsMergebotService.Get() == null)
                return null;

            List<string> runningMergeBots =
                DevopsMergebotService.Get().GetRunningMergebots(0);
                // ORGID

            return BuildMergebotModel(
                config, runningMergeBots, DateTime.UtcNow);
        }

        /// <summary>
        /// Same null rules as ReadMergebotModel; plug definitions are loaded too because the
        /// built-in flag comes from the definition named by the config's Plug value, not from the
        /// config itself.
        /// </summary>
        internal static PlugModel ReadPlugModel(string name)
        {
            string devopsPath = DevopsStoragePath.Get();

            PlugConfig config = FindPlugConfig.Find(
                name, PlugConfigStorage.LoadAllPlugs(devopsPath));

            if (config == null)
                return null;

            if (DevopsPlugService.Get() == null)
                return null;

            List<string> runningPlugs =
                DevopsPlugService.Get().GetRunningPlugs(0);
                // ORGID

            List<PlugDefinition> plugDefinitions =
                PlugDefinitionStorage.LoadAllPlugs(devopsPath);

            return BuildPlugModel(config, plugDefinitions, runningPlugs);
        }

        /// <summary>
        /// Counts the reports loaded from the file MergeReportsStorage derives from the name and
        /// the given time, with 0 as the organization argument; MergebotTypesModelBuilder also
        /// calls this for its models.
        /// </summary>
        internal static int GetMergeReportsCount(string name, DateTime utcNow)
        {
            string reportsPath =
                MergeReportsStorage.GetFilePath(
                    0,
                    name,
                    utcNow);

            return MergeReportsStorage.Load(reportsPath).Count;
        }

        private static List<MergebotModel> ReadMergebotModels(string devopsPath)
        {
            List<MergebotConfig> mergebots =
                MergebotConfigStorage.LoadAllMergebots(devopsPath);

            // Capacity is the config count, but the list stays empty both with no configs and with
            // no service.
            var models = new List<MergebotModel>(mergebots.Count);

            if (mergebots.Count == 0)
                return models;

            if (DevopsMergebotService.Get() == null)
                return models;

            List<string> runningMergeBots =
                DevopsMergebotService.Get().GetRunningMergebots(0);
                // ORGID

            DateTime utcNow = DateTime.UtcNow;
            // One UtcNow is taken before the loop so every model in this call counts reports for
            // the same moment.
            foreach (MergebotConfig mergebot in mergebots)
            {
                models.Add(
                    BuildMergebotModel(mergebot, runningMergeBots, utcNow));
            }

            return models;
        }

        private static MergebotModel BuildMergebotModel(
            MergebotConfig config,
            List<string> runningMergeBots,
            DateTime utcNow)
        {
            return new MergebotModel(
                config.Name,
                config.Type,
                config.Description,
                GetMergeBotStatus(config.Name, runningMergeBots),
                GetMergeReportsCount(config.Name, utcNow));
        }

        /// <summary>
        /// List.Contains uses exact, case-sensitive string equality, so a config whose name differs
        /// only by case shows as Stopped.
        /// </summary>
        private static MergebotStatus GetMergeBotStatus(
            string name, List<string> runningMergeBots)
        {
            return runningMergeBots.Contains(name) ?
                MergebotStatus.Running : MergebotStatus.Stopped;
        }

        private static List<PlugModel> ReadPlugModels(string devopsPath)
        {
            List<PlugConfig> plugs =
                PlugConfigStorage.LoadAllPlugs(devopsPath);

            var models = new List<PlugModel>(plugs.Count);

            if (plugs.Count == 0)
                return models;

            if (DevopsPlugService.Get() == null)
                return models;

            List<string> runningPlugs =
                DevopsPlugService.Get().GetRunningPlugs(0);
                // ORGID

            List<PlugDefinition> plugDefinitions =
                PlugDefinitionStorage.LoadAllPlugs(devopsPath);

            foreach (PlugConfig plug in plugs)
            {
                models.Add(
                    BuildPlugModel(plug, plugDefinitions, runningPlugs));
            }

            return models;
        }

        private static PlugModel BuildPlugModel(
            PlugConfig config,
            List<PlugDefinition> plugDefinitions,
            List<string> runningPlugs)
        {
            return new PlugModel(
                config.Name,
                config.Plug,
                IsBuiltIn(config.Plug, plugDefinitions),
                GetPlugStatus(config.Name, runningPlugs));
        }

        /// <summary>
        /// A plug whose definition is not found counts as not built-in rather than failing.
        /// </summary>
        private static bool IsBuiltIn(
            string plug, List<PlugDefinition> plugDefinitions)
        {
            PlugDefinition definition =
                FindPlugDefinition.Find(plug, plugDefinitions);

            return definition != null && definition.BuiltIn;
        }

        /// <summary>
        /// Same running-list lookup as mergebots, but reported as Connected or NotConnected.
        /// </summary>
        private static PlugStatus GetPlugStatus(
            string name, List<string> runningPlugs)
        {
            return runningPlugs.Contains(name) ?
                PlugStatus.Connected : PlugStatus.NotConnected;
        }
    }
}
