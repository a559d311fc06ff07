/*
 * Deletes items from a workspace or a workbench changeset by checking in a tree where each given
 * path is marked deleted. DeleteOnWorkspace runs under a workspace lock and validates any linked
 * connection. When there is exactly one linked connection, it also deletes the paths in that
 * target, and it answers with an HTTP result. DeleteOnWorkbench skips locking and connections and
 * returns the GUID of the changeset it creates. Both paths normalize the item paths, build the
 * delete tree from csetId and check in through PerformCheckin.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using Codice.CM.Server.Merge;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class DeleteItem
    {
        public static IActionResult DeleteOnWorkspace(
            string organization,
            RepId repId,
            long brId,
            long csetId,
            List<DeleteRequest.Item> items,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate
                {
                    return DoDelete(orgId, repId, brId, csetId, items,
                        bIgnoreCase, user);
                });
        }

        internal static Guid DeleteOnWorkbench(
            string organization,
            RepId repId,
            long brId,
            long csetId,
            List<string> items,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // The delegate returns only the new changeset id; its GUID is fetched afterwards with
            // a separate lookup.
            long createdChangesetId = AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate
                {
                    return DoDeleteOnWorkbench(orgId, repId, brId, csetId,
                        items, bIgnoreCase, user);
                });

            ChangesetInfo createdChangeset = ObjectFinder.FindChangeset(
                organization, repId, createdChangesetId, user, methodCall);

            return createdChangeset.GUID;
        }

        static IActionResult DoDelete(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            List<DeleteRequest.Item> items,
            bool bIgnoreCase,
            SEID user)
        {
            List<string> itemPathAndRevs = items.Select(item => item.Path).ToList();

            NormalizePaths(itemPathAndRevs);

            Guid codiceLockTrId = Guid.NewGuid();
            // Every return inside the try, including the validation error results, still releases
            // the lock in finally.
            LockCloudWorkspace.Lock(orgId, repId, codiceLockTrId);
            try
            {
                List<WorkspaceUvcsConnectionMetadata> metadatas =
                    GetWorkspaceUvcsConnectionMetadatas.Get(orgId, repId, user);

                ObjectResult errorConnToValidate;
                // A broken connection yields its error result before any tree is built or any item
                // is changed.
                if (!CheckUvcsConnection.
                        TryEnsureValidConnectionIfExists(metadatas, out errorConnToValidate))
                    return errorConnToValidate;

                ChangedNode chgTree = BuildValidatedDeleteTree(orgId, repId, csetId,
                    itemPathAndRevs, bIgnoreCase, user);

                // Only a single connection triggers the remote delete; with none or several
                // connections, only the local checkin runs.
                if (metadatas.Count == 1)
                {
                    WorkspaceUvcsConnectionMetadata metadata = metadatas[0];

                    ObjectResult errorTargetToValidate;
                    if (!CheckUvcsConnection.
                            TryEnsureValidTargetForWriteOperation(metadata, "Delete", out errorTargetToValidate))
                        return errorTargetToValidate;

                    // The paths are copied so that Clean can drop entries for the target while the
                    // full list still drives the local checkin.
                    List<string> itemsToDeleteInTarget =
                        new List<string>(itemPathAndRevs);

                    CleanNoControlledPaths.Clean(metadata.Path, metadata.Metadata.WorkspaceTree, itemsToDeleteInTarget, bIgnoreCase);

                    if (itemsToDeleteInTarget.Count > 0)
                        UvcsDelete.DeleteItemsForUvcsConnection(orgId, repId, metadata,
                            itemsToDeleteInTarget, bIgnoreCase, codiceLockTrId, user);
                }

                // keepLocks is true here, and the finally block releases the locks by the same
                // trId.
                PerformCheckin(orgId, repId, brId, csetId,
                    chgTree, true, user, codiceLockTrId);
            }
            finally
            {
                LockCloudWorkspace.ReleaseLocks(codiceLockTrId);
            }

            return new OkResult();
        }

        static long DoDeleteOnWorkbench(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            List<string> items,
            bool bIgnoreCase,
            SEID user)
        {
            List<string> itemPathAndRevs = new List<string>(items);

            NormalizePaths(itemPathAndRevs);

            // No workspace lock is taken here; the fresh id only reaches Checkin.Perform, with
            // keepLocks false.
            Guid codiceLockTrId = Guid.NewGuid();

            ChangedNode chgTree = BuildValidatedDeleteTree(orgId, repId, csetId,
                itemPathAndRevs, bIgnoreCase, user);

            return PerformCheckin(orgId, repId, brId, csetId,
                chgTree, false, user, codiceLockTrId);
        }

        static ChangedNode BuildValidatedDeleteTree(
            uint orgId,
            RepId repId,
            long csetId,
            List<string> paths,
            bool bIgnoreCase,
            SEID user)
        {
            TreeNode workingTree = GetWorkingTree.FromChangesetId(orgId, repId, csetId, user);

            return GenerateChangedTreeForItem(workingTree, paths, bIgnoreCase);
        }

        static long PerformCheckin(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            ChangedNode chgTree,
            bool keepLocks,
            SEID user,
            Guid trId)
        {
            // Try precedes Perform over the same tree. The created changeset id is returned for
            // the workbench path and ignored by DoDelete.
            Checkin.Try(orgId, repId, brId, csetId, chgTree, user);

            return Checkin.Perform(orgId, repId, brId, csetId,
                chgTree, keepLocks, trId, user).CreatedChangesetId;
        }

        static void NormalizePaths(List<string> paths)
        {
            // Mutates the list in place, so "src/a.cs" becomes "/src/a.cs"; paths that are already
            // absolute stay unchanged.
            for (int i = 0; i < paths.Count; i++)
            {
                if (!paths[i].StartsWith("/"))
                    paths[i] = "/" + paths[i];
            }
        }

        static ChangedNode GenerateChangedTreeForItem(
            TreeNode workingTree,
            List<string> paths,
            bool bIgnoreCase)
        {
            ChangedNode result = ChangedTreeOperations.BuildChangedNode(workingTree);

            foreach (string path in paths)
            {
                // Finds an existing node in the changed tree built from the working tree,
                // honouring bIgnoreCase.
                ChangedNode deletedNode = BuildChangedNode.FromExistingPath(path, result, bIgnoreCase);

                deletedNode.Status = TreeNodeStatus.Deleted;
                // Clearing children leaves each deleted node as a single change with nothing
                // beneath it, so deleting "/art" carries no entries for files under "/art".
                deletedNode.ClearChildren();
            }

            ChangedTreeOperations.CutNodesFromTree(result);

            return result;
        }
    }
}
