/*
 * Deletes one branch of a workbench repository. The organization name is first turned into its
 * numeric id. Then the branch handler, looked up by name from ServiceGarage, is asked to delete
 * the branch inside AuthenticatedCall.RunForOrganization.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe.Server;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class DeleteBranch
    {
        internal static void Delete(
            string organization,
            RepId workbenchRepId,
            long branchId,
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
                    // Passes the IncludeChangesets option and an implicit transaction, and tags
                    // the request with this machine's name.
                    GetBranchHandler().DeleteBranch(
                        orgId,
                        workbenchRepId,
                        branchId,
                        DeleteBranchOptions.IncludeChangesets,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        Codice.CM.Common.CmEnvironment.MachineName);
                },
                /* isWrite */ false);
        }

        static IServerBranchHandler GetBranchHandler()
        {
            // Looked up on every call with no caching; the cast throws if the service registered
            // under that name has another type.
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }
    }
}
