/*
 * Detects items loaded more than once in a partial tree. IsDuplicatedCheckNeeded says whether a
 * set of changes could introduce duplicates. CheckDuplicatedInPartialTree then walks the tree
 * breadth-first and checks each node against lookups shared for the whole walk. The checks are by
 * revision id for reference nodes, by xlink GUID for xlink nodes, and by item id and revision id
 * for other nodes. The first duplicate throws CmItemLoadedTwiceOnTreeException with the
 * slash-joined paths of both nodes, built from a child-to-parent map filled during the walk.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Server.Checkin.Cloud
{
    public static class DuplicatedInPartialTreeChecker
    {
        /// <summary>
        /// Returns true at the first node below the root that was added, copied or is a move
        /// destination. The root itself is never tested, and a tree without children returns false.
        /// </summary>
        public static bool IsDuplicatedCheckNeeded(ChangedNode changedTree)
        {
            if (changedTree == null || !changedTree.HasChildren)
                return false;

            Queue<ChangedNode> toCheck = new Queue<ChangedNode>();
            toCheck.Enqueue(changedTree);
            while (toCheck.Count > 0)
            {
                ChangedNode chgNode = toCheck.Dequeue();

                foreach(ChangedNode child in chgNode.Children)
                {
                    if (IsNewStructureNode(child))
                       return true;

                    if (child.HasChildren)
                        toCheck.Enqueue(child);
                }
            }

            return false;
        }

        public static void CheckDuplicatedInPartialTree(TreeNode partialTree)
        {
            if (partialTree == null || !partialTree.HasChildren)
                return;

            Dictionary<long, TreeNode> normalNormalNodeByItemId = new Dictionary<long, TreeNode>();
            Dictionary<long, TreeNode> nodeByRevisionId = new Dictionary<long, TreeNode>();
            Dictionary<Guid, XlinkTreeNode> xlinkNodeByXlinkGuid = new Dictionary<Guid, XlinkTreeNode>();
            // Keyed by instance identity, so distinct nodes that compare equal still get separate
            // parent entries.
            Dictionary<TreeNode, TreeNode> parentByNode =
                new Dictionary<TreeNode, TreeNode>(ReferenceEqualityComparer.Comparer);

            Queue<TreeNode> toCheck = new Queue<TreeNode>();
            toCheck.Enqueue(partialTree);
            while (toCheck.Count > 0)
            {
                TreeNode node = toCheck.Dequeue();

                CheckDuplicatedNode(
                    node, normalNormalNodeByItemId, nodeByRevisionId, xlinkNodeByXlinkGuid, parentByNode);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    // Each parent is recorded before its children are dequeued, so GetNodePath can
                    // build a full path for any node already checked. Add throws if the same node
                    // instance appears twice as a child.
                    parentByNode.Add(child, node);
                    toCheck.Enqueue(child);
                }
            }
        }

        private static void CheckDuplicatedNode(
            TreeNode node,
            Dictionary<long, TreeNode> normalnormalNodeByItemId,
            Dictionary<long, TreeNode> nodeByRevisionId,
            Dictionary<Guid, XlinkTreeNode> xlinkNodeByXlinkGuid,
            Dictionary<TreeNode, TreeNode> parentByNode)
        {
            // Reference nodes share the revision map with normal nodes, so a reference to a
            // revision that is already loaded normally is also reported.
            if (ReferenceTreeNode.IsReference(node))
            {
                CheckDuplicatedReferenceNode(
                    (ReferenceTreeNode)node, nodeByRevisionId, parentByNode);
                return;
            }

            if (XlinkTreeNode.IsXlinkNode(node))
            {
                CheckDuplicatedXlinkNode(
                    (XlinkTreeNode)node, xlinkNodeByXlinkGuid, parentByNode);
                return;
            }

            CheckDuplicatedNormalNode(
                node, normalnormalNodeByItemId, nodeByRevisionId, parentByNode);
        }

        private static void CheckDuplicatedReferenceNode(
            ReferenceTreeNode node,
            Dictionary<long, TreeNode> nodeByRevisionId,
            Dictionary<TreeNode, TreeNode> parentByNode)
        {
            if (!nodeByRevisionId.TryGetValue(node.RevId, out TreeNode foundNode))
            {
                nodeByRevisionId.Add(node.RevId, node);
                return;
            }

            throw new CmItemLoadedTwiceOnTreeException(
                "'revision:" + node.RevId + "'",
                GetNodePath(foundNode, parentByNode),
                GetNodePath(node, parentByNode));
        }

        private static void CheckDuplicatedXlinkNode(
            XlinkTreeNode node,
            Dictionary<Guid, XlinkTreeNode> xlinkNodeByXlinkGuid,
            Dictionary<TreeNode, TreeNode> parentByNode)
        {
            if (!xlinkNodeByXlinkGuid.TryGetValue(node.Xlink.GUID, out XlinkTreeNode foundNode))
            {
                xlinkNodeByXlinkGuid.Add(node.Xlink.GUID, node);
                return;
            }

            throw new CmItemLoadedTwiceOnTreeException(
                node.Xlink.GUID,
                GetNodePath(foundNode, parentByNode),
                GetNodePath(node, parentByNode));
        }

        private static void CheckDuplicatedNormalNode(
            TreeNode node,
            Dictionary<long, TreeNode> normalNodeByItemId,
            Dictionary<long, TreeNode> nodeByRevisionId,
            Dictionary<TreeNode, TreeNode> parentByNode)
        {
            // The item id is checked and registered first. A normal node can therefore throw for
            // its item even when its revision is new.
            if (normalNodeByItemId.TryGetValue(node.RevInfo.ItemId, out TreeNode foundNode))
            {
                throw new CmItemLoadedTwiceOnTreeException(
                    node.RevInfo.ItemId,
                    GetNodePath(foundNode, parentByNode),
                    GetNodePath(node, parentByNode));
            }

            normalNodeByItemId.Add(node.RevInfo.ItemId, node);

            if (!nodeByRevisionId.TryGetValue(node.RevInfo.Id, out foundNode))
            {
                nodeByRevisionId.Add(node.RevInfo.Id, node);
                return;
            }

            throw new CmItemLoadedTwiceOnTreeException(
                "'revision:" + node.RevInfo.Id + "'",
                GetNodePath(foundNode, parentByNode),
                GetNodePath(node, parentByNode));
        }

        static string GetNodePath(
            TreeNode node, Dictionary<TreeNode, TreeNode> parentByNode)
        {
            string path = node.Name;

            // Climbs the recorded parents until the root, which has none, so the root's name is
            // included. For example, "b.txt" under "src" under "r" gives "r/src/b.txt".
            while (parentByNode.TryGetValue(node, out node))
            {
                path = node.Name + '/' + path;
            }

            return path;
        }

        static bool IsNewStructureNode(ChangedNode chgNode)
        {
            // Move destinations count as new structure, but move sources do not.
            return chgNode.Added || chgNode.Copied || chgNode.MovedDst;
        }

        /// <summary>
        /// Uses RuntimeHelpers.GetHashCode so any GetHashCode override on TreeNode is ignored.
        /// </summary>
        class ReferenceEqualityComparer : IEqualityComparer<TreeNode>
        {
            bool IEqualityComparer<TreeNode>.Equals(TreeNode x, TreeNode y)
            {
                return object.ReferenceEquals(x, y);
            }

            int IEqualityComparer<TreeNode>.GetHashCode(TreeNode obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }

            internal static readonly ReferenceEqualityComparer Comparer
                = new ReferenceEqualityComparer();
        }
    }
}
