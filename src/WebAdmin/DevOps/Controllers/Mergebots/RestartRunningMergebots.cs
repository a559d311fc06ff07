using System.Collections.Generic;
using System.Linq;
using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.Dashboard;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class RestartRunningMergebots
    {
        /// <summary>
        /// Stops and starts again only the configurations of the type that are already running.
        /// This requires the mergebot service.
        /// </summary>
        internal static void Restart(string mergebotTypeName)
        {
            string storagePath = DevopsStoragePath.Get();

            IEnumerable<MergebotConfig> configsToRestart =
                MergebotConfigStorage.LoadAllMergebots(storagePath)
                .Where(m => m.Type == mergebotTypeName);

            List<string> runningMergebots =
                DevopsMergebotService.Get().GetRunningMergebots(0); // ORGID

            foreach (MergebotConfig optionsConfig in configsToRestart)
            {
                // Stopping first lets a running instance be started again instead of left as it
                // was.
                if (!runningMergebots.Contains(optionsConfig.Name))
                    continue;

                Mergebot.Stop(0, optionsConfig.Name); // ORGID

                Mergebot.Start(0, optionsConfig.Name); // ORGID
            }
        }
    }
}
