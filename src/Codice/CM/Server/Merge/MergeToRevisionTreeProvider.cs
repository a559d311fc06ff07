using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Serves item trees from the two trees a server-side merge already holds, the destination
    /// and the common ancestor, instead of loading them from the repository. The destination is
    /// asked first because it holds the latest state of an item.
    /// </summary>
    internal class MergeToRevisionTreeProvider : IMergeTreeRevisionProvider
    {
        internal MergeToRevisionTreeProvider(TreeNode ancestorTree, TreeNode dstTree)
        {
            mAncestorTree = ancestorTree;
            mDstTree = dstTree;
        }

        /// <summary>
        /// The node of itemId holding revision revId, in the destination or the ancestor tree;
        /// when neither holds that revision, the item's node in the destination, else in the
        /// ancestor. Null when no tree holds the item.
        /// </summary>
        public TreeNode GetTreeForRevision(
            uint orgId,
            RepId repId,
            long revId,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mDstIndex == null)
            {
                mDstIndex = ItemNodeCacheBuilder.BuildItemsCache(mDstTree);
                mAncestorIndex = ItemNodeCacheBuilder.BuildItemsCache(mAncestorTree);
            }

            TreeNode dstNode;
            mDstIndex.TryGetValue(itemId, out dstNode);

            TreeNode ancestorNode;
            mAncestorIndex.TryGetValue(itemId, out ancestorNode);

            if (HasRevision(dstNode, revId))
                return dstNode;

            if (HasRevision(ancestorNode, revId))
                return ancestorNode;

            return dstNode ?? ancestorNode;
        }

        static bool HasRevision(TreeNode node, long revId)
        {
            return node != null && node.RevInfo != null && node.RevInfo.Id == revId;
        }

        readonly TreeNode mAncestorTree;
        readonly TreeNode mDstTree;

        Dictionary<object, TreeNode> mDstIndex;
        Dictionary<object, TreeNode> mAncestorIndex;
    }
}
