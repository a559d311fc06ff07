/*
 * Checks in a chosen list of changed cloud-workspace items to the workspace's UVCS connection.
 * Checkin resolves the organization id up front, then runs CheckinItems under a workspace lock
 * held for a fresh transaction id. CheckinItems requires a valid connection and reads the working
 * tree at the main branch head. It computes pending changes and rejects the request when a
 * requested item is not among them. Local-only changes of the requested items go to the UVCS
 * checkout branch before the check-in runs. Conflict and merge-needed exceptions from the check-in
 * become 409 problem responses, and the finally block releases the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Data;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Status;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;


namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class UvcsCheckin
    {
        public static IActionResult Checkin(
            string organization,
            RepId cloudWkRepId,
            List<string> items,
            string comment,
            bool bIgnoreCase,
            SEID user,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            // Resolved outside RunForOrganization, so a failed lookup is raised before the
            // authenticated call starts.
            uint cloudOrgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => CheckinItems(cloudOrgId, cloudWkRepId, items, comment, bIgnoreCase, user));
        }

        static IActionResult CheckinItems(
            uint cloudOrgId,
            RepId cloudWkRepId,
            List<string> items,
            string comment,
            bool bIgnoreCase,
            SEID user)
        {
            // Shared by the workspace lock, ApplyLocalChanges and RunCheckin, and used to release
            // the lock afterwards.
            Guid checkinTransactionId = Guid.NewGuid();

            LockCloudWorkspace.Lock(cloudOrgId, cloudWkRepId, checkinTransactionId);
            try
            {
                List<WorkspaceUvcsConnectionMetadata> uvcsConnections =
                    GetWorkspaceUvcsConnectionMetadatas.Get(cloudOrgId, cloudWkRepId, user);

                if (!CheckUvcsConnection.TryEnsureRequiredValidConnection(
                    uvcsConnections, out ObjectResult badRequestResult))
                    return badRequestResult;

                // The tree comes from the head changeset of the repository's main branch, not from
                // a changeset given by the caller.
                TreeNode cloudWkTree = GetWorkingTree.FromChangesetId(
                    cloudOrgId,
                    cloudWkRepId,
                    GetMainBranch.FromRep(cloudOrgId, cloudWkRepId, user).Changeset,
                    user);

                List<ChangeInfo> pendingChanges = GetPendingChanges(
                    cloudOrgId,
                    cloudWkRepId,
                    cloudWkTree,
                    uvcsConnections,
                    bIgnoreCase,
                    user);

                // With no pending changes at all, every requested item is reported as not changed.
                if (pendingChanges == null || pendingChanges.Count == 0)
                    return BuildNotChangedItemsBadRequest(items);

                // The set removes duplicates using the chosen case rule, e.g. with bIgnoreCase
                // "/A.txt" and "/a.txt" become one entry. Its comparer is reused by Except and
                // Contains below.
                var indexedItems = new HashSet<string>(items,
                    bIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

                // For example, items {"/a", "/b"} with pending paths {"/a"} give ["/b"], and the
                // request is rejected with 400 before anything is written.
                List<string> notChangedItems = indexedItems.Except(pendingChanges.Select(c => c.Path), indexedItems.Comparer).ToList();
                if (notChangedItems.Count > 0)
                    return BuildNotChangedItemsBadRequest(notChangedItems);

                // Only the first connection is used from here on.
                WorkspaceUvcsConnectionMetadata uvcsConnection = uvcsConnections[0];

                if (!CheckUvcsConnection.TryEnsureValidTargetForWriteOperation(
                    uvcsConnection, "Check-in", out ObjectResult badTargetResult))
                    return badTargetResult;

                // The same checkout branch is handed to both ApplyLocalChanges and RunCheckin.
                BranchInfo checkoutBranch = GetCheckoutBranch.FromUvcsConnection(
                    uvcsConnection.Metadata.Server,
                    uvcsConnection.Metadata.RepositoryId,
                    uvcsConnection.Metadata.TargetId,
                    uvcsConnection.Metadata.TargetType);

                // Only pending changes of requested items whose types pass IslocalChange are
                // applied; the Where is evaluated lazily by the callee. Path matching uses the
                // set's comparer.
                ApplyLocalChanges.Apply(
                    cloudOrgId,
                    cloudWkRepId,
                    pendingChanges.Where(c => IslocalChange(c.ChangeTypes) && indexedItems.Contains(c.Path)),
                    uvcsConnection,
                    checkoutBranch,
                    bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal,
                    user,
                    checkinTransactionId);

                try
                {
                    // RunCheckin receives the original items list, not the deduplicated set, and
                    // the tree read before the local changes were applied.
                    CheckinOperation.RunCheckin(
                        cloudOrgId,
                        cloudWkRepId,
                        items,
                        comment,
                        cloudWkTree,
                        uvcsConnection,
                        checkoutBranch,
                        bIgnoreCase,
                        checkinTransactionId,
                        user);
                }
                catch (CheckinConflictsException e)
                {
                    return BuildProblemResult.BuildFromProblemDetails(
                        BuildProblemDetailFromCheckinConflictsError(e));
                }
                catch (CmMergeNeededException e)
                {
                    return BuildProblemResult.BuildFromProblemDetails(
                        BuildProblemDetailFromMergeNeededError(e));
                }

                // Success returns 200 with no body.
                return new OkResult();
            }
            finally
            {
                LockCloudWorkspace.ReleaseLocks(checkinTransactionId);
            }
        }

        /// <summary>
        /// Maps a conflicts exception to a 409 problem. Its type is the exception's key message,
        /// and the extra "conflicts" entry holds one description per conflict.
        /// </summary>
        static ProblemDetails BuildProblemDetailFromCheckinConflictsError(CheckinConflictsException ex)
        {
            var result = new ProblemDetails()
            {
                Status = 409,
                Type = ex.KeyMessage,
                Title = "Pending changes are in conflict with new changes on UVCS",
                Detail = ex.Message
            };
            result.Extensions["conflicts"] = ex.Conflicts.Select(c => c.Description).ToList();

            return result;
        }

        /// <summary>
        /// Same 409 shape as the conflicts case, without the conflicts list.
        /// </summary>
        static ProblemDetails BuildProblemDetailFromMergeNeededError(CmMergeNeededException ex)
        {
            return new ProblemDetails()
            {
                Status = 409,
                Type = ex.KeyMessage,
                Title = "There are new changes on UVCS, the check-in cannot continue.",
                Detail = ex.Message
            };
        }

        /// <summary>
        /// Indexes the connections by path with a comparer matching the case setting, and asks only
        /// for the change kinds listed in the mask.
        /// </summary>
        static List<ChangeInfo> GetPendingChanges(
            uint orgId,
            RepId cloudWkRepId,
            TreeNode cloudWkTree,
            List<WorkspaceUvcsConnectionMetadata> uvcsConnections,
            bool bIgnoreCase,
            SEID user)
        {
            // Load and ExternalChanges are not checkeable
            return SearchChanges.Search(
                orgId,
                cloudWkRepId,
                cloudWkTree,
                BuildUvcsConnectionsIndex.ByPath(
                    uvcsConnections,
                    bIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal),
                bIgnoreCase,
                ChangeTypes.Private |
                    ChangeTypes.Added |
                    ChangeTypes.Deleted |
                    ChangeTypes.LocallyDeleted |
                    ChangeTypes.Changed |
                    ChangeTypes.CheckedOut |
                    ChangeTypes.Copied |
                    ChangeTypes.Replaced |
                    ChangeTypes.Moved |
                    ChangeTypes.Ignored,
                SearchChanges.DefaultLoadFilterRules,
                user);
        }

        /// <summary>
        /// Decides which changes are applied locally before the check-in. Traced: Changed alone
        /// returns true; Changed|CheckedOut returns false; LocallyDeleted|CheckedOut returns true;
        /// Added alone returns false, since it lacks every type in the first mask.
        /// </summary>
        static bool IslocalChange(ChangeTypes changeTypes)
        {
            // let the update phase complete everything else
            if (!changeTypes.ContainsAny(
                ChangeTypes.Private |
                ChangeTypes.LocallyDeleted |
                ChangeTypes.Changed |
                ChangeTypes.LocallyMoved |
                ChangeTypes.Ignored))
                return false;

            // A checked-out item counts only if it was locally deleted.
            if (!changeTypes.ContainsAny(ChangeTypes.CheckedOut))
                return true;

            return changeTypes.ContainsAny(ChangeTypes.LocallyDeleted);
        }

        /// <summary>
        /// One item gives a singular message; ["/a", "/b"] gives "The following items are not
        /// changed in the workspace: '/a', '/b'."
        /// </summary>
        static ObjectResult BuildNotChangedItemsBadRequest(List<string> missingItems)
        {
            if (missingItems.Count == 1)
                return BuildProblemResult.FromBadRequestMessage(
                    $"The item '{missingItems[0]}' is not changed in the workspace.");

            return BuildProblemResult.FromBadRequestMessage(
                $"The following items are not changed in the workspace: '{string.Join("', '", missingItems)}'.");
        }
    }
}
