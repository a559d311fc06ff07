/*
 * Fetches a repository's main branch for a user by asking the registered BranchHandler service for
 * the fixed main-branch guid, inside an implicit transaction and passing this machine's name.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetMainBranch
    {
        internal static BranchInfo FromRep(uint orgId, RepId repId, SEID user)
        {
            return GetBranchHandler().GetBranchInfo(
                orgId,
                repId,
                InternalGuids.MainBranch,
                Constants.IMPLICIT_TRANSACTION,
                user,
                CmEnvironment.MachineName);
        }

        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }
    }
}
