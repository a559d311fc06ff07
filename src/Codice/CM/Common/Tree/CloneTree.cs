/*
 * Copies trees node by node: ShallowCloneNode clones one node, and CloneFullTree applies it
 * breadth-first. DirNodes pairs each source directory with its clone, so children are attached to
 * the right copy.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    public static class CloneTree
    {
        public static T CloneFullTree<T>(T tree)
            where T : TreeNode, new()
        {
            T treeClone = ShallowCloneNode(tree);

            if (!tree.HasChildren)
                return treeClone;

            Queue<DirNodes<T>> queue = new Queue<DirNodes<T>>();

            queue.Enqueue(new DirNodes<T>(tree, treeClone));

            while(queue.Count > 0)
            {
                DirNodes<T> dequeued = queue.Dequeue();

                foreach (T child in dequeued.SourceNode.Children)
                {
                    T childClone = ShallowCloneNode(child);

                    dequeued.TargetNode.AddChildWithoutChecks(childClone);

                    // Only directories with children are queued, so leaves are cloned without a
                    // further pass.
                    if (!child.HasChildren)
                        continue;

                    queue.Enqueue(new DirNodes<T>(child, childClone));
                }
            }

            return treeClone;
        }

        public static T ShallowCloneNode<T>(T node)
            where T : TreeNode, new()
        {
            // Creating the instance from the runtime type keeps subclasses of T; that type needs a
            // parameterless constructor.
            T nodeClone = (T)Activator.CreateInstance(node.GetType());

            node.CloneWithoutReferencesTo(nodeClone);

            return nodeClone;
        }

        struct DirNodes<T>
        {
            internal DirNodes(T sourceNode, T targetNode)
            {
                SourceNode = sourceNode;
                TargetNode = targetNode;
            }

            internal readonly T SourceNode;
            internal readonly T TargetNode;
        }
    }
}
