/*
 * Prunes a changed tree in place, removing nodes that a predicate marks as unneeded. Clean walks
 * breadth-first and drops failing children together with their subtrees. It then rechecks, deepest
 * first, directories under unchanged parents that may have been emptied.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    public static class ChangedTreeCleaner<T> where T : ChangedNode
    {
        public static void CleanStructureNodes(
            T chgNode)
        {
            Clean(chgNode, new IsStructureNodeNeeded());
        }

        public static void Clean(
            T chgNode,
            IIsNodeNeeded isNodeNeeded)
        {
            Queue<T> queue = new Queue<T>();
            Stack<NodeWithParent<T>> checkNormalNodes = new Stack<NodeWithParent<T>>();

            queue.Enqueue(chgNode);

            while (queue.Count > 0)
            {
                T dequeued = queue.Dequeue();

                // Walking indices backwards keeps RemoveChildAt from shifting children not yet
                // visited.
                for (int i = dequeued.ChildrenCount - 1; i >= 0; i--)
                {
                    T child = (T)dequeued.GetChild(i);

                    if (!isNodeNeeded.Check(child))
                    {
                        dequeued.RemoveChildAt(i);
                        continue;
                    }

                    if (!child.HasChildren)
                        continue;

                    queue.Enqueue(child);

                    // Children of a changed parent are not rechecked, so they stay even if
                    // emptied.
                    if (!dequeued.Normal)
                        continue;

                    checkNormalNodes.Push(new NodeWithParent<T>(child, dequeued));
                }
            }

            // The stack pops nodes in reverse order of discovery, so a deeper directory is removed
            // before its parent is rechecked and found empty.
            while(checkNormalNodes.Count > 0)
            {
                NodeWithParent<T> nodeToCheck = checkNormalNodes.Pop();

                if (isNodeNeeded.Check(nodeToCheck.Node))
                    continue;

                nodeToCheck.Parent.RemoveChild(nodeToCheck.Node);
            }
        }

        /// <summary>
        /// Keeps a node that has children, is checked out or carries any change.
        /// </summary>
        public class IsStructureNodeNeeded : IIsNodeNeeded
        {
            public static bool Check(T node)
            {
                return node.HasChildren || node.CheckedOut || !node.Normal;
            }

            bool IIsNodeNeeded.Check(T node)
            {
                return IsStructureNodeNeeded.Check(node);
            }
        }

        public interface IIsNodeNeeded
        {
            bool Check(T node);
        }
    }
}
