/*
 * Immutable pair of a node and its parent, used to delete nodes after their subtrees.
 */
namespace Codice.CM.Common.Tree
{
    public struct NodeWithParent<T> where T : TreeNode
    {
        public readonly T Node;
        public readonly T Parent;

        public NodeWithParent(T node, T parent)
        {
            Node = node;
            Parent = parent;
        }
    }
}
