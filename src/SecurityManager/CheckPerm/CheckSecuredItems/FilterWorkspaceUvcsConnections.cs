/*
 * Decides which workspace connections a user keeps by checking secured-item permissions on the
 * repository's main branch. Filter tries cheap shortcuts first: no connections, an administrator
 * user, no secured items, the same answer for every secured item, or only the root secured.
 * Otherwise FilterUvcsConnections loads the main branch changeset tree once, walks to each
 * connection's path with GetSubTreeForPath, and asks PruneTreeBySecuredItems.IsTreePruneNeeded
 * whether any node under that path fails the read check. A connection survives only when the user
 * holds all of view, rm, read, change, add, move and ci. The lookups arrive as interface
 * parameters, and the nested Default classes implement them through DataQueryFactory.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.Utils;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    public static class FilterWorkspaceUvcsConnections
    {
        /// <summary>
        /// Returns the input list itself when nothing is removed, or a new list otherwise; an empty
        /// list means every connection is dropped. Each shortcut below returns before any tree is
        /// loaded.
        /// </summary>
        internal static List<UvcsConnectionInfo> Filter(
            uint orgId,
            RepId repId,
            List<UvcsConnectionInfo> uvcsConnections,
            SEID user,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId,
            IGetMainBranchInfo getMainBranchInfo,
            IGetRootItemId getRootItemId,
            IGetChangesetTree getChangesetTree)
        {
            if (uvcsConnections.Count == 0)
                return uvcsConnections;

            if (seidRetriever.IsAdministrator(orgId, user))
                return uvcsConnections;

            BranchInfo mainBr = getMainBranchInfo.Get(orgId, repId);

            // Maps each secured item id that applies to the main branch to its ACL id. An empty
            // map means no item-level security applies, so only the branch ACL matters.
            Dictionary<long, long> securedItemAclIdByItemId = getSecuredItemAclIdByItemId.Get(orgId, repId, mainBr.BranchId);

            if (securedItemAclIdByItemId.Count == 0)
            {
                // With no secured items, the branch ACL decides for every connection at once:
                // lacking any of the seven permissions drops them all.
                if (!HasFullAccessToBranch(orgId, repId, mainBr.Id, mainBr.Owner, mainBr.FIdAcl, user, seidRetriever, aclRetriever, permissionCalculator))
                    return new List<UvcsConnectionInfo>(0);

                return uvcsConnections;
            }

            CheckSecuredItemPermissions checkSecuredItemPermissions = CheckSecuredItemPermissions.Build(
                orgId, repId, mainBr.Id, user, mainBr.Owner, securedItemAclIdByItemId,
                seidRetriever, aclRetriever, permissionCalculator);

            // Granted or Denied means every secured item gives the same answer for the full
            // permission set, so paths don't matter; any other result needs per-path checks.
            CheckSecuredItemPermissions.AccessResult accessForAllItems =
                checkSecuredItemPermissions.GetSameAccessAllItems(
                    Permissions.view |
                    Permissions.rm |
                    Permissions.read |
                    Permissions.change |
                    Permissions.add |
                    Permissions.move |
                    Permissions.ci);

            if (accessForAllItems == CheckSecuredItemPermissions.AccessResult.Granted)
                return uvcsConnections;

            if (accessForAllItems == CheckSecuredItemPermissions.AccessResult.Denied)
                return new List<UvcsConnectionInfo>(0);

            long rootItemId = getRootItemId.Get(orgId, repId);

            // When the root item is the only secured item, one check on the root decides for every
            // connection. The parent map can be empty because HasFullAccessToRoot passes -1 as the
            // root's parent.
            if (securedItemAclIdByItemId.Count == 1 &&
                securedItemAclIdByItemId.ContainsKey(rootItemId))
            {
                if (!HasFullAccessToRoot(rootItemId, new Dictionary<long, long>(0), checkSecuredItemPermissions))
                    return new List<UvcsConnectionInfo>(0);

                return uvcsConnections;
            }

            return FilterUvcsConnections(
                orgId, repId,
                uvcsConnections,
                mainBr.Changeset,
                rootItemId,
                getChangesetTree,
                getMainBranchInfo,
                checkSecuredItemPermissions);
        }

        /// <summary>
        /// Connections are walked from last to first, so RemoveAt(i) on the copy removes the same
        /// entry as in the input; removing a later index never shifts an earlier one. The copy is
        /// made on the first removal only. parentItemIdByItemId is shared across iterations and
        /// grows as paths are resolved, so checks can climb from any visited node towards the root.
        /// </summary>
        private static List<UvcsConnectionInfo> FilterUvcsConnections(
            uint orgId,
            RepId repId,
            List<UvcsConnectionInfo> uvcsConnections,
            long csetId,
            long rootItemId,
            IGetChangesetTree getChangesetTree,
            IGetMainBranchInfo getMainBranchInfo,
            CheckSecuredItemPermissions checkPermissions)
        {
            List<UvcsConnectionInfo> result = null;
            TreeNode rootNode = null;
            Dictionary<long, long> parentItemIdByItemId = new Dictionary<long, long>();

            for (int i = uvcsConnections.Count - 1; i >= 0; i--)
            {
                UvcsConnectionInfo uvcsConnection = uvcsConnections[i];

                // A "/" connection must first pass the full-access check on the root item before
                // its tree is examined.
                bool isRootPath = uvcsConnection.Path == "/";

                if (isRootPath &&
                    !HasFullAccessToRoot(rootItemId, parentItemIdByItemId, checkPermissions))
                {
                    result ??= new List<UvcsConnectionInfo>(uvcsConnections);
                    result.RemoveAt(i);
                    continue;
                }

                // The tree is loaded on the first connection that needs it and reused for the
                // rest.
                if (rootNode == null)
                {
                    rootNode = getChangesetTree.Get(orgId, repId, csetId);

                    if (rootNode == null)
                    {
                        // The changeset of the .main branch may have been deleted
                        // so try to get the root tree on the last changeset
                        csetId = getMainBranchInfo.Get(orgId, repId)?.Changeset ?? -1;

                        rootNode = csetId == -1 ?
                            null : getChangesetTree.Get(orgId, repId, csetId);

                        // If neither changeset tree can be loaded, no path can be resolved. Every
                        // connection is dropped, including ones already kept.
                        if (rootNode == null)
                            return new List<UvcsConnectionInfo>(0);
                    }
                }

                TreeNode subtree = isRootPath ?
                    rootNode : GetSubTreeForPath(uvcsConnection.Path.AsSpan(), rootNode, parentItemIdByItemId);

                if (subtree == null)
                {
                    result ??= new List<UvcsConnectionInfo>(uvcsConnections);
                    result.RemoveAt(i);
                    continue;
                }

                // The subtree's parent id comes from the entry GetSubTreeForPath just recorded,
                // while -1 marks "/" as having no parent. The connection is kept only when no node
                // under it fails the read check.
                if (!PruneTreeBySecuredItems.IsTreePruneNeeded(
                        subtree,
                        isRootPath ? -1 : parentItemIdByItemId[subtree.RevInfo.ItemId],
                        parentItemIdByItemId,
                        checkPermissions))
                {
                    continue;
                }

                result ??= new List<UvcsConnectionInfo>(uvcsConnections);
                result.RemoveAt(i);
            }

            return result ?? uvcsConnections;
        }

        /// <summary>
        /// Resolves a slash-separated path one name at a time with ordinal, case-sensitive
        /// matching, and returns null if any segment is missing. For "/src/lib", Split yields "",
        /// "src" and "lib". The empty range 0..0 is skipped, then "src" is found under tree and
        /// "lib" under "src". Each step records child item id to parent item id, overwriting
        /// earlier entries, so later permission checks can walk upward.
        /// </summary>
        public static TreeNode GetSubTreeForPath(
            ReadOnlySpan<char> cmPath,
            TreeNode tree,
            Dictionary<long, long> parentItemIdByItemId)
        {
            if (cmPath.IsEmpty)
                return null;

            if (cmPath.Length == 1 && cmPath[0] == '/')
                return tree;

            TreeNode currentNode = tree;

            foreach (Range range in cmPath.Split('/'))
            {
                if (range.End.Value == 0)
                    continue;

                TreeNode foundChild = currentNode.GetChildByName(
                    cmPath[range], StringComparison.Ordinal);

                if (foundChild == null)
                    return null;

                // A node without revision info has no item id to record.
                if (foundChild.RevInfo != null)
                    parentItemIdByItemId[foundChild.RevInfo.ItemId] = currentNode.RevInfo.ItemId;

                currentNode = foundChild;
            }

            return currentNode;
        }

        /// <summary>
        /// Checks the root item for the full permission set; true marks it as a directory and -1 as
        /// having no parent.
        /// </summary>
        private static bool HasFullAccessToRoot(
            long rootItemId,
            Dictionary<long, long> parentItemIdByItemId,
            CheckSecuredItemPermissions checkPermissions)
        {
            return checkPermissions.CheckItemPermissions(rootItemId, true, -1,
                parentItemIdByItemId,
                Permissions.view |
                Permissions.rm |
                Permissions.read |
                Permissions.change |
                Permissions.add |
                Permissions.move |
                Permissions.ci);
        }

        /// <summary>
        /// Gets the branch's ACL and evaluates it for the SEIDs derived from the user and the
        /// branch owner, requiring all seven permissions.
        /// </summary>
        private static bool HasFullAccessToBranch(
            uint orgId,
            RepId repId,
            long brId,
            SEID brOwner,
            long brAclId,
            SEID user,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator)
        {
            return permissionCalculator.GetPermission(
                orgId,
                aclRetriever.GetAcl(orgId, new SOTRepObject(repId, brId), brAclId),
                SeidsToCheckPermissions.Get(user, brOwner, seidRetriever)).Check(
                    Permissions.view |
                    Permissions.rm |
                    Permissions.read |
                    Permissions.change |
                    Permissions.add |
                    Permissions.move |
                    Permissions.ci);
        }

        /// <summary>
        /// Looks up the main branch through its internal GUID in an implicit transaction.
        /// </summary>
        internal class GetMainBranchInfo : IGetMainBranchInfo
        {
            private GetMainBranchInfo() { }

            BranchInfo IGetMainBranchInfo.Get(uint orgId, RepId repId)
            {
                return DataQueryFactory.Get().
                    GetBranchInfoFromGuid(orgId, repId, InternalGuids.MainBranch, Constants.IMPLICIT_TRANSACTION);
            }

            internal static readonly GetMainBranchInfo Default = new GetMainBranchInfo();
        }

        internal class GetChangesetTree : IGetChangesetTree
        {
            private GetChangesetTree() { }

            /// <summary>
            /// Loads the changeset tree rooted at "/"; FilterUvcsConnections treats a null result
            /// as an unavailable changeset.
            /// </summary>
            TreeNode IGetChangesetTree.Get(
                uint orgId, RepId repId, long csetId)
            {
                return DataQueryFactory.Get().GetChangesetTree(
                    orgId, repId, csetId, false,
                    "/", Constants.IMPLICIT_TRANSACTION);
            }

            internal static readonly GetChangesetTree Default = new GetChangesetTree();
        }

        internal class GetRootItemId : IGetRootItemId
        {
            private GetRootItemId() { }

            /// <summary>
            /// Resolves the root item's object id from its internal GUID.
            /// </summary>
            long IGetRootItemId.Get(uint orgId, RepId repId)
            {
                return DataQueryFactory.Get().GetObjectIdFromGuid(
                    orgId, repId, InternalGuids.RootItem, ObjectType.Item);
            }

            internal static readonly GetRootItemId Default = new GetRootItemId();
        }

        public interface IGetMainBranchInfo
        {
            BranchInfo Get(uint orgId, RepId repId);
        }

        public interface IGetChangesetTree
        {
            TreeNode Get(uint orgId, RepId repId, long csetId);
        }

        public interface IGetRootItemId
        {
            long Get(uint orgId, RepId repId);
        }
    }
}
