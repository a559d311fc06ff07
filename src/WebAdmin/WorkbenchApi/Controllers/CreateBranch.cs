/*
 * Creates a branch in a workbench repository. Create resolves the organization id, then runs
 * CreateOnWorkbench inside AuthenticatedCall for that organization and user. CreateOnWorkbench
 * fills a BranchInfo, picks its parent branch and starting changeset, and has the server branch
 * handler create it. It then looks up the changeset number the new branch reports, so the model
 * can carry that changeset's guid as the branch head.
 */
using System;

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
    /// <summary>
    /// Creates a child branch in a workbench. With a changeset the branch starts there, as a child
    /// of that changeset's branch; without one it starts at the head of the main branch. A missing
    /// name gets a generated one.
    /// </summary>
    internal static class CreateBranch
    {
        internal static WorkbenchBranchModel Create(
            string organization,
            RepId workbenchRepId,
            string branchName,
            ChangesetInfo baseChangeset,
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
                    return CreateOnWorkbench(
                        orgId, workbenchRepId, branchName, baseChangeset, user);
                });
        }

        static WorkbenchBranchModel CreateOnWorkbench(
            uint orgId,
            RepId workbenchRepId,
            string branchName,
            ChangesetInfo baseChangeset,
            SEID user)
        {
            BranchInfo branchInfo = new BranchInfo();
            branchInfo.RepId = workbenchRepId;
            // The "N" format writes the guid as 32 hex digits without hyphens. The result is
            // "branch-" followed by those digits, which makes a name that is unlikely to clash on
            // a repeated call.
            branchInfo.Name = string.IsNullOrEmpty(branchName)
                ? $"branch-{Guid.NewGuid().ToString("N")}"
                : branchName;

            if (baseChangeset != null)
            {
                // The given changeset already carries its branch id and number, so no lookup is
                // needed on this path.
                branchInfo.ParentBranch = baseChangeset.BranchId;
                branchInfo.Changeset = baseChangeset.ChangesetId;
            }
            else
            {
                // The main branch is found by its internal guid rather than by name, and its
                // Changeset value gives the starting point.
                BranchInfo mainBranch = DataQueryFactory.Get().GetBranchInfoFromGuid(
                    orgId,
                    workbenchRepId,
                    InternalGuids.MainBranch,
                    Constants.IMPLICIT_TRANSACTION);

                branchInfo.ParentBranch = mainBranch.Id;
                branchInfo.Changeset = mainBranch.Changeset;
            }

            BranchInfo created = GetBranchHandler().CreateBranch(
                orgId,
                branchInfo,
                user,
                Constants.IMPLICIT_TRANSACTION,
                user,
                CmEnvironment.MachineName);

            // The handler returns a changeset number, so this lookup turns that number into the
            // guid the model needs.
            ChangesetInfo head = DataQueryFactory.Get().FindChangesetByNumber(
                orgId,
                workbenchRepId,
                created.Changeset,
                Constants.IMPLICIT_TRANSACTION);

            return new WorkbenchBranchModel
            {
                BranchGuid = created.GUID,
                BranchName = created.Name,
                BranchHeadGuid = head.GUID
            };
        }

        static IServerBranchHandler GetBranchHandler()
        {
            // The handler is looked up by name on every call and cast. A service of another type
            // would make the cast throw InvalidCastException.
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }
    }
}
