/*
 * Maps tree nodes to full paths under a given root, returning the root path itself for the root
 * node and resolving others through a parent cache that is built on first use.
 */
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    internal class SolveCmPath
    {
        internal SolveCmPath(string uvcsRootPath, TreeNode tree)
        {
            mTree = tree;
            mUvcsRootPath = uvcsRootPath;
        }

        internal string GetCmPath(TreeNode node)
        {
            if (node == mTree)
                return mUvcsRootPath;

            // The parent cache is built once from the whole tree, so nodes added to the tree later
            // are not in it.
            if (mParentNodeCache == null)
                mParentNodeCache = ParentNodeCache<TreeNode>.BuildFromTree(mTree);

            return GetFullPathFromUvcsPath.For(
                mUvcsRootPath,
                GetNodePath.GetFullCmPath(node, mParentNodeCache));
        }

        ParentNodeCache<TreeNode> mParentNodeCache;

        readonly TreeNode mTree;
        readonly string mUvcsRootPath;
    }
}
