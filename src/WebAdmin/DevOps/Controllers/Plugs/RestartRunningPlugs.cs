/*
 * Reads the stored plug configurations, keeps those whose Plug equals the given type name, and
 * cycles each one that appears in the org's running list, skipping the rest.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.Dashboard;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    static class RestartRunningPlugs
    {
        /// <summary>
        /// Stops and starts again only the configurations of the type that are already running.
        /// </summary>
        internal static void Restart(uint orgId, string plugTypeName)
        {
            string devopsStoragePath = DevopsStoragePath.Get();
            IEnumerable<PlugConfig> currentPlugs =
                PlugConfigStorage.LoadAllPlugs(devopsStoragePath)
                    .Where(m => m.Plug == plugTypeName);

            // The running list is read once before the loop, so each plug is checked against the
            // state at that moment.
            List<string> runningPlugs = DevopsPlugService.Get().GetRunningPlugs(orgId);

            foreach (var currenPlug in currentPlugs)
            {
                var wasStarted = runningPlugs.Contains(currenPlug.Name);

                if (!wasStarted)
                    continue;

                // For each plug, Stop and then Start run in turn, and the loop moves on only after
                // both calls return.
                Plug.Stop(orgId, currenPlug.Name);
                Plug.Start(orgId, currenPlug.Name);
            }
        }
    }
}
