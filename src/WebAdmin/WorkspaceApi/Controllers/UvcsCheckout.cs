/*
 * Checks out cloud-workspace items on the UVCS connection's checkout branch and locks the files a
 * lock rule covers. Checkout resolves the organization and runs CheckoutItems, which locks the
 * workspace, validates the connection and target, and then calls CheckoutItemsForUvcsConnection.
 * SaveFile also calls that method directly, under its own lock and transaction id. It resolves the
 * branch and lock rule and reuses or builds the connection's changed tree. CheckoutOperation then
 * marks each item and collects lockable files, which are locked on the UVCS server in one call.
 * Finally the changed tree is stored back into the connection metadata and persisted under the
 * transaction id.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Data;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;


namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class UvcsCheckout
    {
        /// <summary>
        /// The organization id is resolved before the authenticated call starts, as in UvcsCheckin.
        /// </summary>
        public static IActionResult Checkout(
            string organization,
            RepId cloudWkRepId,
            List<string> items,
            bool bIgnoreCase,
            SEID user,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => CheckoutItems(orgId, cloudWkRepId, items, bIgnoreCase, user));
        }

        /// <summary>
        /// Both callers hold the workspace lock under updateMetadataTrId before calling this. The
        /// method changes the passed metadata in place, setting both its ChangedTree and its Id.
        /// </summary>
        internal static void CheckoutItemsForUvcsConnection(
            uint orgId,
            RepId cloudWkRepId,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            List<string> items,
            bool bIgnoreCase,
            SEID user,
            Guid updateMetadataTrId)
        {
            BranchInfo coBranch = GetCheckoutBranch.FromUvcsConnection(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                uvcsConnection.Metadata.TargetId,
                uvcsConnection.Metadata.TargetType);

            LockRule lockRule = GetLockRule.FromCheckoutBranch(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                coBranch);

            // With no lock rule the filter stays null, so CheckoutOperation collects nothing and
            // no lock request is sent.
            LockedFilesFilter lockFilter = lockRule == null ?
                null : new LockedFilesFilter(lockRule.Rules);

            // Reusing the stored changed tree keeps earlier checkouts. Only when none is stored is
            // a fresh one built from the workspace tree.
            WorkspaceTreeChangedNode uvcsChangedTree =
                uvcsConnection.Metadata.ChangedTree ??
                ConvertToWorkspaceTreeChangedNode.FromTreeNode(uvcsConnection.Metadata.WorkspaceTree);

            List<ExtendedLockRepItem> itemsToLock = new List<ExtendedLockRepItem>();

            CheckoutOperation(
                uvcsConnection.Path,
                uvcsConnection.Metadata.WorkspaceTree,
                uvcsChangedTree,
                items,
                lockFilter,
                coBranch,
                bIgnoreCase,
                user,
                itemsToLock);

            // Locking happens before the metadata is saved, so an exception here leaves the
            // persisted metadata unchanged.
            LockCheckedOutItems(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                orgId,
                cloudWkRepId,
                coBranch,
                itemsToLock,
                user);

            // Stores the tree, including one built just above, so the next checkout reuses it. The
            // Id is replaced by the value returned from the update.
            uvcsConnection.Metadata.ChangedTree = uvcsChangedTree;
            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                orgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);
        }

        /// <summary>
        /// The early returns and the success path all pass through the finally block, which
        /// releases the workspace lock.
        /// </summary>
        static IActionResult CheckoutItems(
            uint orgId,
            RepId cloudWkRepId,
            List<string> items,
            bool bIgnoreCase,
            SEID user)
        {
            Guid updateMetadataTrId = Guid.NewGuid();

            LockCloudWorkspace.Lock(orgId, cloudWkRepId, updateMetadataTrId);
            try
            {
                List<WorkspaceUvcsConnectionMetadata> uvcsConnections =
                    GetWorkspaceUvcsConnectionMetadatas.Get(orgId, cloudWkRepId, user);

                if (!CheckUvcsConnection.TryEnsureRequiredValidConnection(
                        uvcsConnections, out ObjectResult erroResult))
                        return erroResult;

                WorkspaceUvcsConnectionMetadata uvcsConnection = uvcsConnections[0];

                if (!CheckUvcsConnection.TryEnsureValidTargetForWriteOperation(
                    uvcsConnection, "Checkout", out erroResult))
                    return erroResult;

                CheckoutItemsForUvcsConnection(
                    orgId,
                    cloudWkRepId,
                    uvcsConnection,
                    items,
                    bIgnoreCase,
                    user,
                    updateMetadataTrId);

                return new OkResult();
            }
            finally
            {
                LockCloudWorkspace.ReleaseLocks(updateMetadataTrId);
            }
        }

        /// <summary>
        /// An empty list returns without contacting the UVCS server. Otherwise all collected items
        /// go in a single request, tagged with the cloud workspace repository's name and the
        /// checkout branch id.
        /// </summary>
        static void LockCheckedOutItems(
            string uvcsServer,
            RepId uvcsRepId,
            uint cloudOrgId,
            RepId cloudWkRepId,
            BranchInfo coBranch,
            List<ExtendedLockRepItem> itemsToLock,
            SEID user)
        {
            if (itemsToLock.Count == 0)
                return;

            GetTargetHandler.GetItemHandler(uvcsServer).LockExtendedItems(
                uvcsRepId,
                new ExtendedLockRepSource()
                {
                    WorkspaceName = RepositoryQueryFactory.Get().GetRepositoryInfo(cloudOrgId, cloudWkRepId).Name,
                    BranchId = coBranch.Id,
                    LockItems = itemsToLock.ToArray()
                },
                LockOptions.None);
        }

        /// <summary>
        /// Item paths are converted to paths relative to the connection before checkout. A failed
        /// checkout with no node throws ITEM_NOT_FOUND and stops the loop; items handled earlier
        /// stay marked in the changed tree, but nothing is locked or saved. A failed checkout that
        /// still returns a node is skipped. Directories are never locked, and files are queued only
        /// when a filter exists and reports them lockable.
        /// </summary>
        static void CheckoutOperation(
            string uvcsConnectionPath,
            TreeNode uvcsWkTree,
            WorkspaceTreeChangedNode uvcsChangedTree,
            List<string> items,
            LockedFilesFilter lockFilter,
            BranchInfo coBranch,
            bool bIgnoreCase,
            SEID user,
            List<ExtendedLockRepItem> itemsToLock)
        {
            StringComparison pathComparison = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            foreach (var item in items)
            {
                ReadOnlySpan<char> uvcsPath =
                    GetUvcsPathFromFullPath.AsSpan(item, uvcsConnectionPath);

                // the returned changedNode represents the checked-out item
                if (!TreeOperations.TryCheckout(
                    uvcsPath,
                    coBranch.Id,
                    user,
                    uvcsChangedTree,
                    uvcsWkTree,
                    pathComparison,
                    null,
                    out WorkspaceTreeChangedNode checkoutChangedNode))
                {
                    if(checkoutChangedNode == null)
                        throw new CmException("ITEM_NOT_FOUND", item);
                    continue;
                }

                if (checkoutChangedNode.IsDirectory())
                    continue;

                if (lockFilter == null)
                    continue;

                // The span is copied to a string once and reused for both the lockability check
                // and the lock item.
                string relativeItemPath = new string(uvcsPath);
                if (!lockFilter.IsLockable(relativeItemPath))
                    continue;

                itemsToLock.Add(
                    BuildLockRepItem.FromChangedNode(
                        relativeItemPath, checkoutChangedNode));
            }
        }
    }
}
