/*
 * Deletes a whole workbench repository. The organization name is resolved to its numeric id first,
 * and the repository handler's DeleteRepository call then runs as the lambda given to
 * AuthenticatedCall.RunForOrganization with the caller's SEID and method call.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using PlasticPipe.Server;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class DeleteWorkbench
    {
        internal static void Delete(
            string organization,
            RepId workbenchRepId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            WebAdmin.WebApi.Controllers.Queries.AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () =>
                {
                    GetRepositoryHandler().DeleteRepository(
                        orgId,
                        workbenchRepId,
                        user,
                        Codice.CM.Common.CmEnvironment.MachineName);
                },
                /* isWrite */ false);
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            // Fetched from ServiceGarage by its registered name each time; a service of another
            // type under that name makes the cast throw.
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }
    }
}
