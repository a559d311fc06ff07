/*
 * Attaches every child of a source node to a target that must be childless, and throws
 * NotSupportedException otherwise. A childless source returns before that check, so it never
 * throws. Children are added as the same instances, without checks.
 */
using System;


namespace Codice.CM.Common.Tree
{
    public static class NodeChildrenCopier
    {
        public static void CopyChildren<T>(TreeNode sourceNode, T targetNode)
           where T : TreeNode
        {
            if (!sourceNode.HasChildren)
                return;

            if (targetNode.HasChildren)
                throw new NotSupportedException("The target node cannot have any children");

            foreach (TreeNode child in sourceNode.Children)
            {
                targetNode.AddChildWithoutChecks(child);
            }
        }
    }
}
