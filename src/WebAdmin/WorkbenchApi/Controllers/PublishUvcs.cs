/*
 * Publishes a workbench's pending changes to its connected target repository. Publish first checks
 * that the operation is allowed, then diffs the workbench's base changeset against its current
 * one. If anything changed, it creates a uniquely named branch at the connection's loaded
 * changeset, replays the diffs onto it through ApplyWorkbenchChanges and checks them in. It then
 * rereads the connection to find the new loaded changeset and records that changeset's GUID
 * against the workbench changeset. Finally it tries to promote the branch, and on a promote
 * conflict it leaves the result on the sub-branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.CloudWorkspace;
using Codice.Utils;
using WebAdmin.WorkspaceApi.Controllers;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class PublishUvcs
    {
        internal static PublishResult Publish(
            uint orgId,
            RepId workbenchRepId,
            string comment,
            SEID user)
        {
            // Only the first connection of the workbench is used, and First throws if the
            // workbench has none.
            UvcsConnectionInfo connection =
                WorkspaceQueryFactory.Get().GetUvcsConnections(orgId, workbenchRepId).First();

            // Check supplies the base and current changeset ids used for the diff, and its middle
            // out value is discarded.
            Codice.CM.Server.CloudWorkspace.CheckAllowedPublishOperation.Check(
                orgId,
                workbenchRepId,
                out long baseChangesetId,
                out string _,
                out long wkCurrentChangesetId);

            List<Codice.CM.Common.Merge.Difference> diffs =
                Codice.CM.Server.CloudWorkspace.GetWorkspaceDiffs.Get(
                    orgId,
                    workbenchRepId,
                    baseChangesetId,
                    wkCurrentChangesetId,
                    user,
                    CmEnvironment.MachineName
                );

            // With nothing to publish, the existing sync attribute value is moved onto the current
            // changeset and no branch is created.
            if (diffs.Count == 0)
            {
                WorkbenchSyncChangesetAttribute.MoveExistingValue(
                    orgId,
                    workbenchRepId,
                    wkCurrentChangesetId);

                return PublishResult.Empty;
            }

            WorkspaceUvcsConnectionMetadata uvcsConnectionMetadata =
                new WorkspaceUvcsConnectionMetadata(
                    connection.Id,
                    connection.Path,
                    GetSecuredCloudWorkspaceHandler().GetUvcsConnectionMetadata(
                        orgId,
                        workbenchRepId,
                        connection.Id,
                        user,
                        CmEnvironment.MachineName));

            // The "N" format yields 32 hex digits with no hyphens, so the name is "pr-" followed
            // by 32 characters and is new on each publish.
            string publicationBranchName = $"pr-{Guid.NewGuid().ToString("N")}";

            // The branch is a child of the connection's TargetId and starts at LoadedChangesetId,
            // the target changeset the workbench last loaded.
            BranchInfo coBranch = CreateNewBranch(
                orgId,
                connection.TargetRepId,
                connection.TargetId,
                publicationBranchName,
                connection.LoadedChangesetId,
                user);

            ApplyWorkbenchChanges.Apply(
                orgId,
                workbenchRepId,
                diffs,
                uvcsConnectionMetadata,
                coBranch,
                user);

            // Every difference's Path is checked in, so a moved item contributes its destination
            // path.
            List<string> checkinPaths = diffs.Select(d => d.Path).ToList();

            CheckinOperation.RunCheckin(
                orgId,
                workbenchRepId,
                checkinPaths,
                comment ?? String.Empty,
                WebAdmin.WorkspaceApi.Controllers.GetWorkingTree.FromChangesetId(
                    orgId,
                    workbenchRepId,
                    wkCurrentChangesetId,
                    user),
                uvcsConnectionMetadata,
                coBranch,
                false,
                Constants.IMPLICIT_TRANSACTION,
                user
                );

            // The loaded changeset id is captured before the connection is reread. If it is
            // unchanged after the check-in, no new changeset was produced and Empty is returned.
            long previousLoadedChangesetId = connection.LoadedChangesetId;

            connection = WorkspaceQueryFactory.Get().GetUvcsConnections(orgId, workbenchRepId).First();

            if (previousLoadedChangesetId == connection.LoadedChangesetId)
            {
                return PublishResult.Empty;
            }

            ChangesetInfo changesetInfo =
                GetItemHandler().GetChangesetInfo(
                    orgId,
                    connection.TargetRepId,
                    connection.LoadedChangesetId,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    CmEnvironment.MachineName);

            if (changesetInfo == null)
            {
                // A missing changeset record for the new loaded id is reported as
                // CHANGESET_DOESNTEXIST with that id.
                throw new CmException("CHANGESET_DOESNTEXIST", connection.LoadedChangesetId);
            }
            string changesetInfoGuid = changesetInfo.GUID.ToString();

            // This links the workbench's current changeset to the target changeset GUID. Because
            // it runs before promotion, the link is stored whether promotion succeeds or
            // conflicts.
            WorkbenchSyncChangesetAttribute.Set(
               orgId,
               workbenchRepId,
               wkCurrentChangesetId,
               changesetInfoGuid);

            try
            {
                GetBranchHandler().PromoteBranch(
                    orgId,
                    connection.TargetRepId,
                    coBranch.Id,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    CmEnvironment.MachineName);

                return PublishResult.BuildOnTargetBranch(changesetInfoGuid);
            }
            catch (CmException ex) when (ex.KeyMessage == "BRANCH_PROMOTE_CONFLICT")
            {
                // Only the BRANCH_PROMOTE_CONFLICT key is handled here, returning the branch name
                // so the caller can find the changes. Any other CmException propagates.
                return PublishResult.BuildOnSubbranch(
                    changesetInfoGuid,
                    coBranch.BranchName);
            }
        }

        /// <summary>
        /// Builds a BranchInfo rooted at the given parent branch and changeset, then creates it
        /// through the branch handler, passing user both as the owner and as the caller.
        /// </summary>
        private static BranchInfo CreateNewBranch(
            uint orgId,
            RepId repId,
            long parentBranchId,
            string branchName,
            long csetId,
            SEID user)
        {
            BranchInfo branchInfo = new BranchInfo();
            branchInfo.Name = branchName;
            branchInfo.Changeset = csetId;
            branchInfo.ParentBranch = parentBranchId;
            branchInfo.RepId = repId;

            return GetBranchHandler().CreateBranch(
                orgId,
                branchInfo,
                user,
                Constants.IMPLICIT_TRANSACTION,
                user,
                CmEnvironment.MachineName);
        }

        private static IServerCloudWorkspaceHandler GetSecuredCloudWorkspaceHandler()
        {
            // The cloud workspace handler is looked up by the service name "CloudWorkspaceHandler"
            // on each call.
            return ServiceGarage.Get().FindService<IServerCloudWorkspaceHandler>("CloudWorkspaceHandler");
        }

        private static IServerBranchHandler GetBranchHandler()
        {
            // The branch and item handlers come from external service lookups and are cast to
            // their server interfaces.
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }
    }
}
