/*
 * Turns a tree of changed nodes into flat results: the paths of added nodes, or ChangedItem
 * records. GetChangedItems walks the tree breadth-first from the root and builds each path as it
 * goes. For each node it prefers the revision found by ItemId in an optional checkin-result tree
 * and otherwise uses the node's own revision. Branch names come through IGetBranchName and are
 * cached by branch id for the length of one call. A move destination carries its source's path,
 * changeset and branch, and gets an extra Changed entry when its revision differs from the
 * source's or it is checked out.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public static class OperationsInTree
    {
        /// <summary>
        /// Breadth-first walk that fills the parent cache only for visited nodes, so GetFullCmPath
        /// can climb from an added node back to the root; a null or childless root yields an empty
        /// list.
        /// </summary>
        internal static List<string> GetAddedPaths(ChangedNode changedTree)
        {
            if (changedTree == null || !changedTree.HasChildren)
            {
                return new List<string>(0);
            }

            ParentNodeCache<ChangedNode> parentCache = new ParentNodeCache<ChangedNode>();

            Queue<ChangedNode> pending = new Queue<ChangedNode>();
            pending.Enqueue(changedTree);

            List<string> addedPaths = new List<string>();
            while (pending.Count > 0)
            {
                ChangedNode parent = pending.Dequeue();

                foreach (ChangedNode child in parent.Children)
                {
                    // A leaf that is not added adds no path and has nothing below it, so it is
                    // skipped without being cached or queued.
                    if (!child.HasChildren && !child.Added)
                    {
                        continue;
                    }

                    // This must come before the path lookup below: that lookup climbs through this
                    // entry and through the entries set for each ancestor when that ancestor was
                    // itself visited as a child.
                    parentCache.SetNodeParent(child, parent);

                    if (child.Added)
                    {
                        addedPaths.Add(GetNodePath.GetFullCmPath(child, parentCache));
                    }

                    if (child.HasChildren)
                    {
                        pending.Enqueue(child);
                    }
                }
            }

            return addedPaths;
        }

        internal static List<ChangedItem> GetAddedItems(
            uint orgId,
            RepId repId,
            ChangedNode changedTree,
            TreeNode ciResult,
            Guid trId)
        {
            return GetChangedItems(orgId, repId, changedTree, ciResult, trId, DefaultGetBranchName);
        }

        internal static List<ChangedItem> GetChangedItems(
            uint orgId,
            RepId repId,
            ChangedNode changedTree,
            TreeNode ciResult,
            Guid trId,
            IGetBranchName getBranchName)
        {
            if (changedTree == null)
            {
                return new List<ChangedItem>(0);
            }

            Dictionary<long, RevisionInfo> resultRevisionByItemId = BuildResultRevisionByItemIdCache(ciResult);
            // Filled lazily from the whole tree, because a move source may sit anywhere in it,
            // including branches the traversal skips.
            ParentNodeCacheWithLazyFill<ChangedNode> parentsCache = new ParentNodeCacheWithLazyFill<ChangedNode>(changedTree);

            Dictionary<long, string> branchNameByIdCache = new Dictionary<long, string>();
            List<ChangedItem> result = new List<ChangedItem>();
            // The root is reported first with path "/"; unlike its children, its RevInfo is read
            // with no null check.
            AddChangedItemsForNode(
                orgId,
                repId,
                "/",
                changedTree,
                trId,
                resultRevisionByItemId,
                parentsCache,
                branchNameByIdCache,
                getBranchName,
                result);

            if (!changedTree.HasChildren)
            {
                return result;
            }

            Queue<DirNodeWithPath> dirsPending = new Queue<DirNodeWithPath>();
            // The root is queued with an empty path, so its children's paths are built by
            // CmPath.Combine from their names alone.
            dirsPending.Enqueue(new DirNodeWithPath(string.Empty, changedTree));

            while (dirsPending.Count > 0)
            {
                DirNodeWithPath dirNode = dirsPending.Dequeue();

                foreach (ChangedNode child in dirNode.Node.Children)
                {
                    // Nodes without a revision and move sources are skipped together with their
                    // whole subtree; a move is reported once, from its destination.
                    if (child.RevInfo == null || child.MovedSrc)
                    {
                        continue;
                    }

                    // A deleted entry under a deleted directory is left out and not queued, so a
                    // deleted subtree shows up only as its topmost deleted node; entries that are
                    // not deleted under that directory are still reported.
                    if (child.Deleted && dirNode.Node.Deleted)
                    {
                        continue;
                    }

                    string childPath = CmPath.Combine(dirNode.Path, child.Name);

                    AddChangedItemsForNode(
                        orgId,
                        repId,
                        childPath,
                        child,
                        trId,
                        resultRevisionByItemId,
                        parentsCache,
                        branchNameByIdCache,
                        getBranchName,
                        result);

                    if (child.HasChildren)
                    {
                        dirsPending.Enqueue(new DirNodeWithPath(childPath, child));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Indexes every revision in the result tree, root included, by ItemId; a later node with
        /// the same ItemId overwrites an earlier one. A null tree gives an empty map, so every node
        /// falls back to its own revision.
        /// </summary>
        private static Dictionary<long, RevisionInfo> BuildResultRevisionByItemIdCache(TreeNode ciResult)
        {
            Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>();
            if (ciResult == null)
            {
                return result;
            }

            if (ciResult.RevInfo != null)
            {
                result[ciResult.RevInfo.ItemId] = ciResult.RevInfo;
            }

            if (!ciResult.HasChildren)
            {
                return result;
            }

            Queue<TreeNode> dirsPending = new Queue<TreeNode>();
            dirsPending.Enqueue(ciResult);

            while (dirsPending.Count > 0)
            {
                TreeNode dirNode = dirsPending.Dequeue();
                foreach (TreeNode child in dirNode.Children)
                {
                    if (child.RevInfo != null)
                    {
                        result[child.RevInfo.ItemId] = child.RevInfo;
                    }

                    if (child.HasChildren)
                    {
                        dirsPending.Enqueue(child);
                    }
                }
            }

            return result;
        }

        private static void AddChangedItemsForNode(
            uint orgId,
            RepId repId,
            string path,
            ChangedNode changedNode,
            Guid trId,
            Dictionary<long, RevisionInfo> resultRevisionByItemId,
            ParentNodeCache<ChangedNode> parentsCache,
            Dictionary<long, string> branchNameByIdCache,
            IGetBranchName getBranchName,
            List<ChangedItem> result)
        {
            if (!resultRevisionByItemId.TryGetValue(
                    changedNode.RevInfo.ItemId,
                    out RevisionInfo revInfo))
            {
                revInfo = changedNode.RevInfo;
            }

            // The change type comes from the node's status, while the item type, changeset and
            // branch come from the chosen revision.
            var changedItem = new ChangedItem
            {
                ChangeType = GetChangeType(changedNode.Status),
                Path = path,
                ItemType = GetItemType(revInfo.Type),
                ChangesetId = revInfo.Changeset,
                FullBranchName = GetFullBranchName(
                    orgId,
                    repId,
                    revInfo.BranchId,
                    trId,
                    branchNameByIdCache,
                    getBranchName),
            };

            result.Add(changedItem);

            // Only move destinations get source fields; for any other node the source fields stay
            // null and are omitted from JSON.
            if (!changedNode.MovedDst)
            {
                return;
            }

            // The source path is resolved through the lazily filled cache, and the source
            // changeset and branch come from the source node's own RevInfo, not from the result
            // map.
            ChangedNode movedSrcNode = changedNode.GetMoveReference();
            changedItem.SourcePath = GetNodePath.GetFullCmPath(movedSrcNode, parentsCache);
            changedItem.SourceChangesetId = movedSrcNode.RevInfo.Changeset;
            changedItem.SourceFullBranchName = GetFullBranchName(
                orgId,
                repId,
                movedSrcNode.RevInfo.BranchId,
                trId,
                branchNameByIdCache,
                getBranchName);

            // Example: a file that is moved and edited gives two items with the same path: Moved
            // with its source fields, then Changed without them.
            if (IsMovedChanged(changedNode))
            {
                result.Add(new ChangedItem
                {
                    ChangeType = ChangedItem.ChangeKind.Changed,
                    ItemType = changedItem.ItemType,
                    Path = changedItem.Path,
                    FullBranchName = changedItem.FullBranchName,
                    ChangesetId = changedItem.ChangesetId,
                });
            }
        }

        /// <summary>
        /// MovedSrc and MovedDst both become Moved; any status not listed here becomes Changed.
        /// </summary>
        private static ChangedItem.ChangeKind GetChangeType(TreeNodeStatus status)
        {
            switch (status)
            {
                case TreeNodeStatus.Added:
                    return ChangedItem.ChangeKind.Added;
                case TreeNodeStatus.Deleted:
                    return ChangedItem.ChangeKind.Deleted;
                case TreeNodeStatus.Copied:
                    return ChangedItem.ChangeKind.Copied;
                case TreeNodeStatus.MovedSrc:
                case TreeNodeStatus.MovedDst:
                    return ChangedItem.ChangeKind.Moved;
                default:
                    return ChangedItem.ChangeKind.Changed;
            }
        }

        /// <summary>
        /// Each branch id is resolved at most once per GetChangedItems call, and an empty name is
        /// cached and reused the same way as any other name.
        /// </summary>
        private static string GetFullBranchName(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            Dictionary<long, string> branchNameByIdCache,
            IGetBranchName getBranchName)
        {
            if (branchNameByIdCache.TryGetValue(branchId, out string cachedBranchName))
            {
                return cachedBranchName;
            }

            cachedBranchName = getBranchName.GetFullName(orgId, repId, branchId, trId);

            branchNameByIdCache[branchId] = cachedBranchName;
            return cachedBranchName;
        }

        /// <summary>
        /// Any revision type other than directory or symlink is reported as File.
        /// </summary>
        private static ChangedItem.ItemKind GetItemType(EnumRevisionType revisionType)
        {
            if(revisionType == EnumRevisionType.enDirectory)
            {
                return ChangedItem.ItemKind.Directory;
            }

            if (revisionType == EnumRevisionType.enSymLink)
            {
                return ChangedItem.ItemKind.Symlink;
            }

            return ChangedItem.ItemKind.File;
        }

        /// <summary>
        /// A checked-out destination always counts as changed; otherwise it counts as changed when
        /// its revision id differs from that of the node it was moved from.
        /// </summary>
        private static bool IsMovedChanged(ChangedNode node)
        {
            if (node.CheckedOut)
            {
                return true;
            }

            return node.RevInfo.Id != node.GetMoveReference().RevInfo.Id;
        }

        /// <summary>
        /// GetChangedItems takes this as a parameter, so callers can supply their own branch-name
        /// lookup; GetAddedItems passes DefaultGetBranchName.
        /// </summary>
        public interface IGetBranchName
        {
            string GetFullName(uint orgId, RepId repId, long brId, Guid trId);
        }

        private class GetBranchName : IGetBranchName
        {
            public string GetFullName(uint orgId, RepId repId, long brId, Guid trId)
            {
                // When no branch info is found, the name is an empty string, not null.
                return BranchHandler.DoGetBranchInfo(orgId, repId, brId, trId)?.Name ?? string.Empty;
            }
        }

        internal static readonly IGetBranchName DefaultGetBranchName = new GetBranchName();

        /// <summary>
        /// Keeps a directory node together with its path, so each child's path is built from its
        /// parent's without walking back up the tree.
        /// </summary>
        private readonly struct DirNodeWithPath
        {
            internal readonly ChangedNode Node;
            internal readonly string Path;

            public DirNodeWithPath(string path, ChangedNode node)
            {
                this.Node = node;
                this.Path = path;
            }
        }
    }
}
