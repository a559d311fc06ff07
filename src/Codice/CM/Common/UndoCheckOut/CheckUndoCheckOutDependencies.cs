/*
 * Checks, before undoing checkouts on a list of repository paths, that every change the undo would
 * leave broken is also being undone, and throws a CmException naming the blocking path otherwise.
 * Check resolves the paths to nodes of the changed tree and builds a set of nodes to undo. It
 * expands that set with subtrees, then runs three checks on each selected node: moves out of a
 * deleted directory, the source side of a move, and, when not recursive, the content of added,
 * copied or xlink-edited directories. A parent cache built once from the root lets the checks walk
 * upward and turn nodes into workspace paths for the error messages.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.UndoCheckOut
{
    public static class CheckUndoCheckOutDependencies
    {
        public static void Check<T>(
            string wkPath,
            IList<string> uncoCmPaths,
            T chgRoot,
            bool bRecurse,
            StringComparison pathComparison,
            IGetWorkspaceXlink getWorkspaceXlink) where T : WorkspaceTreeChangedNode
        {
            // A recursive undo of "/" covers every change, so no dependency can be left behind and
            // the caches are never built.
            if (bRecurse && uncoCmPaths.Contains("/"))
                return;

            List<T> selectedNodes = GetSelectedNodes(uncoCmPaths, chgRoot, pathComparison);
            if (selectedNodes.Count == 0)
                return;

            // Membership is by node identity, so the checks below ask whether this exact tree node
            // is being undone, whatever Equals the node type defines.
            HashSet<T> uncoNodes = new HashSet<T>(selectedNodes, new ReferenceEqualityComparer<T>());

            // This must run before the loop, because every check tests membership against the
            // expanded set.
            AddedNodesToUnco(selectedNodes, bRecurse, uncoNodes);

            // The cache maps each node to its parent; it serves both the upward walks from move
            // sources and the path building for errors.
            ParentNodeCache<T> parentCache = ParentNodeCache<T>.BuildFromTree(chgRoot);

            foreach (T change in selectedNodes)
            {
                if (change.Deleted)
                    CheckMovesInside(wkPath, change, uncoNodes, parentCache);

                if (change.MovedDst)
                    CheckMoveSource(wkPath, change, uncoNodes, parentCache, pathComparison);

                // In recursive mode AddedNodesToUnco has already added the whole subtree of each
                // selected directory, so the content check only matters without recursion.
                if (!bRecurse && NeedCheckContentDependencies(change, parentCache, getWorkspaceXlink))
                    CheckContentDepencies(wkPath, change, uncoNodes, parentCache, getWorkspaceXlink);
            }
        }

        /// <summary>
        /// Each path is resolved by finding the changed node of its parent path and matching that
        /// node's children by name with pathComparison; paths with no changed parent are skipped.
        /// For example "/src/a.cs" finds the changed node for "/src" and adds its child named
        /// "a.cs". If several children match under the comparison, all of them are added. A path of
        /// "/" yields the root itself.
        /// </summary>
        static List<T> GetSelectedNodes<T>(
            IList<string> uncoCmPaths,
            T chgRoot,
            StringComparison pathComparison) where T : ChangedNode
        {
            List<T> result = new List<T>(uncoCmPaths.Count);

            foreach (string uncoCmPath in uncoCmPaths)
            {
                if (uncoCmPath == "/")
                {
                    result.Add(chgRoot);
                    continue;
                }

                T chgParent = FindChangedNode.FindNodeForPath(
                    CmPath.GetParent(uncoCmPath.AsSpan()), chgRoot, pathComparison);

                if (chgParent == null || !chgParent.HasChildren)
                    continue;

                ReadOnlySpan<char> nameToFind = CmPath.GetName(uncoCmPath.AsSpan());

                foreach (T chgNode in chgParent.Children)
                {
                    if (!nameToFind.Equals(chgNode.Name.AsSpan(), pathComparison))
                        continue;

                    result.Add(chgNode);
                }
            }

            return result;
        }

        /// <summary>
        /// Deleted directories always contribute their whole subtree, because undoing the delete
        /// brings that content back with it. Other directories contribute their subtree only when
        /// recursing.
        /// </summary>
        static void AddedNodesToUnco<T>(
            List<T> selectedNodes,
            bool bRecurse,
            HashSet<T> uncoNodes) where T : ChangedNode
        {
            foreach (T change in selectedNodes)
            {
                if (!change.HasChildren)
                    continue;

                if (!change.Deleted && !bRecurse)
                    continue;

                AddSubtree(change, uncoNodes);
            }
        }

        /// <summary>
        /// Breadth-first walk that adds every descendant of chgNode but not chgNode itself, which
        /// the caller already holds as a selected node; leaves are added but never queued.
        /// </summary>
        static void AddSubtree<T>(
            T chgNode,
            HashSet<T> uncoNodes) where T : ChangedNode
        {
            Queue<T> pending = new Queue<T>();
            pending.Enqueue(chgNode);

            while (pending.Count > 0)
            {
                T current = pending.Dequeue();
                foreach (T child in current.Children)
                {
                    uncoNodes.Add(child);

                    if (!child.HasChildren)
                        continue;

                    pending.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Only directories can have dependent content. Added or copied ones always need the check,
        /// and an xlinked one needs it only when its xlink differs from the workspace's. Anything
        /// else returns false.
        /// </summary>
        static bool NeedCheckContentDependencies<T>(
            T change,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink) where T : ChangedNode
        {
            if (!change.HasChildren)
                return false;

            if (change.Added)
                return true;

            if (change.Copied)
                return true;

            if (!change.Xlinked)
                return false;

            return IsXlinkEdited.Check(
                GetNodePath.GetFullCmPath(change, parentCache),
                change.Xlink,
                getWorkspaceXlink);
        }

        /// <summary>
        /// Throws with the workspace path of the directory whose content still holds changes
        /// outside the undo set.
        /// </summary>
        static void CheckContentDepencies<T>(
            string wkPath,
            T change,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink) where T : WorkspaceTreeChangedNode
        {
            if (IsContentUnco(change, uncoNodes, parentCache, getWorkspaceXlink))
                return;

            throw new CmException(
                "CONTENT_MUST_BE_UNDO_CHECKEDOUT",
                GetNodeWorkspacePath(wkPath, change, parentCache));
        }

        /// <summary>
        /// Breadth-first over the descendants, returning false at the first one that needs undoing
        /// and is not in the set. Move sources are skipped together with their subtrees, because
        /// the continue comes before they could be queued.
        /// </summary>
        static bool IsContentUnco<T>(
            T change,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink) where T : WorkspaceTreeChangedNode
        {
            if (!change.HasChildren)
                return true;

            Queue<T> pending = new Queue<T>();
            pending.Enqueue(change);

            while (pending.Count > 0)
            {
                T current = pending.Dequeue();

                foreach (T child in current.Children)
                {
                    if (child.MovedSrc)
                        continue;

                    if (child.HasChildren)
                        pending.Enqueue(child);

                    if (!NeedUncoChange(child, parentCache, getWorkspaceXlink))
                        continue;

                    if (uncoNodes.Contains(child))
                        continue;

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any status other than Normal needs undoing. A Normal item that is not checked out does
        /// not. A checked-out item needs undoing if its file-system protection was replaced, if its
        /// xlink differs from the workspace's, or if it is a file. A checked-out directory with
        /// none of these reasons does not.
        /// </summary>
        static bool NeedUncoChange<T>(
            T chg,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink) where T : WorkspaceTreeChangedNode
        {
            if (!chg.Normal)
                return true;

            if (!chg.CheckedOut)
                return false;

            if (chg.IsReplacedFsProtection)
                return true;

            if (chg.Xlinked)
            {
                return IsXlinkEdited.Check(
                    GetNodePath.GetFullCmPath(chg, parentCache),
                    chg.Xlink,
                    getWorkspaceXlink);
            }

            return !chg.HasChildren;
        }

        /// <summary>
        /// For a deleted directory, finds descendant move sources whose move destination is not
        /// being undone. It throws, naming the deleted directory and that destination. The walk
        /// does not descend into move sources, and a source whose reference is null is ignored.
        /// </summary>
        static void CheckMovesInside<T>(
            string wkPath,
            T node,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache) where T : ChangedNode
        {
            if (!node.HasChildren)
                return;

            Queue<T> pending = new Queue<T>();
            pending.Enqueue(node);

            while (pending.Count > 0)
            {
                T current = pending.Dequeue();

                foreach (T child in current.Children)
                {
                    if (!child.MovedSrc)
                    {
                        if (child.HasChildren)
                            pending.Enqueue(child);

                        continue;
                    }

                    T moveRef = (T)child.GetMoveReference();

                    if (moveRef == null)
                        continue;

                    if (uncoNodes.Contains(moveRef))
                        continue;

                    throw new CmException(
                        "ITEM_MUST_BE_UNDO_CHECKEDOUT",
                        GetNodeWorkspacePath(wkPath, node, parentCache),
                        GetNodeWorkspacePath(wkPath, moveRef, parentCache));
                }
            }
        }

        /// <summary>
        /// For a move destination, looks up the parent of the move source; when the cache has no
        /// parent for it there is nothing to check. The destination can only be undone if the
        /// source's deleted ancestors and the node at the source name are undone too.
        /// </summary>
        static void CheckMoveSource<T>(
            string wkPath,
            T node,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            StringComparison pathComparison) where T : ChangedNode
        {
            T moveRef = (T)node.GetMoveReference();

            T srcParent;
            if (!parentCache.TryGetParent(moveRef, out srcParent))
                return;

            CheckDeleteParents(wkPath, node, srcParent, uncoNodes, parentCache);
            CheckValidSrcName(
                wkPath, node, srcParent, moveRef.Name, uncoNodes, parentCache, pathComparison);
        }

        /// <summary>
        /// Looks up the child of the source parent that carries the source name. If such a node
        /// exists and is not being undone, the undo is refused, naming the destination and that
        /// node.
        /// </summary>
        static void CheckValidSrcName<T>(
            string wkPath,
            T dstNode,
            T srcParent,
            string srcName,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            StringComparison pathComparison) where T : ChangedNode
        {
            T srcNode = FindChangedNode.GetChildByName(
                srcParent, srcName.AsSpan(), pathComparison);

            if (srcNode == null)
                return;

            if (uncoNodes.Contains(srcNode))
                return;

            throw new CmException(
                "ITEM_MUST_BE_UNDO_CHECKEDOUT",
                GetNodeWorkspacePath(wkPath, dstNode, parentCache),
                GetNodeWorkspacePath(wkPath, srcNode, parentCache));
        }

        /// <summary>
        /// Climbs from the parent of srcParent while ancestors are deleted, so previousParent ends
        /// as the topmost deleted ancestor in an unbroken run; srcParent itself is not tested.
        /// Example: source parent /a/b/c with /a and /a/b deleted. The walk visits /a/b, then /a,
        /// then stops at the root, leaving /a, which must be in the set. If /a/b were not deleted
        /// the loop would stop at once and nothing would be checked.
        /// </summary>
        static void CheckDeleteParents<T>(
            string wkPath,
            T dstNode,
            T srcParent,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache) where T : ChangedNode
        {
            T parent = srcParent;
            T previousParent = null;

            while (parentCache.TryGetParent(parent, out parent))
            {
                if (!parent.Deleted)
                    break;
                previousParent = parent;
            }

            if (previousParent == null)
                return;

            if (uncoNodes.Contains(previousParent))
                return;

            throw new CmException(
                "ITEM_MUST_BE_UNDO_CHECKEDOUT",
                GetNodeWorkspacePath(wkPath, dstNode, parentCache),
                GetNodeWorkspacePath(wkPath, previousParent, parentCache));
        }

        /// <summary>
        /// Maps the node's repository path under the changed tree onto the workspace path for error
        /// messages.
        /// </summary>
        static string GetNodeWorkspacePath<T>(
            string wkPath,
            T node,
            ParentNodeCache<T> parentCache) where T : ChangedNode
        {
            return GetClientFullPath.Get(
                wkPath, GetNodePath.GetFullCmPath(node, parentCache));
        }
    }
}
