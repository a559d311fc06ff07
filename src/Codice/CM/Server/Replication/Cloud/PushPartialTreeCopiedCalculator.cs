/*
 * Decides which revisions met while building a partial tree count as copied, and builds the nodes
 * for them. A revision is copied when its id is absent from the full parent tree collected when
 * the calculator is built. A copied child is resolved in order: as an xlink node, as a copy of a
 * node registered from common changesets, or from a package revision whose directory children are
 * loaded from the disk cache and resolved recursively the same way.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Replication.Cloud
{
    internal class PushPartialTreeCopiedCalculator :
        CloudPartialTreeBuilder.ICopiedCalculator
    {
        private ChildrenItemsDiskCache mChildrenCache;
        private Dictionary<long, TreeNode> mPossibleCopiedNodesFromCommonCsets;
        private Dictionary<long, RevisionInfo> mPackageRevisions;
        /// <summary>
        /// Revision ids from the full parent tree, used as a set; the values are always null.
        /// </summary>
        private Dictionary<long, object> mParentRevsCache;

        private PushPartialTreeCopiedCalculator(
            Dictionary<long, object> parentRevsCache,
            ChildrenItemsDiskCache packageChildren,
            Dictionary<long, RevisionInfo> packageRevisions,
            Dictionary<long, TreeNode> possibleCopiedNodesFromCommonCsets)
        {
            mParentRevsCache = parentRevsCache;
            mPackageRevisions = packageRevisions;
            mChildrenCache = packageChildren;
            mPossibleCopiedNodesFromCommonCsets = possibleCopiedNodesFromCommonCsets;
        }

        internal static PushPartialTreeCopiedCalculator Build(
            TreeNode fullParentTree,
            ChildrenItemsDiskCache packageChildren,
            Dictionary<long, RevisionInfo> packageRevisions,
            Dictionary<long, TreeNode> possibleCopiedNodesFromCommonCsets)
        {

            Dictionary<long, object> parentRevsCache =
                BuildParentsRevsCache(fullParentTree);

            return new PushPartialTreeCopiedCalculator(
                parentRevsCache, packageChildren, packageRevisions, possibleCopiedNodesFromCommonCsets);
        }

        /// <summary>
        /// When Build received a null parent tree this set is empty and every revision counts as
        /// copied.
        /// </summary>
        public bool IsCopied(long revId)
        {
            return !mParentRevsCache.ContainsKey(revId);
        }

        public TreeNode GetCopied(ChildItem childItem)
        {
            // Xlink children become a node with no revision that wraps the xlink data.
            if (ChildXlink.IsChildXlinkInfo(childItem))
            {
                return new XlinkTreeNode(
                    new TreeNode(childItem.Name, null, childItem.ItemFSProtection),
                    ChildXlink.GetXlink(childItem));
            }

            // The common-changeset registry takes priority over the package revisions.
            TreeNode nodeCopied = GetCopiedFromCommonCsetsCache(childItem);
            if (nodeCopied != null)
            {
                return nodeCopied;
            }

            RevisionInfo revInfo;
            // The revision must be in one of the two sources; otherwise building the tree fails
            // with this exception.
            if (!mPackageRevisions.TryGetValue(childItem.FileRevisionId, out revInfo))
            {
                throw new Exception(
                    "Error calculating a copied node. The revision must be in the package " + 
                    "if it wasn't loaded in the common base csets " +
                    string.Format("(name:{0})", childItem.Name));
            }

            nodeCopied = new TreeNode(childItem.Name, revInfo, childItem.ItemFSProtection);

            // Files have no children to load, so they return here.
            if (!nodeCopied.IsDirectory())
            {
                return nodeCopied;
            }

            // Each child of a copied directory goes through GetCopied again, so nested xlinks and
            // registered nodes are resolved at every depth.
            List<ChildItem> children = mChildrenCache.LoadChildren(revInfo.Id);

            foreach (ChildItem child in children)
            {
                nodeCopied.AddChild(GetCopied(child));
            }

            return nodeCopied;
        }

        private TreeNode GetCopiedFromCommonCsetsCache(ChildItem childItem)
        {
            TreeNode set;
            if (!mPossibleCopiedNodesFromCommonCsets.TryGetValue(
                    childItem.FileRevisionId, out set))
            {
                return null;
            }

            // The new node takes the child item's name and protection but the registered node's
            // revision, so a revision copied under a different name keeps the new name.
            TreeNode setCopied =  new TreeNode(
                childItem.Name, set.RevInfo, childItem.ItemFSProtection);

            TreeNodeServer.SetChildren(setCopied, set, false);

            return setCopied;
        }

        /// <summary>
        /// Breadth-first collection of every revision id reachable through nodes that have RevInfo;
        /// a node without RevInfo is not expanded. Each id must be reached only once, because
        /// Dictionary.Add throws on a repeated key.
        /// </summary>
        private static Dictionary<long, object> BuildParentsRevsCache(TreeNode fullParentTree)
        {
            Dictionary<long, object> parentRevs = new Dictionary<long, object>();

            if (fullParentTree == null)
            {
                return parentRevs;
            }

            Queue<TreeNode> nodes = new Queue<TreeNode>();
            nodes.Enqueue(fullParentTree);

            while(nodes.Count > 0)
            {
                TreeNode currentNode = nodes.Dequeue();
                if (currentNode.RevInfo != null)
                {
                    parentRevs.Add(currentNode.RevInfo.Id, null);
                    if (currentNode.HasChildren)
                    {
                        foreach (TreeNode child in currentNode.Children)
                        {
                            nodes.Enqueue(child);
                        }
                    }
                }
            }

            return parentRevs;
        }
    }
}
