/*
 * Deletes a cloud workspace by its repository id. Inside an authenticated call for the
 * organization, it resolves the organization id, fetches the cloud workspace handler from
 * ServiceGarage and asks it to delete the workspace, returning nothing.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Interfaces;
using Codice.Utils;

using WebAdmin.WebApi.Controllers.Queries;

using PlasticPipe.Server;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class DeleteWorkspace
    {
        public static void ByRepId(string organization, RepId repId, 
            SEID user, PlasticMethodCall methodCall)
        {
            AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate
                {
                    ((IServerCloudWorkspaceHandler)ServiceGarage.
                        Get().FindExternalService("CloudWorkspaceHandler")).
                            DeleteWorkspace(Organizations.GetOrganizationIdFromName
                                (Organizations.GetIfConfigured(), organization), 
                                    repId, user, CmEnvironment.MachineName);
                });
        }
    }
}
