using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    /// <summary>
    /// Locates a revision tree by its item id in the given tree.
    /// </summary>
    public static class RevisionTreeFinder
    {
        /// <summary>
        /// Searches a revision tree by its itemid. If found it returns a RevisionTreeInfo
        /// which contains two properties: "Path" and "Tree" being "Path" the path that
        /// item occupies in the workspace and "Tree" the revision tree itself.
        /// <remarks>The returned tree is a reference to the given tree nodes.</remarks>
        /// </summary>
        /// <param name="tree">Root of the tree where revision tree will be searched</param>
        /// <param name="itemId">item id of the revision tree the function is looking for</param>
        public static RevisionTree Find(TreeNode tree, long itemId)
        {
            // A root without RevInfo yields null, even if a descendant would match.
            if (tree == null || tree.RevInfo == null)
                return null;

            RevisionTree ret = new RevisionTree();

            if (tree.RevInfo.ItemId == itemId)
            {
                ret.Path = "/";
                ret.Tree = tree;
                return ret;
            }

            if (!tree.HasChildren)
                return null;

            // parents maps a revision id, not an item id, to its parent node. Only pushed nodes
            // and the match are recorded. Add throws if the same revision id appears twice.
            Dictionary<long, TreeNode> parents = new Dictionary<long, TreeNode>();
            Stack<TreeNode> stack = new Stack<TreeNode>();

            stack.Push(tree);
            parents.Add(tree.RevInfo.Id, null);

            while(stack.Count > 0)
            {
                TreeNode node = stack.Pop();
                foreach(TreeNode child in node.Children)
                {
                    // A child without RevInfo is skipped together with its whole subtree.
                    if (child.RevInfo == null)
                        continue;

                    if (child.RevInfo.ItemId == itemId)
                    {
                        parents.Add(child.RevInfo.Id, node);
                        ret.Path = GetPath(child, parents);
                        ret.Tree = child;
                        return ret;
                    }

                    if (child.HasChildren)
                    {
                        // The search is depth-first, so the first match in that order is returned.
                        stack.Push(child);
                        parents.Add(child.RevInfo.Id, node);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the path of the given node based on the path of its parents.
        /// </summary>
        /// <param name="node">TreeNode whose path we want to know</param>
        /// <param name="parentsCache">dictionary that contains associations betweenthe  revision id and its parent node</param>
        private static string GetPath(
            TreeNode node, Dictionary<long, TreeNode> parentsCache)
        {
            // Parents with an empty name end the walk. For example, root "" > "src" > "a.c" gives
            // "/src/a.c".
            string ret = '/' + node.Name;

            while(node != null)
            {
                node = parentsCache[node.RevInfo.Id];
                if (node == null || string.IsNullOrEmpty(node.Name))
                    return ret;

                ret = '/' + node.Name + ret;
            }

            return ret;
        }
    }
}
