/*
 * Starting and stopping a plug pass the organization id and plug name to the service returned by
 * DevopsPlugService.Get(). Reading a plug's model uses only its name and goes through
 * DashboardModelBuilder.
 */
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    class Plug
    {
        internal static void Start(
            uint orgId,
            string plugName)
        {
            DevopsPlugService.Get().StartPlug(orgId, plugName);
        }

        internal static void Stop(
            uint orgId,
            string plugName)
        {
            DevopsPlugService.Get().StopPlug(orgId, plugName);
        }

        internal static PlugModel GetModel(
            string plugName)
        {
            return DashboardModelBuilder.ReadPlugModel(plugName);
        }
    }
}
