/*
 * Prunes a head changed tree down to the nodes a checkin needs and returns the trimmed root, or
 * default when nothing remains. A breadth-first pass removes children that are not of type T and
 * leaves that IsChangedNeeded rejects. The same pass pushes every node that has children onto a
 * stack, together with its parent. Popping the stack visits each node before its ancestors, so a
 * directory emptied by pruning is judged again and removed from its parent. This can cascade all
 * the way up to the root.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class HeadChangedTreeCleaner
    {
        //////////////////////////////////////
        //            Public
        //////////////////////////////////////

        public static T CleanHeadChangedTree<T>(T headChgTree)
            where T : ChangedNode
        {
            // A childless root that needs no change gives default(T) straight away.
            if (!headChgTree.HasChildren && !IsChangedNeeded(headChgTree, default(T)))
                return default(T);

            Queue<T> pendings = new Queue<T>();
            Stack<NodeWithParent<T>> allNodesWithRemovedChildren = new Stack<NodeWithParent<T>>();

            pendings.Enqueue(headChgTree);
            allNodesWithRemovedChildren.Push(new NodeWithParent<T>(headChgTree, default(T)));

            while (pendings.Count > 0)
            {
                T node = pendings.Dequeue();
                // Iterating from the last index down keeps the remaining indices valid after
                // RemoveChildAt.
                for (int i = node.ChildrenCount - 1;i >= 0;i--)
                {
                    TreeNode child = node.GetChild(i);

                    // Children that are not of type T are always removed.
                    T baselineChgChild = child as T;
                    if (baselineChgChild == null)
                    {
                        node.RemoveChildAt(i);
                        continue;
                    }

                    // Nodes with children are decided in the second pass, after their own children
                    // have been pruned.
                    if (baselineChgChild.HasChildren)
                    {
                        pendings.Enqueue(baselineChgChild);
                        allNodesWithRemovedChildren.Push(new NodeWithParent<T>(baselineChgChild, node));
                        continue;
                    }

                    if (!IsChangedNeeded(baselineChgChild, node))
                        node.RemoveChildAt(i);
                }
            }

            while (allNodesWithRemovedChildren.Count > 0)
            {
                NodeWithParent<T> item = allNodesWithRemovedChildren.Pop();
                // Example: a normal directory whose only child was an unchanged file now has no
                // children and is not an xlinked checkout, so it is removed from its parent.
                if (!IsChangedNeeded(item.Node, item.Parent))
                {
                    if (item.Node == headChgTree)
                        headChgTree = default(T);
                    else
                        item.Parent.RemoveChild(item.Node);
                }
            }

            return headChgTree;
        }

        //////////////////////////////////////
        //            Private
        //////////////////////////////////////

        static bool IsChangedNeeded<T>(
            T chg,
            T parent)
            where T : ChangedNode
        {
            // A deleted node is kept if it still has children or its parent is not deleted. A
            // childless deleted node under a deleted parent is dropped, because the parent's
            // deletion covers it.
            if (chg.Deleted)
                return chg.HasChildren || !parent.Deleted;

            // Any status other than normal is always kept.
            if (!chg.Normal)
                return true;

            // Normal files are kept only when checked out.
            if (!chg.IsDirectory())
                return chg.CheckedOut;

            if (chg.HasChildren)
                return true;

            // A normal empty directory is kept only if it is both xlinked and checked out.
            return chg.Xlinked && chg.CheckedOut;
        }
    }
}
