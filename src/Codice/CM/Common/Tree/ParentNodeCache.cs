/*
 * Maps each node to its parent by reference identity, so nodes with overridden equality never
 * collide. Filling walks the tree breadth-first and records every descendant. The root itself gets
 * no entry, and that is what ends the upward walks of callers that loop on TryGetParent.
 */
using System.Collections.Generic;


namespace Codice.CM.Common.Tree
{
    public class ParentNodeCache<T> where T : TreeNode
    {
        public static ParentNodeCache<T> BuildFromTree(T tree)
        {
            ParentNodeCache<T> result = new ParentNodeCache<T>();
            result.FillCache(tree);
            return result;
        }

        public virtual bool TryGetParent(T node, out T parent)
        {
            return mParentByChildRef.TryGetValue(node, out parent);
        }

        public void SetNodeParent(T node, T parent)
        {
            mParentByChildRef[node] = parent;
        }

        public void RemoveNode(T node)
        {
            mParentByChildRef.Remove(node);
        }

        /// <summary>
        /// Does nothing for a null or childless tree; existing entries for reachable nodes are
        /// overwritten with their current parent.
        /// </summary>
        protected void FillCache(T tree)
        {
            if (tree == null || !tree.HasChildren)
                return;

            Queue<T> pendingTrees = new Queue<T>();
            pendingTrees.Enqueue(tree);

            while (pendingTrees.Count > 0)
            {
                T selectedTree = pendingTrees.Dequeue();

                foreach (T child in selectedTree.Children)
                {
                    mParentByChildRef[child] = selectedTree;

                    if (child.HasChildren)
                        pendingTrees.Enqueue(child);
                }
            }
        }

        readonly Dictionary<T, T> mParentByChildRef =
            new Dictionary<T, T>(new ReferenceEqualityComparer<T>());
    }
}
