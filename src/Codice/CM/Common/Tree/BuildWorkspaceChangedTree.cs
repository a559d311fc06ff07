/*
 * Builds a new tree that holds only those changes of a workspace changed tree that fall under a
 * set of requested paths, together with whatever each chosen change depends on. ForCmPaths sorts
 * the paths and, in recursive mode, trims them. It then fills a parent cache and a moved-reference
 * cache from the changed tree and adds each path through TryAddPath, which copies matching nodes
 * and their ancestors under a shallow-cloned root. Moves are kept whole: a destination pulls in
 * its source, while a source or deleted directory is accepted only when the related destination is
 * selected too. Errors either throw or are collected, and nodes added in vain are pruned again.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.LogWrapper;

namespace Codice.CM.Common.Tree
{
    public static class BuildWorkspaceChangedTree
    {
        /// <summary>
        /// Returns null when there is no tree or no path. A recursive request that includes the
        /// root returns a full copy of the changed tree. Otherwise the result is a fresh tree of
        /// shallow clones, built from the caches filled below.
        /// </summary>
        public static T ForCmPaths<T>(
            IList<string> cmPaths,
            bool bRecursive,
            T changedTree,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (changedTree == null || cmPaths.Count == 0)
                return null;

            // Sorting a copy leaves the caller's list as it is. Because a string sorts before any
            // longer string it prefixes, each path comes before the paths beneath it, and the root
            // check and FilterUnneededPaths rely on that.
            List<string> sortedCmPaths = new List<string>(cmPaths);
            sortedCmPaths.Sort();

            // "/" prefixes every absolute path, so after sorting it can only sit at index 0.
            // Selecting it recursively means every change is wanted.
            if (bRecursive && sortedCmPaths[0] == "/")
                return CloneTree.CloneFullTree(changedTree);

            // In recursive mode a path already covered by a selected ancestor adds nothing, so it
            // is dropped: "/a", "/a/b" and "/ab" become "/a" and "/ab".
            if (bRecursive)
                FilterUnneededPaths(sortedCmPaths, pathComparer, pathComparison);

            // Both caches index the changed tree, not the result. The parent cache maps each
            // changed node to its parent, and the moved cache pairs move sources with destinations
            // per mount point. Both must be filled before any path is processed.
            MovedReferenceCache<T> chgMovedReferenceCache = new MovedReferenceCache<T>();
            ParentNodeCache<T> chgParentNodeCache = new ParentNodeCache<T>();

            FillReferencesCaches.Fill(
                MountPointId.WORKSPACE_ROOT,
                changedTree,
                chgMovedReferenceCache,
                chgParentNodeCache);


            // The result starts as a childless copy of the root, and every accepted node is
            // grafted beneath it.
            T resultTree = CloneTree.ShallowCloneNode(changedTree);

            foreach (string cmPath in sortedCmPaths)
            {
                // Dependency checks use the original cmPaths, which covers the same paths as the
                // filtered list.
                if (!TryAddPath(
                    cmPath,
                    changedTree,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache,
                    resultTree))
                {
                    // A path that matches no change is reported as not changed; when errors are
                    // not ignored, this throws and ends the whole build.
                    HandleNotChangeError(cmPath, bIgnoreErrors, ignoredErrors);
                }
            }

            // When errors were tolerated and nothing could be added, null is returned instead of
            // an empty root. The count includes any entries the list already held on entry.
            if (bIgnoreErrors && ignoredErrors.Count > 0)
            {
                if (!resultTree.HasChildren)
                    return null;
            }

            return resultTree;
        }

        /// <summary>
        /// Adds one requested path and returns false only when no changed node was found for it. It
        /// first looks among the children of the path's parent in the changed tree. It falls back
        /// to BuildFromAlternatives when that parent is absent, has no children or has no child of
        /// that name.
        /// </summary>
        static bool TryAddPath<T>(
            string requestedCmPath,
            T changedTree,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            // The root needs no node of its own, because the result already is a clone of it.
            if (requestedCmPath == "/")
                return true;

            ReadOnlySpan<char> requestedParentPath = CmPath.GetParent(requestedCmPath.AsSpan());

            T chgParent = FindChangedNode.FindNodeForPath(
                requestedParentPath, changedTree, pathComparison);

            if (chgParent == null || !chgParent.HasChildren)
            {
                return BuildFromAlternatives(
                    requestedCmPath,
                    changedTree,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache,
                    resultTree);
            }

            ReadOnlySpan<char> requestedName = CmPath.GetName(requestedCmPath.AsSpan());

            bool bPathFoundInChanged = false;

            // The loop does not stop at the first match, so every changed child with that name is
            // processed, for example a deleted item and an added one at the same place.
            foreach (T chgChild in chgParent.Children)
            {
                if (!requestedName.Equals(chgChild.Name.AsSpan(), pathComparison))
                    continue;

                bPathFoundInChanged = true;

                ProcessRequestedChanged(
                    requestedCmPath,
                    chgChild,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache,
                    resultTree);
            }

            if (bPathFoundInChanged)
                return true;

            return BuildFromAlternatives(
                requestedCmPath,
                changedTree,
                cmPaths,
                bRecursive,
                bIgnoreErrors,
                ignoredErrors,
                pathComparer,
                pathComparison,
                chgMovedReferenceCache,
                chgParentNodeCache,
                resultTree);
        }

        /// <summary>
        /// Handles paths that cannot be reached by name, using the nodes that
        /// FindChangedNode.GetAlternativesForCmPath returns for them. False means there were none,
        /// and the caller then reports the path as not changed.
        /// </summary>
        static bool BuildFromAlternatives<T>(
            string requestedCmPath,
            T changedTree,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            IList<T> chgNodesForCmPath = FindChangedNode
                    .GetAlternativesForCmPath(requestedCmPath, changedTree, pathComparer);

            if (chgNodesForCmPath == null || chgNodesForCmPath.Count == 0)
                return false;

            foreach (T chgNode in chgNodesForCmPath)
            {
                ProcessRequestedChanged(
                    requestedCmPath,
                    chgNode,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache,
                    resultTree);
            }

            return true;
        }

        /// <summary>
        /// Decides how one matched changed node enters the result. A move source is only checked
        /// against its destination and is never added from here; it reaches the result through
        /// TryAddMovedSource when its destination is added. A deleted node needs every move source
        /// inside it to have a selected destination. After the node and its ancestors are added, a
        /// move destination must bring in its source as well, or it is taken out again. Children
        /// are copied only in recursive mode.
        /// </summary>
        static void ProcessRequestedChanged<T>(
            string requestedCmPath,
            T requestedNode,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (requestedNode.MovedSrc)
            {
                CheckMoveSourceDependency(
                    requestedNode,
                    requestedCmPath,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache);

                return;
            }

            if (requestedNode.Deleted)
            {
                if (!CheckDeleteContentDependencies(
                    requestedCmPath,
                    requestedNode,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache))
                {
                    return;
                }
            }

            // AddNodeToResult returns null when an ancestor could not be added; that error has
            // already been handled, so the node is just skipped.
            T resultNode = AddNodeToResult(
                requestedNode,
                requestedCmPath,
                cmPaths,
                bRecursive,
                bIgnoreErrors,
                ignoredErrors,
                pathComparer,
                pathComparison,
                chgMovedReferenceCache,
                chgParentNodeCache,
                resultTree);

            if (resultNode == null)
                return;

            if (requestedNode.MovedDst)
            {
                if (!TryAddMovedSource(
                    requestedNode,
                    requestedCmPath,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache,
                    resultTree))
                {
                    // chgParentNodeCache maps changed-tree nodes, not result clones, so the
                    // clone's parent is found in a cache rebuilt over the result tree. Ancestors
                    // left empty by the removal are then pruned.
                    ParentNodeCache<T>.BuildFromTree(resultTree).TryGetParent(resultNode, out T resultParent);
                    resultParent.RemoveChild(resultNode);
                    CleanNotValidNode(resultParent, resultTree);
                    return;
                }
            }

            // Children are never copied below a deleted node or a move source here, even in
            // recursive mode.
            if (resultNode.Deleted)
                return;

            if (resultNode.MovedSrc)
                return;

            if (!bRecursive)
                return;

            // The whole changed subtree of the requested node is merged, and each move, deletion
            // and move destination inside it is checked as it is reached.
            AddChildren(
                resultNode,
                requestedNode,
                requestedCmPath,
                true,
                cmPaths,
                bRecursive,
                bIgnoreErrors,
                ignoredErrors,
                pathComparer,
                pathComparison,
                chgMovedReferenceCache,
                chgParentNodeCache,
                resultTree);
        }

        /// <summary>
        /// Returns false when some move source below the deleted node has a destination outside the
        /// selection. Every move source is examined, so each failing one is reported, not just the
        /// first. A source whose destination cannot be found is reported but does not by itself
        /// make the check fail.
        /// </summary>
        static bool CheckDeleteContentDependencies<T>(
            string requestedCmPath,
            T requestedNode,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache)
            where T : ChangedNode
        {
            // With no moves recorded anywhere in the tree there can be no move source inside, so
            // the subtree walk is skipped.
            if (chgMovedReferenceCache.IsEmpty())
                return true;

            List<T> mvSrcs = FindMoveSrcsInside(requestedNode);

            bool bContinue = true;

            foreach (T mvSrc in mvSrcs)
            {
                // Move pairs are keyed by mount point, so the source's mount point is resolved
                // first with the parent cache.
                MountPointId srcMountPoint = GetNodeMountPointId.GetMountPointId(mvSrc, chgParentNodeCache);

                if (!chgMovedReferenceCache.TryGetDestination(srcMountPoint, mvSrc, out T mvDestination))
                {
                    HandleError(
                        GetNodePath.GetFullCmPath(mvSrc, chgParentNodeCache),
                        new ArgumentNullException("Moved destination"),
                        bIgnoreErrors,
                        ignoredErrors);
                    continue;
                }

                string mvDestinationFullPath = GetNodePath.GetFullCmPath(mvDestination, chgParentNodeCache);

                if (!IsPathIncluded(
                    mvDestinationFullPath,
                    cmPaths,
                    bRecursive,
                    pathComparer,
                    pathComparison))
                {
                    HandleChangeMustBeSelectedError(
                        requestedCmPath,
                        mvDestinationFullPath,
                        bIgnoreErrors,
                        ignoredErrors);
                    bContinue = false;
                }
            }

            return bContinue;
        }

        /// <summary>
        /// Accepts a move source only when its destination path is covered by the selection:
        /// exactly, or in recursive mode under a selected directory. Otherwise it handles a
        /// DESTINATION_MUST_BE_CHECKEDIN error and returns false. A destination that cannot be
        /// found also gives false.
        /// </summary>
        static bool CheckMoveSourceDependency<T>(
            T src,
            string requestedCmPath,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache)
            where T : ChangedNode
        {
            MountPointId srcMountPoint = GetNodeMountPointId.GetMountPointId(src, chgParentNodeCache);

            if (!chgMovedReferenceCache.TryGetDestination(srcMountPoint, src, out T dst))
            {
                HandleError(
                    GetNodePath.GetFullCmPath(src, chgParentNodeCache),
                    new ArgumentNullException("Moved destination"),
                    bIgnoreErrors,
                    ignoredErrors);
                return false;
            }

            string dstFullPath = GetNodePath.GetFullCmPath(dst, chgParentNodeCache);

            if (IsPathIncluded(dstFullPath, cmPaths, bRecursive, pathComparer, pathComparison))
                return true;

            HandleDestinationMustBeCheckedIn(
                requestedCmPath,
                dstFullPath,
                bIgnoreErrors,
                ignoredErrors);
            return false;
        }

        /// <summary>
        /// Walks breadth-first over the descendants of node, not node itself, and collects every
        /// move source at any depth. It also descends into move sources that have children.
        /// </summary>
        static List<T> FindMoveSrcsInside<T>(T node)
            where T : ChangedNode
        {
            List<T> mvSrcs = new List<T>();

            if (!node.HasChildren)
                return mvSrcs;

            Queue<T> queue = new Queue<T>();
            queue.Enqueue(node);

            while(queue.Count > 0)
            {
                T dequeued = queue.Dequeue();

                foreach (T child in dequeued.Children)
                {
                    if (child.MovedSrc)
                        mvSrcs.Add(child);

                    if (child.HasChildren)
                        queue.Enqueue(child);
                }
            }

            return mvSrcs;
        }

        /// <summary>
        /// Merges the children of changedNode into resultNode, recursing through the whole subtree.
        /// Children already in the result are not cloned again but are still walked, so deeper
        /// changes reach existing branches. Deleted children that pass their check are walked as
        /// well.
        /// </summary>
        static void AddChildren<T>(
            T resultNode,
            T changedNode,
            string requestedCmPath,
            bool bCheckMvParentDependencies,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (!changedNode.HasChildren)
                return;

            bool bNodeNotValid = false;

            foreach (T child in changedNode.Children)
            {
                string childRequestedCmPath = CmPath.Combine(requestedCmPath, child.Name);

                // A match means an earlier path or move already added this node, so only its
                // subtree needs merging.
                T resultChild = FindChangedNode.GetChildByEquality(resultNode, child);

                if (resultChild != null)
                {
                    if (child.HasChildren)
                    {
                        AddChildren(
                            resultChild,
                            child,
                            childRequestedCmPath,
                            bCheckMvParentDependencies,
                            cmPaths,
                            bRecursive,
                            bIgnoreErrors,
                            ignoredErrors,
                            pathComparer,
                            pathComparison,
                            chgMovedReferenceCache,
                            chgParentNodeCache,
                            resultTree);
                    }

                    continue;
                }

                // Move sources are only validated here, never added; they enter the result through
                // their destination. A failed check still marks resultNode for pruning.
                if (child.MovedSrc)
                {
                    if (!CheckMoveSourceDependency(
                            child,
                            childRequestedCmPath,
                            cmPaths,
                            bRecursive,
                            bIgnoreErrors,
                            ignoredErrors,
                            pathComparer,
                            pathComparison,
                            chgMovedReferenceCache,
                            chgParentNodeCache))
                    {
                        bNodeNotValid = true;
                    }

                    continue;
                }

                else if (child.Deleted)
                {
                    // A deleted child is kept only when every move source inside it has a selected
                    // destination.
                    if (!CheckDeleteContentDependencies(
                        childRequestedCmPath,
                        child,
                        cmPaths,
                        bRecursive,
                        bIgnoreErrors,
                        ignoredErrors,
                        pathComparer,
                        pathComparison,
                        chgMovedReferenceCache,
                        chgParentNodeCache))
                    {
                        bNodeNotValid = true;
                        continue;
                    }
                }

                resultChild = AddResultChild(resultNode, child);

                // A move destination whose source cannot be added is undone, so the clone attached
                // just above is removed again.
                if (child.MovedDst)
                {
                    if (!TryAddMovedSource(
                        child,
                        childRequestedCmPath,
                        cmPaths,
                        bRecursive,
                        bIgnoreErrors,
                        ignoredErrors,
                        pathComparer,
                        pathComparison,
                        chgMovedReferenceCache,
                        chgParentNodeCache,
                        resultTree))
                    {
                        resultNode.RemoveChild(resultChild);
                        bNodeNotValid = true;

                        continue;
                    }
                }

                AddChildren(
                        resultChild,
                        child,
                        childRequestedCmPath,
                        bCheckMvParentDependencies,
                        cmPaths,
                        bRecursive,
                        bIgnoreErrors,
                        ignoredErrors,
                        pathComparer,
                        pathComparison,
                        chgMovedReferenceCache,
                        chgParentNodeCache,
                        resultTree);
            }

            // Pruning runs only after a child was rejected. CleanNotValidNode then removes
            // resultNode, and ancestors in turn, only while they are unchanged and childless.
            if (!bNodeNotValid)
                return;

            CleanNotValidNode(resultNode, resultTree);
        }

        /// <summary>
        /// Makes sure a clone of node exists at its place in the result and returns it, adding
        /// absent ancestors first. The changed root has no parent in the cache, so it maps to
        /// resultTree. Returns null when an ancestor could not be added. An existing clone is
        /// reused, so repeated calls for one node create no duplicate.
        /// </summary>
        static T AddNodeToResult<T>(
            T node,
            string requestedCmPath,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            if (!chgParentNodeCache.TryGetParent(node, out T parent))
                return resultTree;

            T resultParent = AddParentToResult(
                parent,
                requestedCmPath,
                cmPaths,
                bRecursive,
                bIgnoreErrors,
                ignoredErrors,
                pathComparer,
                pathComparison,
                chgMovedReferenceCache,
                chgParentNodeCache,
                resultTree);

            if (resultParent == null)
                return null;

            T resultChild = FindChangedNode.GetChildByEquality(resultParent, node);

            if (resultChild != null)
                return resultChild;

            return AddResultChild(resultParent, node);
        }

        /// <summary>
        /// Climbs from parent to the root with the parent cache, then descends again, reusing
        /// result nodes that exist and checking and cloning the others. For node /a/b/c with parent
        /// b, b and then a are pushed, the root is not, and they pop as a then b. Returns the clone
        /// of parent, or resultTree when parent is the root. Returns null when a check fails or
        /// when a moved-in ancestor's source cannot be added.
        /// </summary>
        static T AddParentToResult<T>(
            T parent,
            string requestedCmPath,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            Stack<T> parentsHierarchy = new Stack<T>();

            while (chgParentNodeCache.TryGetParent(parent, out T parentPrev))
            {
                parentsHierarchy.Push(parent);
                parent = parentPrev;
            }

            T resultPrt = resultTree;

            while (parentsHierarchy.Count > 0)
            {
                T chgPrt = parentsHierarchy.Pop();

                T resultChild = FindChangedNode.GetChildByEquality(resultPrt, chgPrt);

                if (resultChild != null)
                {
                    resultPrt = resultChild;
                    continue;
                }

                // Only ancestors not yet in the result are checked; one already present was
                // accepted earlier.
                if (!CheckCanChildBeAdded(
                    chgPrt,
                    resultPrt,
                    requestedCmPath,
                    cmPaths,
                    bRecursive,
                    bIgnoreErrors,
                    ignoredErrors,
                    pathComparer,
                    pathComparison,
                    chgMovedReferenceCache,
                    chgParentNodeCache))
                {
                    return null;
                }

                // The parent is kept so the new clone can be detached again if its move source
                // fails.
                T resultPrtParent = resultPrt;
                resultPrt = AddResultChild(resultPrt, chgPrt);

                if (chgPrt.MovedDst)
                {
                    if (!TryAddMovedSource(
                        chgPrt,
                        requestedCmPath,
                        cmPaths,
                        bRecursive,
                        bIgnoreErrors,
                        ignoredErrors,
                        pathComparer,
                        pathComparison,
                        chgMovedReferenceCache,
                        chgParentNodeCache,
                        resultTree))
                    {
                        resultPrtParent.RemoveChild(resultPrt);
                        CleanNotValidNode(resultPrtParent, resultTree);
                        return null;
                    }
                }
            }

            return resultPrt;
        }

        /// <summary>
        /// Adds the move source paired with mvDst, together with the source's ancestors. Returns
        /// false when no source is recorded or when one of those ancestors could not be added. This
        /// can recurse, because adding the source's ancestors may reach further move destinations
        /// and their sources.
        /// </summary>
        static bool TryAddMovedSource<T>(
            T mvDst,
            string requestedCmPath,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache,
            T resultTree)
            where T : WorkspaceTreeChangedNode, new()
        {
            MountPointId dstMountPoint = GetNodeMountPointId.GetMountPointId(mvDst, chgParentNodeCache);

            if (!chgMovedReferenceCache.TryGetSource(dstMountPoint, mvDst, out T mvSrc))
            {
                HandleError(
                    requestedCmPath,
                    new ArgumentNullException("Moved source"),
                    bIgnoreErrors,
                    ignoredErrors);
                return false;
            }

            T resultMvSrc = AddNodeToResult(
                mvSrc,
                requestedCmPath,
                cmPaths,
                bRecursive,
                bIgnoreErrors,
                ignoredErrors,
                pathComparer,
                pathComparison,
                chgMovedReferenceCache,
                chgParentNodeCache,
                resultTree);

            if (resultMvSrc == null)
                return false;

            return true;
        }

        /// <summary>
        /// Attaches a shallow clone without the usual add checks; callers look for an equal child
        /// first so the same node is not cloned twice.
        /// </summary>
        static T AddResultChild<T>(T resultParent, T changedNode)
            where T : ChangedNode, new()
        {
            T resultChild = CloneTree.ShallowCloneNode(changedNode);

            resultParent.AddChildWithoutChecks(resultChild);

            return resultChild;
        }

        /// <summary>
        /// Decides whether a changed node may be added as an ancestor of a requested change, which
        /// brings its own change into the result. Under a deleted result parent, and for unchanged,
        /// replace-copied or move-source nodes, it is allowed. A deleted or moved-in ancestor must
        /// itself be selected. Added or copied nodes then get the sibling checks below.
        /// </summary>
        static bool CheckCanChildBeAdded<T>(
            T chgNode,
            T resultParent,
            string requestedCmPath,
            IList<string> cmPaths,
            bool bRecursive,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache)
            where T : WorkspaceTreeChangedNode
        {
            if (resultParent.Deleted)
                return true;

            if (chgNode.Normal || chgNode.ReplaceCopied || chgNode.MovedSrc)
                return true;

            if (chgNode.Deleted)
            {
                string chgNodePath = GetNodePath.GetFullCmPath(chgNode, chgParentNodeCache);

                if (IsPathIncluded(chgNodePath, cmPaths, bRecursive, pathComparer, pathComparison))
                    return true;

                HandleChangeMustBeSelectedError(
                    requestedCmPath,
                    chgNodePath,
                    bIgnoreErrors,
                    ignoredErrors);
                return false;
            }

            if (chgNode.MovedDst)
            {
                string chgNodePath = GetNodePath.GetFullCmPath(chgNode, chgParentNodeCache);

                if (IsPathIncluded(chgNodePath, cmPaths, bRecursive, pathComparer, pathComparison))
                    return true;

                HandleChangeMustBeSelectedError(
                    requestedCmPath,
                    chgNodePath,
                    bIgnoreErrors,
                    ignoredErrors);
                return false;
            }

            // Below a directory that is itself added or copied, no further check is needed; nor
            // for a node that is neither added nor simply copied.
            if (resultParent.Added || resultParent.SimpleCopied)
                return true;

            if (!chgNode.Added && !chgNode.SimpleCopied)
                return true;

            // The changed root has no parent and so needs no sibling check.
            if (!chgParentNodeCache.TryGetParent(chgNode, out T chgParent))
                return true;

            // An added or copied node may share its name with a deleted sibling. While that
            // deletion is not in the result, the node is allowed only if its own path is selected.
            // For example, with /a deleted and /a added, requesting only /a/x fails, because "/a"
            // is not contained on "/a/x".
            T chgChildDeleted = FindChangedNode.GetRawChildByNameAndStatus(
                chgParent,
                chgNode.Name.AsSpan(),
                TreeNodeStatus.Deleted,
                pathComparison);

            if (chgChildDeleted != null)
            {
                T resultParentDeleted = FindChangedNode.GetRawChildByNameAndStatus(
                    resultParent,
                    chgNode.Name.AsSpan(),
                    TreeNodeStatus.Deleted,
                    pathComparison);
                if (resultParentDeleted == null)
                {
                    string chgNodePath = GetNodePath.GetFullCmPath(chgNode, chgParentNodeCache);

                    if (IsPathIncluded(chgNodePath, cmPaths, bRecursive, pathComparer, pathComparison))
                        return true;

                    HandleChangeMustBeSelectedError(
                        requestedCmPath,
                        chgNodePath,
                        bIgnoreErrors,
                        ignoredErrors);
                    return false;
                }
            }

            // Likewise, when a same-named sibling was moved away and that move source is not in
            // the result, the node is allowed only if the source's destination is selected.
            T chgChildMvSrc = FindChangedNode.GetRawChildByNameAndStatus(
                chgParent,
                chgNode.Name.AsSpan(),
                TreeNodeStatus.MovedSrc,
                pathComparison);

            if (chgChildMvSrc == null)
                return true;

            T resultChildMvSrc = FindChangedNode.GetRawChildByNameAndStatus(
                resultParent,
                chgNode.Name.AsSpan(),
                TreeNodeStatus.MovedSrc,
                pathComparison);

            if (resultChildMvSrc != null)
                return true;

            MountPointId mvSrcMountPoint = GetNodeMountPointId.GetMountPointId(
                chgChildMvSrc,
                chgParentNodeCache);

            if (!chgMovedReferenceCache.TryGetDestination(
                mvSrcMountPoint,
                chgChildMvSrc,
                out T mvSrcDst))
            {
                HandleError(
                    GetNodePath.GetFullCmPath(chgChildMvSrc, chgParentNodeCache),
                    new ArgumentNullException("Moved destination"),
                    bIgnoreErrors,
                    ignoredErrors);
                return false;
            }

            string mvSrcDstPath = GetNodePath.GetFullCmPath(mvSrcDst, chgParentNodeCache);

            if (IsPathIncluded(mvSrcDstPath, cmPaths, bRecursive, pathComparer, pathComparison))
                return true;

            HandleDestinationMustBeCheckedIn(
                requestedCmPath,
                mvSrcDstPath,
                bIgnoreErrors,
                ignoredErrors);
            return false;
        }

        /// <summary>
        /// Removes node and then each ancestor in turn while they are unchanged, childless and not
        /// IsReplacedFsProtection, stopping at the first that fails. For example, after c is
        /// removed from unchanged /a/b, b is removed, then a if nothing else is under it. The root
        /// has no parent and is never removed. The cache is rebuilt from tree because node belongs
        /// to the result.
        /// </summary>
        static void CleanNotValidNode<T>(T node, T tree)
            where T : WorkspaceTreeChangedNode
        {
            // Changed or non-empty nodes stay, so in that case no cache is built at all.
            if (!node.Normal)
                return;

            if (node.HasChildren)
                return;

            if (node.IsReplacedFsProtection)
                return;

            ParentNodeCache<T> nodesParents = ParentNodeCache<T>.BuildFromTree(tree);

            while (nodesParents.TryGetParent(node, out T parent))
            {
                if (!node.Normal || node.HasChildren || node.IsReplacedFsProtection)
                    return;

                parent.RemoveChild(node);

                node = parent;
            }
        }

        /// <summary>
        /// Used when a move source is requested, directly or as an ancestor's same-named sibling,
        /// without its destination selected.
        /// </summary>
        static void HandleDestinationMustBeCheckedIn(
            string requestedCmPath,
            string nodePath,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors)
        {
            HandleError(
                requestedCmPath,
                new CmException("DESTINATION_MUST_BE_CHECKEDIN", requestedCmPath, nodePath),
                bIgnoreErrors,
                ignoredErrors);
        }

        /// <summary>
        /// The error names both the requested path and the change it depends on that the selection
        /// lacks.
        /// </summary>
        static void HandleChangeMustBeSelectedError(
            string requestedCmPath,
            string nodePath,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors)
        {
            HandleError(
                requestedCmPath,
                new CmException("CHANGE_MUST_BE_SELECTED", requestedCmPath, nodePath),
                bIgnoreErrors,
                ignoredErrors);
        }

        static void HandleNotChangeError(string cmPath, bool bIgnoreErrors, List<ItemError> ignoredErrors)
        {
            HandleError(
                cmPath,
                BuildNotChangeError(cmPath),
                bIgnoreErrors,
                ignoredErrors);
        }

        /// <summary>
        /// Every error is logged first. When bIgnoreErrors is false the exception is thrown and the
        /// build stops; otherwise it is recorded against cmPath and processing goes on.
        /// </summary>
        static void HandleError(string cmPath, Exception ex, bool bIgnoreErrors, List<ItemError> ignoredErrors)
        {
            mLog.ErrorFormat(
                "Change for '{0}' cannot be processed due to error: {1}",
                cmPath, ex.Message);

            if (!bIgnoreErrors)
                throw ex;

            ignoredErrors.Add(new ItemError(cmPath, ex));
        }

        static CmException BuildNotChangeError(string cmPath)
        {
            return new CmException("NOT_CHANGED_IN_CURRENT_WORKSPACE", cmPath);
        }

        /// <summary>
        /// For each kept path, removes any later path it contains. It scans from the end so
        /// RemoveAt does not shift indices still to be visited. Count is read again on every pass,
        /// so removals also shorten the outer loop.
        /// </summary>
        static void FilterUnneededPaths(
            List<string> sortedCmPaths,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            if (sortedCmPaths.Count == 1)
                return;

            for (int i = 0; i < sortedCmPaths.Count - 1; i++)
            {
                string prevCmPath = sortedCmPaths[i];

                for(int j = sortedCmPaths.Count - 1; j > i; j--)
                {
                    if (!IsContainedOn(sortedCmPaths[j], prevCmPath, pathComparer, pathComparison))
                        continue;

                    sortedCmPaths.RemoveAt(j);
                }
            }
        }

        /// <summary>
        /// Covered means equal to a selected path under pathComparer, or in recursive mode equal to
        /// or below one.
        /// </summary>
        static bool IsPathIncluded(
            string cmPath,
            IList<string> cmPaths,
            bool bRecursive,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            foreach (string cmPathSelected in cmPaths)
            {
                if (bRecursive)
                {
                    if (!IsContainedOn(cmPath, cmPathSelected, pathComparer, pathComparison))
                        continue;

                    return true;
                }

                if (pathComparer.Equals(cmPath, cmPathSelected))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The '/' check rejects plain prefixes: "/src/a" is on "/src" but "/srcx" is not. A path
        /// shorter than basePath fails StartsWith, so the index read stays in range.
        /// </summary>
        static bool IsContainedOn(
            string path, string basePath, IEqualityComparer<string> pathComparer, StringComparison pathComparison)
        {
            if (path.Length == basePath.Length)
                return pathComparer.Equals(path, basePath);

            return path.StartsWith(basePath, pathComparison) &&
                   path[basePath.Length] == '/';
        }

        /// <summary>
        /// Shared logger used by HandleError.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("BuildChangesTreeForPath");
    }
}
