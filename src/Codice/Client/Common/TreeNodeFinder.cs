/*
 * Finds a direct child of a tree node by a linear scan with Equals, returning null when the parent
 * has no children or none matches. AddChild appends through AddChildWithoutChecks, so it does
 * nothing to prevent duplicate children.
 */
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;

namespace Codice.Client.Common
{
    public class TreeNodeFinder
    {
        public TreeNodeFinder()
        {
        }

        public TreeNode FindChild(TreeNode parent, TreeNode childToFind)
        {
            if (!parent.HasChildren)
                return null;

            foreach (TreeNode child in parent.Children)
            {
                if (child.Equals(childToFind))
                    return child;
            }

            return null;
        }

        public void AddChild(TreeNode parent, TreeNode child)
        {
            parent.AddChildWithoutChecks(child);
        }

        public void AddChild(TreeChangedNode parent, TreeChangedNode child)
        {
            parent.AddChildWithoutChecks(child);
        }
    }
}
