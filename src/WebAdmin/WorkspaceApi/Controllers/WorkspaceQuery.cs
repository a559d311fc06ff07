/*
 * Reads the main branch info of a repository for an organization by name. The lookup runs inside
 * an authenticated call and uses the branch handler found in the service registry.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe.Server;
using Codice.Utils;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkspaceApi.Controllers
{
    internal static class WorkspaceQuery
    {
        internal static BranchInfo GetMainBranch(string organization, RepId repId, SEID seid, PlasticMethodCall methodCall)
        {
            // The organization id is resolved inside the callback, and the main branch is looked
            // up by its internal GUID under an implicit transaction.
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetBranchHandler().GetBranchInfo(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, InternalGuids.MainBranch, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
        }
    }
}
