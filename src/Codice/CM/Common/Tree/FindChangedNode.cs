/*
 * Looks up nodes in a changed tree: single children by name, status, identity or equality, a
 * single node by walking a '/'-separated path, and sets of nodes for one or more paths. The set
 * lookup first merges the requested paths into a private tree of name segments keyed with the
 * caller's comparer. It then walks the changed tree breadth-first alongside that tree with a queue
 * of candidate pairs, so a changed subtree is visited only where some requested path continues.
 * Unlike the single-path walk, the set lookup does not skip deleted or moved-source children, so
 * one path can yield several nodes.
 */
using System;

namespace Codice.CM.Common.Tree
{
    public static class FindChangedNode
    {
        /// <summary>
        /// Returns the first child whose name matches, ignoring deleted children and moved sources,
        /// so a deleted entry never shadows a live one with the same name; null for a null or
        /// childless node or when nothing matches.
        /// </summary>
        public static T GetChildByName<T>(
            T node,
            ReadOnlySpan<char> name,
            StringComparison stringComparison) where T : ChangedNode
        {
            if (node == null || !node.HasChildren)
                return null;

            foreach (T child in node.Children)
            {
                if (child.Deleted || child.MovedSrc)
                    continue;

                if (name.Equals(child.Name.AsSpan(), stringComparison))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Requires both the name and the exact status to match, over all children including
        /// deleted and moved-source ones, and returns the first hit or null; unlike GetChildByName,
        /// node must not be null.
        /// </summary>
        public static T GetRawChildByNameAndStatus<T>(
            T node,
            ReadOnlySpan<char> name,
            TreeNodeStatus status,
            StringComparison stringComparison) where T : ChangedNode
        {
            if (!node.HasChildren)
                return null;

            foreach (T child in node.Children)
            {
                if (child.Status != status)
                    continue;

                if (name.Equals(child.Name.AsSpan(), stringComparison))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Returns node itself when it is one of parent's children by identity, otherwise null; an
        /// equal but distinct instance is not found.
        /// </summary>
        public static T GetChildByReference<T>(T parent, T node) where T : ChangedNode
        {
            if (parent == null || !parent.HasChildren)
                return null;

            foreach (T child in parent.Children)
            {
                if (ReferenceEquals(node, child))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Works like GetChildByReference but uses the child's Equals, so it can return a different
        /// instance that compares equal to node.
        /// </summary>
        public static T GetChildByEquality<T>(T parent, T node) where T : ChangedNode
        {
            if (parent == null || !parent.HasChildren)
                return null;

            foreach (T child in parent.Children)
            {
                if (child.Equals(node))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// Steps down from changedTree one segment at a time with GetChildByName and returns null
        /// as soon as a segment has no live child. Example: "/src/a.cs" goes from the root to "src"
        /// and then to "a.cs"; a path of just "/" returns the root unchanged.
        /// </summary>
        public static T FindNodeForPath<T>(
            ReadOnlySpan<char> cmPath,
            T changedTree,
            StringComparison nameComparison) where T : ChangedNode
        {
            if (cmPath.Length == 1 && cmPath[0] == '/')
                return changedTree;

            T currentNode = changedTree;

            foreach (Range range in Codice.Utils.MemoryExtensions.Split(cmPath, '/'))
            {
                // A range ending at 0 is the empty piece before a leading '/', so it names no
                // child and is skipped.
                if (range.End.Value == 0)
                    continue;

                currentNode = GetChildByName(currentNode,
                    cmPath[range],
                    nameComparison);

                if (currentNode == null)
                    return null;
            }

            return currentNode;
        }

        /// <summary>
        /// Returns null for a null root or a null or empty path, and a one-item list for "/".
        /// Otherwise the list may be empty, or hold several nodes when siblings of any status share
        /// a name on the path.
        /// </summary>
        public static System.Collections.Generic.IList<T> GetAlternativesForCmPath<T>(
            string cmPath,
            T root,
            System.Collections.Generic.IEqualityComparer<string> pathComparer)
            where T : ChangedNode
        {
            if (root == null ||
                string.IsNullOrEmpty(cmPath))
                return null;

            if (cmPath == "/")
                return new System.Collections.Generic.List<T>{ root };

            var pathsTree = new PathTreeNode();

            AddCmPath(cmPath, pathsTree, pathComparer);

            return GetAlternatives(pathsTree, root);
        }

        /// <summary>
        /// Merges every path into one segment tree before a single walk, so shared prefixes such as
        /// "/a/b" and "/a/c" are traversed once; returns null for a null root or a null or empty
        /// list.
        /// </summary>
        public static System.Collections.Generic.IList<T> GetAlternativesForCmPaths<T>(
            System.Collections.Generic.IList<string> cmPaths,
            T root,
            System.Collections.Generic.IEqualityComparer<string> pathComparer)
            where T : ChangedNode
        {
            if (root == null ||
                cmPaths == null ||
                cmPaths.Count == 0)
                return null;

            var pathsTree = new PathTreeNode();

            foreach (string cmPath in cmPaths)
            {
                AddCmPath(cmPath, pathsTree, pathComparer);
            }

            return GetAlternatives(pathsTree, root);
        }

        /// <summary>
        /// The walk is breadth-first, so results come out root first and then by depth, each level
        /// in the changed tree's child order.
        /// </summary>
        static System.Collections.Generic.IList<T> GetAlternatives<T>(
            PathTreeNode pathsTree,
            T chgTree) where T : ChangedNode
        {
            if (pathsTree == null)
                return null;

            var result = new System.Collections.Generic.List<T>();

            // A requested "/" gives the root, and with no other segments it is the single result.
            if (pathsTree.IsPathEnd)
                result.Add(chgTree);

            if (pathsTree.IsLeaf)
                return result;

            // Each candidate pairs a changed node with the segment node reached at the same depth;
            // only pairs whose segment node has children are queued.
            var openPaths = new System.Collections.Generic.Queue<PathCandidate<T>>();
            openPaths.Enqueue(new PathCandidate<T>(chgTree, pathsTree));

            while (openPaths.Count > 0)
            {
                ProcessCandidate(openPaths.Dequeue(),
                    result, openPaths);
            }

            return result;
        }

        /// <summary>
        /// Matches every child of the candidate's changed node against the candidate's next
        /// segments; a child with no matching segment is pruned together with its whole subtree.
        /// </summary>
        static void ProcessCandidate<T>(
            PathCandidate<T> candidate,
            System.Collections.Generic.List<T> result,
            System.Collections.Generic.Queue<PathCandidate<T>> openPaths)
            where T : ChangedNode
        {
            if (!candidate.ChgNode.HasChildren)
                return;

            foreach (T chgNodeChild in candidate.ChgNode.Children)
            {
                if (!candidate.PathNode.IsInValidPath(
                        chgNodeChild.Name, out PathTreeNode cmPathChild))
                    continue;

                // The last segment of a requested path was matched. The matched node's subtree is
                // searched further only when a longer requested path continues below it, so
                // "/a" with "/a/b" yields both matches.
                if (cmPathChild.IsPathEnd)
                    result.Add(chgNodeChild);

                // No requested path goes deeper, so this child's subtree is not searched.
                if (cmPathChild.IsLeaf)
                    continue;

                openPaths.Enqueue(new PathCandidate<T>(chgNodeChild, cmPathChild));
            }
        }

        /// <summary>
        /// Splitting drops empty pieces, so "/a//b/" adds the segments a and b, and "/" adds none
        /// and marks the tree root itself as a path end.
        /// </summary>
        static void AddCmPath(
            string cmPath,
            PathTreeNode tree,
            System.Collections.Generic.IEqualityComparer<string> pathComparer)
        {
            string[] cmPathParts = cmPath.Split(new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);

            PathTreeNode head = tree;

            foreach (string cmPathPart in cmPathParts)
            {
                head = head.AddChild(cmPathPart, pathComparer);
            }

            head.IsPathEnd = true;
        }

        /// <summary>
        /// Queue entry for the breadth-first walk: a changed node and the segment node it matched.
        /// </summary>
        struct PathCandidate<T> where T : ChangedNode
        {
            internal readonly PathTreeNode PathNode;
            internal readonly T ChgNode;

            internal PathCandidate(T chgNode, PathTreeNode pathNode)
            {
                ChgNode = chgNode;
                PathNode = pathNode;
            }
        }

        /// <summary>
        /// One segment of the merged requested paths. Children are keyed with the caller's
        /// comparer, so a case-insensitive comparer merges "A" and "a" into one branch.
        /// </summary>
        class PathTreeNode
        {
            internal PathTreeNode()
            {
            }

            internal bool IsLeaf
            {
                get { return mChildren == null || mChildren.Count == 0; }
            }

            /// <summary>
            /// Returns the existing child when the name was already added, so repeated or
            /// overlapping paths share nodes; the dictionary is created on first use.
            /// </summary>
            internal PathTreeNode AddChild(
                string name,
                System.Collections.Generic.IEqualityComparer<string> pathComparer)
            {
                if (mChildren == null)
                    mChildren = new System.Collections.Generic.Dictionary<string, PathTreeNode>(pathComparer);

                PathTreeNode result;
                if (mChildren.TryGetValue(name, out result))
                    return result;

                result = new PathTreeNode();
                mChildren.Add(name, result);
                return result;
            }

            /// <summary>
            /// Gives false and a null child when nothing was added below this node or the name has
            /// no entry.
            /// </summary>
            internal bool IsInValidPath(string name, out PathTreeNode childPathNode)
            {
                if (mChildren == null)
                {
                    childPathNode = null;
                    return false;
                }

                return mChildren.TryGetValue(name, out childPathNode);
            }
            System.Collections.Generic.Dictionary<string, PathTreeNode> mChildren;

            /// <summary>
            /// Set when some requested path ends at this segment; a node can be a path end and
            /// still have children, as with "/a" together with "/a/b".
            /// </summary>
            internal bool IsPathEnd;
        }
    }
}
