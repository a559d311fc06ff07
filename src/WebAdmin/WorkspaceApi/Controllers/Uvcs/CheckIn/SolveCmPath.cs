/*
 * Resolves a tree node to its full path under a given Uvcs root path.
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

        /// <summary>
        /// The root maps straight to the root path. Other nodes use a parent cache built from the
        /// whole tree on first need and reused, so later structural changes to the tree are not
        /// seen.
        /// </summary>
        internal string GetCmPath(TreeNode node)
        {
            if (node == mTree)
            {
                return mUvcsRootPath;
            }

            if (mParentNodeCache == null)
            {
                mParentNodeCache = ParentNodeCache<TreeNode>.BuildFromTree(mTree);
            }

            return GetFullPathFromUvcsPath.For(
                mUvcsRootPath,
                GetNodePath.GetFullCmPath(node, mParentNodeCache));
        }

        private readonly TreeNode mTree;
        private ParentNodeCache<TreeNode> mParentNodeCache;
        private readonly string mUvcsRootPath;
    }
}
