/*
 * Promotes a branch of a workbench repository and reports the branch that the resulting changeset
 * belongs to. Promote resolves the organization id and runs PromoteOnWorkbench inside an
 * authenticated call. PromoteOnWorkbench asks the branch handler to promote, loads the returned
 * changeset and updates the checkin gate attribute. It then loads that changeset's branch to build
 * the model.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class PromoteBranch
    {
        internal static WorkbenchBranchModel Promote(
            string organization,
            RepId workbenchRepId,
            long branchId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                delegate
                {
                    return PromoteOnWorkbench(
                        orgId,
                        workbenchRepId,
                        branchId,
                        user);
                });
        }

        private static WorkbenchBranchModel PromoteOnWorkbench(
            uint orgId,
            RepId workbenchRepId,
            long branchId,
            SEID user)
        {
            // The handler returns a changeset number, and every later step works from that number
            // rather than from branchId.
            long headch = GetBranchHandler().PromoteBranch(
                orgId,
                workbenchRepId,
                branchId,
                Constants.IMPLICIT_TRANSACTION,
                user,
                CmEnvironment.MachineName);

            // The changeset's own BranchId, not the promoted branchId, drives both the gate update
            // and the returned branch. The model therefore describes the branch the new changeset
            // is on.
            ChangesetInfo changeset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId,
                workbenchRepId,
                headch,
                Constants.IMPLICIT_TRANSACTION);

            // A promote onto the main branch opens the checkin gate that publishing checks.
            WorkbenchCheckinGateAttribute.UpdateAfterPromote(
                orgId, workbenchRepId, changeset.BranchId, user);

            BranchInfo branchInfo = DataQueryFactory.Get().GetBranchInfo(
                orgId,
                workbenchRepId,
                changeset.BranchId,
                Constants.IMPLICIT_TRANSACTION);

            // The display name comes from BranchHandler.GetBranchName, which takes the stored name
            // and the parent branch together.
            return new()
            {
                BranchGuid = branchInfo.GUID,
                BranchName = BranchHandler.GetBranchName(
                    orgId, workbenchRepId, branchInfo.Name, branchInfo.ParentBranch),
                BranchHeadGuid = changeset.GUID
            };
        }

        /// <summary>
        /// Looks up the named external service on each call and casts it to the branch handler
        /// interface.
        /// </summary>
        private static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }
    }
}
