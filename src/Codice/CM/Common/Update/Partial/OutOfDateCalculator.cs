/*
 * Works out which items loaded in a workspace have fallen behind the server head tree, and sorts
 * them into deletes, moves, content or protection changes, xlink changes, file conflicts and new
 * items, checking each against the workspace's pending changes. The public entry points build
 * lookup caches for the local, head and changed trees. A breadth-first walk over the local tree
 * then calls FindDifferences on each node, entering a new mount point whenever it crosses an
 * xlink. The Can…Operation helpers veto an update that would clash with a pending change, and add
 * an error message when they do. The shared OutOfDateItems result, error list and
 * InvolvedChangedItems collector are filled in place as the walk goes. Afterwards the deleted and
 * moved lists of each mount are reordered and filtered.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Update.Partial
{
    public static class OutOfDateCalculator
    {
        /// <summary>
        /// Collects the item ids of pending changes that an out-of-date item touches, grouped by
        /// mount point, so a caller can tell which local changes an update would affect.
        /// </summary>
        public class InvolvedChangedItems
        {
            /// <summary>
            /// Sums the set sizes over all mounts; an id recorded under two mounts counts twice.
            /// </summary>
            public int Count()
            {
                int count = 0;

                foreach(HashSet<object> items in mItems.Values)
                    count += items.Count;

                return count;
            }

            /// <summary>
            /// False when the mount has no entry, as well as when the id is absent from that
            /// mount's set.
            /// </summary>
            public bool Contains(MountPointId mountId, object itemId)
            {
                HashSet<object> items;

                if (!mItems.TryGetValue(mountId, out items))
                    return false;

                return items.Contains(itemId);
            }

            /// <summary>
            /// Builds a new collector holding only ids that also appear in the selection for the
            /// same mount, and leaves this instance unchanged.
            /// </summary>
            public InvolvedChangedItems GetForSelectedItems(
                SelectedItemsCache selectedItems)
            {
                InvolvedChangedItems result = new InvolvedChangedItems();

                if (mItems.Count == 0)
                    return result;

                foreach (KeyValuePair<MountPointId, HashSet<object>> itemsByMount
                         in mItems)
                {
                    HashSet<object> selectedItemsByMount =
                        selectedItems.GetSelectedItemsByMount(itemsByMount.Key);

                    // A mount with no selected items gets no entry in the result at all.
                    if (selectedItemsByMount == null)
                        continue;

                    // IntersectWith modifies the set it is called on, so the stored set is copied
                    // first to keep mItems intact.
                    HashSet<object> involvedItemsByMount = new HashSet<object>(itemsByMount.Value);
                    involvedItemsByMount.IntersectWith(selectedItemsByMount);
                    // A mount whose intersection is empty is still added, with an empty set.
                    result.mItems.Add(itemsByMount.Key, involvedItemsByMount);
                }

                return result;
            }

            /// <summary>
            /// Creates the per-mount set on first use; adding an id already present changes nothing
            /// because it is a HashSet.
            /// </summary>
            internal void Add(MountPointId mountId, object itemId)
            {
                HashSet<object> items;

                if (!mItems.TryGetValue(mountId, out items))
                {
                    items = new HashSet<object>();
                    mItems.Add(mountId, items);
                }

                items.Add(itemId);
            }

            /// <summary>
            /// Keyed by mount id; each set holds untyped item ids, compared with their own
            /// equality.
            /// </summary>
            Dictionary<MountPointId, HashSet<object>> mItems =
                new Dictionary<MountPointId, HashSet<object>>();
        }

        /// <summary>
        /// Bit flags combined with OR and tested through IsOptionSet; the two Stop flags end the
        /// walk early once the first match is found.
        /// </summary>
        [Flags]
        public enum Options{
            None = 0,
            IsFullUpdate = 1,
            IsIncomingChanges = 2,
            StopIfOutOfDateItemsFound = 4,
            StopIfConflictsFound = 8
        }

        /// <summary>
        /// Yes/no check. StopIfOutOfDateItemsFound is forced on, so the walk stops at the first
        /// out-of-date item. Errors and involved changes go into throwaway collections.
        /// </summary>
        public static bool HasOutOfDateItems(
            string workspacePath,
            RepositorySpec repositorySpec,
            TreeNode localTree,
            TreeNode headTree,
            WorkspaceTreeChangedNode changedTree,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            Options options,
            StringComparison pathComparison,
            StringComparer pathSorter)
        {
            options |= Options.StopIfOutOfDateItemsFound;

            OutOfDateItems outOfDateItems = CalculateOutOfDateItems(
                workspacePath, repositorySpec, localTree, headTree, changedTree,
                fullyCheckedDirs, new List<ErrorMessage>(),
                new InvolvedChangedItems(), options, pathComparison, pathSorter);

            return outOfDateItems.HasOutOfDateItems();
        }

        /// <summary>
        /// Runs the per-mount calculation from a mount point for the workspace root, built from the
        /// repository spec.
        /// </summary>
        public static OutOfDateItems CalculateOutOfDateItems(
            string workspacePath,
            RepositorySpec repositorySpec,
            TreeNode localTree,
            TreeNode headTree,
            WorkspaceTreeChangedNode changedTree,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            List<ErrorMessage> errors,
            InvolvedChangedItems involvedChangedItems,
            Options options,
            StringComparison pathComparison,
            StringComparer pathSorter)
        {
            MountPointWithPath mount =
                MountPointWithPath.BuildWorkspaceRootMountPoint(
                    repositorySpec);

            return CalculateOutOfDateItemsForMount(
                mount, workspacePath, localTree, headTree, changedTree,
                fullyCheckedDirs, errors, involvedChangedItems,
                options, pathComparison, pathSorter);
        }

        /// <summary>
        /// Builds the three caches, walks the tree from "/", and then tidies the deleted and moved
        /// lists of every mount found, in the order pathSorter gives.
        /// </summary>
        public static OutOfDateItems CalculateOutOfDateItemsForMount(
            MountPointWithPath mount,
            string workspacePath,
            TreeNode localTree,
            TreeNode headTree,
            WorkspaceTreeChangedNode changedTree,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            List<ErrorMessage> errors,
            InvolvedChangedItems involvedChangedItems,
            Options options,
            StringComparison pathComparison,
            StringComparer pathSorter)
        {
            // Local nodes are cached lazily, while the head tree is indexed in full up front,
            // because every visited local node is looked up in it.
            LazyTreeNodeCache localTreeCache =
                new LazyTreeNodeCache(mount.Id, localTree);

            TreeNodeCache headTreeCache =
                TreeNodeCache.Build(mount.Id, headTree);

            // The changed cache is always keyed on the workspace-root mount id, whatever mount is
            // passed. It takes its directory separator from the workspace path.
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache =
                Tree.Partial.ChangedCache<WorkspaceTreeChangedNode>.Build(
                    MountPointId.WORKSPACE_ROOT,
                    changedTree, GetDirectorySeparator.FromPath(workspacePath));

            OutOfDateItems result = CalculateOutOfDateItems(
                mount, workspacePath, "/", localTree,
                localTreeCache, fullyCheckedDirs, errors,
                headTreeCache, changedCache, involvedChangedItems, options,
                pathComparison);

            // Each mount's lists are filtered separately and written back onto the same
            // OutOfDateItemsByMount object.
            foreach (OutOfDateItemsByMount itemsByMount in
                result.GetOutOfDateItemsByMountList(pathSorter))
            {
                // Deletes are added in breadth-first order, which puts a parent before its
                // children. Reversing the list puts every child ahead of its parent directory.
                itemsByMount.Deleted.Reverse();

                List<DiffMoved> moveReferencesToExecute;

                // Filters the moves against this mount's added items. It also returns the move
                // references that the delete filter needs next, so the order of these two steps
                // matters.
                itemsByMount.Moved = OutOfDateItemsFilter.FilterMoves(
                    itemsByMount.Mount.Id, localTreeCache,
                    itemsByMount.Moved, itemsByMount.Added,
                    out moveReferencesToExecute);

                // Drops deletes in the light of the move references kept by the previous step.
                itemsByMount.Deleted = OutOfDateItemsFilter.FilterDeletesForFilteredMoves(
                    itemsByMount.Mount.Id, localTreeCache,
                    moveReferencesToExecute, itemsByMount.Deleted);
            }

            return result;
        }

        static OutOfDateItems CalculateOutOfDateItems(
            MountPointWithPath mount,
            string workspacePath,
            string itemRelativeCmPath,
            TreeNode localTree,
            LazyTreeNodeCache localTreeCache,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            List<ErrorMessage> errors,
            TreeNodeCache headTreeCache,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache,
            InvolvedChangedItems involvedChangedItems,
            Options options,
            StringComparison pathComparison)
        {
            // TickCount is in milliseconds; the elapsed time is only used in the debug log below.
            int startTimeMs = Environment.TickCount;

            OutOfDateItems result = new OutOfDateItems();

            WalkOutOfDateItems(
                mount,
                itemRelativeCmPath,
                localTree,
                workspacePath,
                new SearchNewItemsInsideDirectory(
                    workspacePath,
                    localTreeCache,
                    changedCache,
                    errors,
                    pathComparison),
                new FullyCheckedDirectoriesCache(fullyCheckedDirs),
                headTreeCache,
                changedCache,
                options,
                pathComparison,
                result,
                involvedChangedItems,
                errors);

            mLog.DebugFormat("OutOfDateCalculator.CalculateOutOfDateItems in {0} ms",
                Environment.TickCount - startTimeMs);

            return result;
        }

        /// <summary>
        /// Checks the start node first, then visits its descendants breadth-first with a queue. For
        /// every child, differences are recorded under the parent's mount, and the child is queued
        /// for a later visit if it has children.
        /// </summary>
        static void WalkOutOfDateItems(
            MountPointWithPath mount,
            string itemRelativeCmPath,
            TreeNode localTree,
            string workspacePath,
            SearchNewItemsInsideDirectory newItemsSearcher,
            FullyCheckedDirectoriesCache fullyCheckedDirsCache,
            TreeNodeCache headTreeCache,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache,
            Options options,
            StringComparison pathComparison,
            OutOfDateItems outOfDateItems,
            InvolvedChangedItems involvedChangedItems,
            List<ErrorMessage> errors)
        {
            // The start node has no parent here, so IsMoved returns false for it and it is never
            // reported as moved.
            FindDifferences(
                mount,
                itemRelativeCmPath,
                mount,
                localTree,
                null,
                workspacePath,
                newItemsSearcher,
                fullyCheckedDirsCache,
                headTreeCache,
                changedCache,
                options,
                pathComparison,
                outOfDateItems,
                involvedChangedItems,
                errors);

            // The stop checks run after every node, so at most one node's results are added before
            // an early return.
            if (IsOptionSet(options, Options.StopIfOutOfDateItemsFound) &&
                outOfDateItems.HasOutOfDateItems())
            {
                return;
            }

            if (IsOptionSet(options, Options.StopIfConflictsFound) &&
                outOfDateItems.HasConflicts())
            {
                return;
            }

            // A leaf start node has no children, so there is nothing to queue.
            if (!localTree.HasChildren)
                return;

            Queue<DirInfo> dirs = new Queue<DirInfo>();
            dirs.Enqueue(new DirInfo(mount, localTree, "/"));

            while (dirs.Count > 0)
            {
                DirInfo dir = dirs.Dequeue();

                foreach (TreeNode child in dir.Node.Children)
                {
                    string childItemRelativeCmPath =
                        CmPath.Combine(dir.RelativeCmPath, child.Name);

                    // Stays the same reference as the parent's mount unless the child is an xlink.
                    // The ReferenceEquals test below relies on this.
                    MountPointWithPath childMount = dir.Mount;

                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        XlinkTreeNode xlink = (XlinkTreeNode)child;

                        // An xlink opens a new mount point whose path is the xlink's path inside
                        // the parent mount.
                        childMount = Mount.BuildXlinkMountPointWithPath.Build(xlink.Xlink,
                            childItemRelativeCmPath, dir.Mount);

                        // When head has the xlink but with no revision, an error is recorded and
                        // the child is skipped. Neither differences nor descendants are checked
                        // for it.
                        if (IsUnresolvedXlink(childMount.Id, xlink,
                                dir.Mount.Id, dir.Node, headTreeCache))
                        {
                            errors.Add(BuildErrorMessage(
                                GetClientFullPath.Get(workspacePath, childMount.MountPath),
                                CommonLocalization.Name.GameuiOutOfDateUnresolvedXlink,
                                childMount.MountPath));
                            continue;
                        }
                    }

                    // The child is looked up under its own mount (childMount) but recorded under
                    // the parent's mount (dir.Mount), so an xlink node is reported as an entry of
                    // the directory that holds it.
                    FindDifferences(
                        dir.Mount,
                        childItemRelativeCmPath,
                        childMount,
                        child,
                        dir.Node,
                        workspacePath,
                        newItemsSearcher,
                        fullyCheckedDirsCache,
                        headTreeCache,
                        changedCache,
                        options,
                        pathComparison,
                        outOfDateItems,
                        involvedChangedItems,
                        errors);

                    if (IsOptionSet(options, Options.StopIfOutOfDateItemsFound) &&
                        outOfDateItems.HasOutOfDateItems())
                    {
                        return;
                    }

                    if (IsOptionSet(options, Options.StopIfConflictsFound) &&
                        outOfDateItems.HasConflicts())
                    {
                        return;
                    }

                    if (child.HasChildren)
                    {
                        // Inside a new xlink mount, paths restart from that mount's root. For
                        // example, children of xlink "/lib/ext" are queued as "/" and then become
                        // "/a", not "/lib/ext/a".
                        if (!Object.ReferenceEquals(
                                childMount, dir.Mount))
                        {
                            childItemRelativeCmPath = "/";
                        }

                        dirs.Enqueue(
                            new DirInfo(
                                childMount,
                                child,
                                childItemRelativeCmPath));
                    }
                }

            }
        }

        /// <summary>
        /// Unresolved means the head tree has a node for the xlink but that node has no revision.
        /// An xlink missing from head altogether is not unresolved.
        /// </summary>
        static bool IsUnresolvedXlink(
            MountPointId locaNodeMountId,
            XlinkTreeNode localNode,
            MountPointId localParentMountId,
            TreeNode localParentNode,
            TreeNodeCache headTreeCache)
        {
            TreeNode headNode = GetHeadXlinkNode(
                locaNodeMountId, localNode, localParentMountId,
                localParentNode, headTreeCache);

            if (headNode == null)
                return false;

            return headNode.RevInfo == null;
        }

        /// <summary>
        /// Decides, for one node, which kinds of out-of-date entries apply. Each branch returns
        /// once its case has been handled, so a node falls into one path: local add, missing from
        /// head, xlink, file, or directory. A move, though, can be recorded together with a file
        /// change or a directory protection change.
        /// </summary>
        static void FindDifferences(
            MountPointWithPath outOfDateItemsMount,
            string itemRelativeCmPath,
            MountPointWithPath localNodeMount,
            TreeNode localNode,
            TreeNode localParent,
            string workspacePath,
            SearchNewItemsInsideDirectory newItemsSearcher,
            FullyCheckedDirectoriesCache fullyCheckedDirsCache,
            TreeNodeCache headTreeCache,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache,
            Options options,
            StringComparison pathComparison,
            OutOfDateItems outOfDateItems,
            InvolvedChangedItems involvedChangedItems,
            List<ErrorMessage> errors)
        {
            // Items added locally have no server counterpart, so there is nothing to compare them
            // with.
            if (IsLocalAdd(localNode))
                return;

            // Fails both when the local node has no revision and when head has no node with its
            // item id. Only the second case can lead to a delete, because CanApplyDeleted rejects
            // nodes without a revision.
            if (!TryGetHeadNodeForItem(localNodeMount.Id, localNode,
                    headTreeCache, out TreeNode headNode))
            {
                // A shelve copy is not in head, but it is not a server-side delete either, so it
                // is left alone.
                if (IsCopiedFromShelve(
                        localNodeMount.Id, localNode, changedCache))
                {
                    return;
                }

                // A delete is refused when the item has a pending change. An error is added in
                // that case.
                if (!CanApplyDeleted(
                        outOfDateItemsMount, itemRelativeCmPath,
                        localNodeMount.Id, localNode, workspacePath,
                        errors, changedCache))
                {
                    return;
                }

                outOfDateItems.AddDeleted(
                    outOfDateItemsMount,
                    BuildDeleteDiff(localNode, localParent,
                        itemRelativeCmPath));

                return;
            }

            // For an xlink, only the link itself and its protection are compared here. The tree
            // behind it is handled when the walk enters the new mount.
            if (XlinkTreeNode.IsXlinkNode(localNode))
            {
                bool bIsXlinkChangedOnServer =
                    Tree.XlinkChangedChecker.IsChanged(
                        ((XlinkTreeNode)localNode).Xlink,
                        XlinkTreeNode.GetXlink(headNode));

                // A protection-only difference is also reported. bIsXlinkChangedOnServer tells the
                // diff builder which xlink and revision to use.
                if (bIsXlinkChangedOnServer ||
                    localNode.ItemFSProtection !=
                        headNode.ItemFSProtection)
                {
                    outOfDateItems.AddChanged(
                        outOfDateItemsMount,
                        BuildXlinkChangedDiff(
                            localNode, localParent, headNode,
                            itemRelativeCmPath, bIsXlinkChangedOnServer));
                }

                if (localNode.RevInfo == null)
                    return;

                // New items are only searched for during a full update, or when this directory is
                // listed as fully checked. Otherwise, server-side additions are not looked for
                // under it.
                if (!IsOptionSet(options, Options.IsFullUpdate) &&
                    !fullyCheckedDirsCache.IsFullyCheckedDirectory(
                        localNodeMount.Id, localNode.RevInfo.ItemId))
                {
                    return;
                }

                // The search runs inside the xlink's own mount, starting from its root path "/".
                newItemsSearcher.AddNewItems(
                    localNodeMount,
                    localNode,
                    headNode,
                    "/",
                    outOfDateItems);

                return;
            }

            // Not a final branch: after a move is recorded, the content or protection checks below
            // still run for the same node.
            if (IsMoved(
                    outOfDateItemsMount, itemRelativeCmPath,
                    localNodeMount.Id, localNode, localParent, headNode,
                    workspacePath, errors, headTreeCache, changedCache,
                    involvedChangedItems, pathComparison))
            {
                outOfDateItems.AddMoved(
                    outOfDateItemsMount,
                    BuildMoveDiff(
                        localNode, localParent, headNode,
                        itemRelativeCmPath, headTreeCache));
            }

            if (!localNode.IsDirectory())
            {
                // baseRev is non-null only when incoming changes are enabled and the file also has
                // a local pending change; that case becomes a conflict below.
                if (!IsFileContentChangedOnServer(
                       outOfDateItemsMount, itemRelativeCmPath,
                       localNodeMount.Id, localNode, headNode, workspacePath,
                       errors, changedCache, involvedChangedItems,
                       IsOptionSet(options, Options.IsIncomingChanges),
                       out RevisionInfo baseRev))
                {
                    // Content is up to date, so the only thing left to report is a change in
                    // file-system protection.
                    if (!IsFileFsProtectionChangedOnServer(
                            localNodeMount.Id,
                            localNode,
                            headNode,
                            changedCache))
                    {
                        return;
                    }

                    // The item counts as involved only when it also has a pending local change.
                    if (changedCache.IsChanged(
                            localNodeMount.Id, localNode.RevInfo.ItemId))
                    {
                        involvedChangedItems.Add(
                            localNodeMount.Id, localNode.RevInfo.ItemId);
                    }

                    outOfDateItems.AddChanged(
                        outOfDateItemsMount,
                        BuildChangedFsProtectionOnly(
                            localNode, localParent, headNode,
                            itemRelativeCmPath));

                    return;
                }

                // The server changed content that the workspace has not changed, so the head
                // revision can simply replace the local one.
                if (baseRev == null)
                {
                    if (changedCache.IsChanged(
                            localNodeMount.Id, localNode.RevInfo.ItemId))
                    {
                        involvedChangedItems.Add(
                            localNodeMount.Id, localNode.RevInfo.ItemId);
                    }

                    outOfDateItems.AddChanged(
                        outOfDateItemsMount,
                        BuildFileChangedDiff(
                            localNode, localParent, headNode,
                            itemRelativeCmPath));

                    return;
                }

                // Both sides changed the file: the conflict is recorded with the head revision,
                // the pending change's revision, and the full path across mounts.
                outOfDateItems.AddFileConflict(
                    outOfDateItemsMount,
                    headNode.RevInfo,
                    baseRev,
                    outOfDateItemsMount.GetFullCmPath(itemRelativeCmPath));

                return;
            }

            // Directories have no content revision to compare, so only protection is checked, and
            // no check is made against pending changes.
            if (localNode.ItemFSProtection != headNode.ItemFSProtection)
            {
                outOfDateItems.AddChanged(
                    outOfDateItemsMount,
                    BuildChangedFsProtectionOnly(
                        localNode, localParent, headNode, itemRelativeCmPath));
            }

            if (localNode.RevInfo == null)
                return;

            // Same gate as for xlinks: full update, or a directory listed as fully checked.
            if (!IsOptionSet(options, Options.IsFullUpdate) &&
                !fullyCheckedDirsCache.IsFullyCheckedDirectory(
                    localNodeMount.Id, localNode.RevInfo.ItemId))
            {
                return;
            }

            newItemsSearcher.AddNewItems(
                outOfDateItemsMount,
                localNode,
                headNode,
                itemRelativeCmPath,
                outOfDateItems);
        }

        /// <summary>
        /// True only when the local revision has a changeset of 0 or below and its pending change
        /// is a simple copy whose branch id is -1.
        /// </summary>
        static bool IsCopiedFromShelve(
            MountPointId mountId,
            TreeNode localNode,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache)
        {
            // A positive changeset means the revision came from the server, so this cannot be the
            // case.
            if (localNode.RevInfo == null || localNode.RevInfo.Changeset > 0)
                return false;

            WorkspaceTreeChangedNode change = changedCache.GetChangedNode(
                mountId, localNode.RevInfo.ItemId);

            if (change == null)
                return false;

            return change.RevInfo.BranchId == -1 &&
                change.SimpleCopied;
        }

        /// <summary>
        /// Finds an xlink's head node by item id first. If that fails, it scans the head parent's
        /// children for an xlink with the same GUID. It returns null when neither works.
        /// </summary>
        static TreeNode GetHeadXlinkNode(
            MountPointId localNodeMountId,
            XlinkTreeNode localNode,
            MountPointId localParentMountId,
            TreeNode localParentNode,
            TreeNodeCache headTreeCache)
        {
            // This lookup uses the xlink's own mount id, while the fallback below uses the
            // parent's mount id.
            if (localNode.RevInfo != null &&
                headTreeCache.TryGetNode(
                    localNodeMountId,
                    localNode.RevInfo.ItemId,
                    out TreeNode cachedNode))
            {
                return cachedNode;
            }

            // Without a parent revision the head parent cannot be found, so there is nothing to
            // scan.
            if (localParentNode.RevInfo == null)
                return null;

            if (!headTreeCache.TryGetNode(
                    localParentMountId,
                    localParentNode.RevInfo.ItemId,
                    out TreeNode headParentNode) ||
                !headParentNode.HasChildren)
            {
                return null;
            }

            // The first xlink child with a matching GUID is taken; children that are not xlinks
            // are skipped.
            foreach (TreeNode item in headParentNode.Children)
            {
                if (!XlinkTreeNode.IsXlinkNode(item))
                    continue;

                if (((XlinkTreeNode)item).Xlink.GUID ==
                    localNode.Xlink.GUID)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Decides whether a head-side delete may be recorded. It adds an error when a pending
        /// change blocks it, and rejects items without a revision without adding an error.
        /// </summary>
        static bool CanApplyDeleted(
            MountPointWithPath outOfDateItemsMount,
            string itemRelativeCmPath,
            MountPointId localNodeMountId,
            TreeNode localNode,
            string workspacePath,
            List<ErrorMessage> errors,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache)
        {
            if (localNode.RevInfo == null)
                return false;

            // Applicable only when the item has no pending change; otherwise error names the
            // changed path.
            if (CanApplyDeleteOperation.IsApplicable(
                    localNodeMountId, localNode.RevInfo.ItemId,
                    changedCache, out string error))
            {
                return true;
            }

            // Defensive: a refusal with no message is treated as a silent no.
            if (error == null)
                return false;

            errors.Add(new ErrorMessage(
                GetClientFullPath.Get(
                    workspacePath,
                    outOfDateItemsMount.GetFullCmPath(itemRelativeCmPath)),
                error));

            return false;
        }

        /// <summary>
        /// Rules, in order: the same revision as head means no change; no pending change means
        /// changed; a pending change already at head (directly or through its replaced revision)
        /// means no change; a move without checkout means changed; otherwise it is a conflict with
        /// incoming changes, or an error.
        /// </summary>
        static bool IsFileContentChangedOnServer(
            MountPointWithPath outOfDateItemsMount,
            string itemRelativeCmPath,
            MountPointId localNodeMountId,
            TreeNode localNode,
            TreeNode headNode,
            string workspacePath,
            List<ErrorMessage> errors,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache,
            InvolvedChangedItems involvedChangedItems,
            bool bIsIncomingChanges,
            out RevisionInfo baseRev)
        {
            baseRev = null;

            // Revisions are compared by Id, and a null on either side never counts as equal.
            if (AreSameRevision(localNode.RevInfo, headNode.RevInfo))
                return false;

            WorkspaceTreeChangedNode changed = changedCache.GetChangedNode(
                localNodeMountId, localNode.RevInfo.ItemId);

            // Nothing pending locally, so the head revision can be applied directly.
            if (changed == null)
                return true;

            // The pending change already holds the head revision, so there is nothing to download.
            if (AreSameRevision(changed.RevInfo, headNode.RevInfo))
                return false;

            // A replaced item whose replaced-from revision is head is treated as already up to
            // date.
            if (changed.Replaced &&
                AreSameRevision(changed.ReplacedRevInfo, headNode.RevInfo))
            {
                return false;
            }

            // A pure move leaves the content unmodified, so new server content can still be
            // applied.
            if (changed.Moved && !changed.CheckedOut)
                return true;

            // Marks the pending change as involved, and hands its revision back as the base so the
            // caller records a file conflict.
            if (bIsIncomingChanges)
            {
                involvedChangedItems.Add(
                    localNodeMountId, changed.ItemId);
                baseRev = changed.RevInfo;
                return true;
            }

            // Without incoming-changes mode, a locally modified file with newer server content is
            // refused. Returning false lets the caller go on to the protection check.
            errors.Add(BuildErrorMessage(
                GetClientFullPath.Get(
                    workspacePath,
                    outOfDateItemsMount.GetFullCmPath(itemRelativeCmPath)),
                CommonLocalization.Name.ItemAlreadyChanged,
                changedCache.GetRelativeWkPath(changed)));

            return false;
        }

        /// <summary>
        /// Same pattern as the content check, applied to file-system protection. A pending change
        /// blocks the update unless it is a move without checkout.
        /// </summary>
        static bool IsFileFsProtectionChangedOnServer(
            MountPointId localNodeMountId,
            TreeNode localNode,
            TreeNode headNode,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache)
        {
            // Equal protections mean nothing to do, whatever is pending.
            if (localNode.ItemFSProtection == headNode.ItemFSProtection)
                return false;

            WorkspaceTreeChangedNode changed = changedCache.GetChangedNode(
                localNodeMountId, localNode.RevInfo.ItemId);

            // Nothing pending, so the head protection can be applied.
            if (changed == null)
                return true;

            // The pending change already carries the head protection.
            if (changed.ItemFSProtection == headNode.ItemFSProtection)
                return false;

            if (changed.IsReplacedFsProtection &&
                changed.ReplacedFsProtection == headNode.ItemFSProtection)
            {
                return false;
            }

            // Every other pending change blocks the protection update without an error, unlike the
            // content check.
            if (changed.Moved && !changed.CheckedOut)
                return true;

            return false;
        }

        /// <summary>
        /// Compares the item's local parent and name with its head parent and name, and lets
        /// CanApplyMoveOperation decide whether the move applies or is blocked.
        /// </summary>
        static bool IsMoved(
            MountPointWithPath localParentMount,
            string itemRelativeCmPath,
            MountPointId localNodeMountId,
            TreeNode localNode,
            TreeNode localParent,
            TreeNode headNode,
            string workspacePath,
            List<ErrorMessage> errors,
            TreeNodeCache headTreeCache,
            Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache,
            InvolvedChangedItems involvedChangedItems,
            StringComparison pathComparison)
        {
            // The walk's start node has no parent and is never treated as moved.
            if (localParent == null)
                return false;

            // The head parent is found from the head node; its item id is the move destination's
            // parent.
            headTreeCache.TryGetParent(headNode, out TreeNode headParent);

            if (CanApplyMoveOperation.IsApplicable(
                    localNodeMountId, localNode.RevInfo.ItemId,
                    localNode.Name,
                    localParent.RevInfo.ItemId,
                    headParent.RevInfo.ItemId,
                    headNode.Name,
                    changedCache,
                    involvedChangedItems,
                    pathComparison,
                    out string error))
            {
                return true;
            }

            if (error == null)
                return false;

            errors.Add(new ErrorMessage(
                GetClientFullPath.Get(
                    workspacePath,
                    localParentMount.GetFullCmPath(itemRelativeCmPath)),
                error));

            return false;
        }

        /// <summary>
        /// Formats a localized message with messagePath filled in, and attaches it to the client
        /// path wkPath.
        /// </summary>
        static ErrorMessage BuildErrorMessage(
            string wkPath,
            CommonLocalization.Name key,
            string messagePath)
        {
            return new ErrorMessage(wkPath, CommonLocalization.GetString(
                key, messagePath));
        }

        /// <summary>
        /// Head nodes are matched by item id within the given mount, not by path, so a renamed or
        /// moved item is still found.
        /// </summary>
        static bool TryGetHeadNodeForItem(
            MountPointId localNodeMountId,
            TreeNode localNode,
            TreeNodeCache headTreeCache,
            out TreeNode headNode)
        {
            if (localNode.RevInfo == null)
            {
                headNode = null;
                return false;
            }

            return headTreeCache.TryGetNode(
                localNodeMountId,
                localNode.RevInfo.ItemId,
                out headNode);
        }

        /// <summary>
        /// A negative item id marks an item added locally that has no server id yet.
        /// </summary>
        static bool IsLocalAdd(TreeNode node)
        {
            return node.RevInfo != null &&
                node.RevInfo.ItemId < 0;
        }

        /// <summary>
        /// Null on either side returns false, so a missing revision never counts as up to date.
        /// </summary>
        static bool AreSameRevision(RevisionInfo localRev, RevisionInfo headRev)
        {
            if (localRev == null || headRev == null)
                return false;

            return localRev.Id == headRev.Id;
        }

        /// <summary>
        /// Describes the removal with the local revision and protection, because head no longer has
        /// the item. Xlinks get their own diff type, which keeps the xlink data.
        /// </summary>
        static DiffChanged BuildDeleteDiff(
            TreeNode localNode,
            TreeNode localParent,
            string cmPath)
        {
            if (XlinkTreeNode.IsXlinkNode(localNode))
            {
                DiffXlinkChanged result = new DiffXlinkChanged(
                    ((XlinkTreeNode)localNode).Xlink,
                    localNode.ItemFSProtection,
                    cmPath,
                    localParent.RevInfo.ItemId,
                    DiffNodeStatus.Deleted);

                result.SetRevisionInfo(localNode.RevInfo);

                return result;
            }

            return new DiffChanged(
                localNode.RevInfo,
                localNode.ItemFSProtection,
                cmPath,
                localParent.RevInfo.ItemId,
                DiffNodeStatus.Deleted);
        }

        /// <summary>
        /// Head revision and protection are the new values, and the local ones are kept as the
        /// previous values.
        /// </summary>
        static DiffChanged BuildFileChangedDiff(
            TreeNode localNode,
            TreeNode localParent,
            TreeNode headNode,
            string cmPath)
        {
            return new DiffChanged(
                headNode.RevInfo,
                headNode.ItemFSProtection,
                cmPath,
                localParent.RevInfo.ItemId,
                DiffNodeStatus.Changed,
                localNode.RevInfo,
                localNode.ItemFSProtection);
        }

        /// <summary>
        /// When the link target changed, the head xlink and head revision are used and the local
        /// xlink is kept as the previous link. When only protection changed, the local xlink and
        /// revision are kept and there is no previous link. Protection always goes from local to
        /// head.
        /// </summary>
        static DiffChanged BuildXlinkChangedDiff(
            TreeNode localNode,
            TreeNode localParent,
            TreeNode headNode,
            string cmPath,
            bool bIsXlinkChangedOnServer)
        {
            DiffXlinkChanged result = new DiffXlinkChanged(
                bIsXlinkChangedOnServer ?
                    XlinkTreeNode.GetXlink(headNode)
                    : XlinkTreeNode.GetXlink(localNode),
                headNode.ItemFSProtection,
                cmPath,
                localParent.RevInfo.ItemId,
                DiffNodeStatus.Changed,
                bIsXlinkChangedOnServer ?
                    XlinkTreeNode.GetXlink(localNode) : null,
                localNode.ItemFSProtection);

            result.SetRevisionInfo(bIsXlinkChangedOnServer ?
                headNode.RevInfo : localNode.RevInfo);

            return result;
        }

        /// <summary>
        /// The source is the item's current local path and parent. The destination is its
        /// mount-relative path and parent in head. The local revision is kept.
        /// </summary>
        static DiffMoved BuildMoveDiff(
            TreeNode localNode,
            TreeNode localParent,
            TreeNode headNode,
            string sourcePath,
            TreeNodeCache headTreeCache)
        {
            headTreeCache.TryGetParent(headNode, out TreeNode headParent);

            string basePath = headTreeCache.GetMountRelativeCmPath(headNode);

            return new DiffMoved(
                localNode.RevInfo, localNode.ItemFSProtection, sourcePath,
                localParent.RevInfo.ItemId,
                basePath,
                headParent.RevInfo.ItemId);
        }

        /// <summary>
        /// Keeps the local revision, since content is unchanged, and passes no previous revision.
        /// Only protection moves from the local value to the head value.
        /// </summary>
        static DiffChanged BuildChangedFsProtectionOnly(
            TreeNode localNode,
            TreeNode localParent,
            TreeNode headNode,
            string cmPath)
        {
            return new DiffChanged(
                localNode.RevInfo,
                headNode.ItemFSProtection,
                cmPath,
                localParent.RevInfo.ItemId,
                DiffNodeStatus.Changed,
                null,
                localNode.ItemFSProtection);
        }

        /// <summary>
        /// All bits of optionToCheck must be set. For example, with options = 9 (IsFullUpdate |
        /// StopIfConflictsFound), checking 8 gives 9 &amp; 8 = 8, which is true, and checking 4
        /// gives 0, which is false. Checking None is always true.
        /// </summary>
        public static bool IsOptionSet(Options options, Options optionToCheck)
        {
            return (options & optionToCheck) == optionToCheck;
        }

        /// <summary>
        /// Queue entry for the breadth-first walk. RelativeCmPath is relative to Mount, not to the
        /// workspace root.
        /// </summary>
        struct DirInfo
        {
            internal readonly MountPointWithPath Mount;
            internal readonly TreeNode Node;
            internal readonly string RelativeCmPath;

            internal DirInfo(
                MountPointWithPath mount,
                TreeNode node,
                string relativeCmPath)
            {
                Mount = mount;
                Node = node;
                RelativeCmPath = relativeCmPath;
            }
        }

        /// <summary>
        /// An item may be deleted by the update only when it has no pending local change.
        /// </summary>
        static class CanApplyDeleteOperation
        {
            internal static bool IsApplicable(
                MountPointId mountId,
                long itemId,
                Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache,
                out string error)
            {
                error = null;

                // The out parameter gives the workspace path of the pending change, which is used
                // in the message.
                if (!changedCache.IsChanged(mountId, itemId, out string wkItemPath))
                    return true;

                error = CommonLocalization.GetString(
                    CommonLocalization.Name.UnloadItemAlreadyChanged,
                    wkItemPath);

                return false;
            }
        }

        /// <summary>
        /// A head-side move applies only when the item is really in a different place on the
        /// server, its destination name is free of pending changes, and its own pending change, if
        /// any, is Normal or Copied.
        /// </summary>
        static class CanApplyMoveOperation
        {
            internal static bool IsApplicable(
                MountPointId mountId,
                long itemId,
                string currentName,
                long currentParentItemId,
                long dstParentItemId,
                string dstName,
                Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache,
                InvolvedChangedItems involvedChangedItems,
                StringComparison pathComparison,
                out string error)
            {
                error = null;

                // No move is needed, and no error is given, when the locations already match or
                // the local move only explains the difference.
                if (HasSameParentAndNameInHeadAndWorkspace(
                        mountId, itemId,
                        currentName, currentParentItemId,
                        dstParentItemId, dstName, changedCache))
                {
                    return false;
                }

                // The destination name is checked against pending changes under the head parent,
                // using pathComparison.
                if (changedCache.IsNameUsedByChanged(
                    dstName, mountId, dstParentItemId,
                    pathComparison,
                    out WorkspaceTreeChangedNode changed))
                {
                    error = CommonLocalization.GetString(
                        CommonLocalization.Name.ItemPathAlreadyUsedByChange,
                        changedCache.GetRelativeWkPath(changed));

                    return false;
                }

                // An item with no pending change can always be moved.
                WorkspaceTreeChangedNode sourceChanged =
                    changedCache.GetChangedNode(mountId, itemId);

                if (sourceChanged == null)
                    return true;

                // Any other kind of pending change blocks the move and adds an error.
                if (sourceChanged.Normal || sourceChanged.Copied)
                    return true;

                error = CommonLocalization.GetString(
                    CommonLocalization.Name.MoveItemAlreadyChanged,
                    changedCache.GetRelativeWkPath(sourceChanged));

                return false;
            }

            /// <summary>
            /// True when head already places the item where the workspace has it, or where a local
            /// pending move took it from. In the second case the server did not move it; the
            /// difference comes from the local move alone.
            /// </summary>
            static bool HasSameParentAndNameInHeadAndWorkspace(
                MountPointId mountId,
                long itemId,
                string localName,
                long localParentItemId,
                long headParentItemId,
                string headName,
                Tree.Partial.ChangedCache<WorkspaceTreeChangedNode> changedCache)
            {
                // Names are compared here with plain ordinal equality, not with pathComparison.
                if (localParentItemId.Equals(headParentItemId) &&
                    localName == headName)
                {
                    return true;
                }

                WorkspaceTreeChangedNode changedNode =
                    changedCache.GetChangedNode(mountId, itemId);

                // Only a move destination has a move source to compare with head.
                if (changedNode == null || !changedNode.MovedDst)
                    return false;

                WorkspaceTreeChangedNode moveSrcChangedNode =
                    (WorkspaceTreeChangedNode)changedNode.GetMoveReference();

                if (moveSrcChangedNode == null)
                    return false;

                WorkspaceTreeChangedNode moveSrcParentInChanged;

                // The move source's parent must be found among the pending changes and must have a
                // revision; otherwise the locations count as different.
                if (!changedCache.TryGetParentChangedNode(
                        moveSrcChangedNode, out moveSrcParentInChanged) ||
                    moveSrcParentInChanged.RevInfo == null)
                {
                    return false;
                }

                return
                    moveSrcParentInChanged.RevInfo.ItemId.Equals(
                        headParentItemId) &&
                    moveSrcChangedNode.Name == headName;
            }
        }

        /// <summary>
        /// Shared logger for the timing message written after each walk.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
