/*
 * Starts and stops a mergebot through the mergebot service and fetches its dashboard model; Stop
 * and Start call the service without a null check, so one must be present.
 */
using Codice.CM.Server;
using Codice.CM.Server.Devops;
using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.DevOps.Models;


namespace WebAdmin.DevOps.Controllers.Dashboard
{
    internal static class Mergebot
    {
        internal static void Stop(uint orgId, string mergebotName)
        {
            DevopsMergebotService.Get().StopMergebot(orgId, mergebotName);
        }

        internal static void Start(uint orgId, string mergebotName)
        {
            IGetOrganizationName getOrgName = Organizations.GetIfConfigured();
            // The organization name stays empty when no organization lookup is configured.
            string orgName = string.Empty;

            if (getOrgName != null)
                getOrgName.TryGetOrganizationName(orgId, out orgName);

            DevopsMergebotService.Get().StartMergebot(orgId, orgName, mergebotName);
        }

        internal static MergebotModel GetModel(string mergebotName)
        {
            return DashboardModelBuilder.ReadMergebotModel(mergebotName);
        }
    }
}
