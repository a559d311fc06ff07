/*
 * Turns a changed-node tree into a tree of checkin differences, one CheckinDifferencesTree per
 * mount: the given mount first and a child tree for each xlink whose mount is not yet confirmed.
 * BuildDifferences walks directories breadth first with a queue of DirInfo entries, filling a
 * parent cache and a moved-source cache as it goes, and AddDifferencesFromNode files each child as
 * added, deleted, changed or moved. Paths are relative to the current subtree root, either the
 * starting node or the xlink node that opened the mount. Confirmed xlinks are reported as a single
 * change instead of being expanded.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using DiffNodeStatus = Codice.CM.Common.Merge.Difference.DiffNodeStatus;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// Differences for one mount; Children holds the trees of xlinks opened inside it.
    /// </summary>
    public class CheckinDifferencesTree
    {
        public MountPointWithPath Mount;
        public List<DiffChanged> Added = new List<DiffChanged>();
        public List<DiffChanged> Deleted = new List<DiffChanged>();
        public List<DiffChanged> Changed = new List<DiffChanged>();
        public List<DiffMoved> Moved = new List<DiffMoved>();
        public List<CheckinDifferencesTree> Children = new List<CheckinDifferencesTree>();

        public CheckinDifferencesTree(MountPointWithPath mount)
        {
            Mount = mount;
        }

        /// <summary>
        /// Empty means no entry in any list and no child trees.
        /// </summary>
        internal bool IsEmpty
        {
            get { return !HasDifferences && !HasChildren; }
        }

        internal bool HasChildren { get { return (Children.Count > 0); } }

        internal bool HasDifferences
        {
            get
            {
                return Changed.Count > 0 || Added.Count > 0
                    || Deleted.Count > 0 || Moved.Count > 0;
            }
        }
    }

    public static class CheckinDifferencesBuilder
    {
        public static CheckinDifferencesTree BuildDifferences<T, X>(
            MountPointWithPath mount,
            T chgTree,
            Dictionary<MountPointId, X> wkXlinkByMountId,
            ConfirmedMounts confirmedMounts)
            where T : WorkspaceTreeChangedNode
            where X : Xlink
        {
            // A null tree gives null, while a tree without children gives an empty result for the
            // mount.
            if (chgTree == null)
                return null;

            CheckinDifferencesTree result = new CheckinDifferencesTree(mount);

            BuildDifferences(chgTree, wkXlinkByMountId, result, confirmedMounts);

            return result;
        }

        static void BuildDifferences<T, X>(
            T chgTree,
            Dictionary<MountPointId, X> wkXlinkByMountId,
            CheckinDifferencesTree diffTree,
            ConfirmedMounts confirmedMounts)
            where T : WorkspaceTreeChangedNode
            where X : Xlink
        {
            if (!chgTree.HasChildren)
                return;

            ParentNodeCache<T> parentNodeCache = new ParentNodeCache<T>();
            MovedReferenceCache<T> movedSrcCache = new MovedReferenceCache<T>();

            // Once the caches have been filled from the whole tree, the incremental caching below
            // is switched off.
            bool waitForMovedReferenceCacheCompleted = false;

            Queue<DirInfo<T>> queue =
                new Queue<DirInfo<T>>();

            queue.Enqueue(new DirInfo<T>(chgTree, chgTree, diffTree));

            while (queue.Count > 0)
            {
                DirInfo<T> dirInfo = queue.Dequeue();

                foreach (T child in dirInfo.Node.Children)
                {
                    if (!waitForMovedReferenceCacheCompleted)
                    {
                        parentNodeCache.SetNodeParent(child, dirInfo.Node);

                        if (child.Moved)
                        {
                            movedSrcCache.AddMovedNode(
                                dirInfo.DiffTree.Mount.Id, child);
                        }

                        // A move destination can be reached before its source, which is then not
                        // cached yet; both caches are filled from the whole tree at once, since
                        // AddDifferencesFromNode must find the source and its parent.
                        if (child.MovedDst &&
                            !movedSrcCache.ContainsSource(
                                dirInfo.DiffTree.Mount.Id, child))
                        {
                            FillReferencesCaches.Fill(
                                diffTree.Mount.Id, chgTree,
                                movedSrcCache, parentNodeCache);

                            waitForMovedReferenceCacheCompleted = true;
                        }
                    }

                    // An xlinked child gets a mount id built from its GUID and the current mount;
                    // other children stay in the current mount.
                    MountPointId mountId = child.Xlinked
                        ? MountPointId.BuildForXlink(child.Xlink.GUID, dirInfo.DiffTree.Mount.Id)
                        : dirInfo.DiffTree.Mount.Id;

                    AddDifferencesFromNode(
                        mountId, child, dirInfo.Node, dirInfo.SubTreeRoot,
                        wkXlinkByMountId, dirInfo.DiffTree,
                        parentNodeCache, movedSrcCache);

                    // Deleted nodes are reported once and their contents are not walked.
                    if (child.Deleted)
                        continue;

                    if (!child.Xlinked)
                    {
                        if (child.HasChildren)
                        {
                            queue.Enqueue(
                                new DirInfo<T>(
                                    child, dirInfo.SubTreeRoot, dirInfo.DiffTree));
                        }

                        continue;
                    }

                    // A confirmed xlink is reported as one changed entry in the current tree and
                    // its content is not walked; otherwise a child tree is opened and the xlink
                    // node becomes the root its paths are relative to.
                    if (confirmedMounts.IsConfirmed(mountId))
                    {
                        string cmPath = GetNodePath.GetRelativeCmPath(
                            child, dirInfo.SubTreeRoot, parentNodeCache);

                        dirInfo.DiffTree.Changed.Add(
                            BuildAreadyConfirmedXlinkDiff(
                                child, dirInfo.Node, cmPath));
                    }
                    else
                    {
                        CheckinDifferencesTree xlinkDiffTree =
                            AddXlinkDifferencesTree(
                                mountId, child, dirInfo.DiffTree, parentNodeCache);

                        if (child.HasChildren)
                            queue.Enqueue(
                                new DirInfo<T>(
                                    child, child, xlinkDiffTree));
                    }
                }
            }
        }

        /// <summary>
        /// Creates the child tree for an xlink, with its repository spec resolved against the
        /// parent mount and its full cm path, and links it under the parent tree.
        /// </summary>
        static CheckinDifferencesTree AddXlinkDifferencesTree<T>(
            MountPointId mountId,
            T xlinkChg,
            CheckinDifferencesTree parentDiffTree,
            ParentNodeCache<T> parentNodeCache)
            where T : WorkspaceTreeChangedNode
        {
            MountPointWithPath mountPointWithPath = new MountPointWithPath(
                mountId,
                GetValidXlinkRepositorySpec(xlinkChg.Xlink, parentDiffTree.Mount.RepSpec),
                GetNodePath.GetFullCmPath(xlinkChg, parentNodeCache));

            CheckinDifferencesTree result = new CheckinDifferencesTree(mountPointWithPath);

            parentDiffTree.Children.Add(result);

            return result;
        }

        private static RepositorySpec GetValidXlinkRepositorySpec(
            Xlink xlink, RepositorySpec parentRepSpec)
        {
            // Explicit Server and Repo --> Check xlink.RepSpec
            if (!xlink.RelativeRepository && !xlink.RelativeServer)
            {
                return xlink.RepSpec;
            }
            // Relative Server and Repo --> Check parent's RepSpec
            if (xlink.RelativeRepository && xlink.RelativeServer)
            {
                return parentRepSpec;
            }
            // In the mixed case each part comes from the parent when relative and from the xlink
            // otherwise; a relative repository with an explicit server takes the name from the
            // parent spec and the server from the xlink.
            return RepositorySpec.BuildFromNameAndResolvedServer(
                xlink.RelativeRepository ? parentRepSpec.Name : xlink.RepSpec.Name,
                xlink.RelativeServer ? parentRepSpec.Server : xlink.RepSpec.Server);
        }

        /// <summary>
        /// An xlink, a deletion or an addition gives one entry. For other nodes a replacement, a
        /// checked-out file and a protection change each add a changed entry, so one node can give
        /// several, and a simple copy or a move destination adds one more.
        /// </summary>
        static void AddDifferencesFromNode<T, X>(
            MountPointId mountId,
            T chg,
            T parentChg,
            T subTreeRoot,
            Dictionary<MountPointId, X> wkXlinkByMountId,
            CheckinDifferencesTree diffTree,
            ParentNodeCache<T> parentNodeCache,
            MovedReferenceCache<T> movedReferenceCache)
            where T : WorkspaceTreeChangedNode
            where X : Xlink
        {
            if (!IsChangedNeeded(mountId, chg, wkXlinkByMountId))
                return;

            // Use relative CmPath to subtreeRoot to consider the Xlink case
            string cmPath = GetNodePath.GetRelativeCmPath(chg, subTreeRoot, parentNodeCache);
            long parentChgItemId = parentChg.RevInfo.ItemId;
            // Protection from the checkin data wins when present, so a value set through
            // IUpdateCiDataFsProtection is what gets compared and reported.
            int itemFsProtection = chg.CheckinData != null
                ? chg.CheckinData.ItemFSProtection
                : chg.ItemFSProtection;

            if (chg.Xlinked)
            {
                if (chg.Deleted)
                {
                    diffTree.Deleted.Add(new DiffXlinkChanged(
                        chg.Xlink, itemFsProtection, cmPath,
                        parentChgItemId, DiffNodeStatus.Deleted));
                    return;
                }

                if (chg.Added)
                {
                    DiffXlinkChanged changed = new DiffXlinkChanged(
                        chg.Xlink, itemFsProtection, cmPath,
                        parentChgItemId, DiffNodeStatus.Added);
                    changed.SetRevisionInfo(chg.RevInfo);
                    diffTree.Added.Add(changed);

                    return;
                }

                // An xlink that is neither added nor deleted counts only when normal and checked
                // out. The entry pairs the workspace xlink, or the node's own when there is none,
                // with the new one.
                if (!chg.Normal || !chg.CheckedOut)
                    return;

                MountPointId parentKey = mountId;
                X wkXlink;
                diffTree.Changed.Add(new DiffXlinkChanged(
                        wkXlinkByMountId.TryGetValue(parentKey, out wkXlink) ? wkXlink : chg.Xlink,
                        itemFsProtection, cmPath,
                        parentChgItemId,
                        DiffNodeStatus.Changed,
                        chg.Xlink, -1));

                return;
            }

            if (chg.Deleted)
            {
                diffTree.Deleted.Add(new DiffChanged(
                    chg.RevInfo,
                    itemFsProtection,
                    cmPath,
                    parentChgItemId,
                    DiffNodeStatus.Deleted));
                return;
            }

            if (chg.Added)
            {
                diffTree.Added.Add(new DiffChanged(
                    chg.RevInfo, itemFsProtection,
                    cmPath, parentChgItemId,
                    DiffNodeStatus.Added));
                return;
            }

            if (chg.Replaced)
            {
                diffTree.Changed.Add(new DiffChanged(
                    chg.RevInfo, itemFsProtection,
                    cmPath, parentChgItemId,
                    DiffNodeStatus.Changed,
                    chg.ReplacedRevInfo, -2));
            }

            if (chg.CheckedOut)
            {
                if (!chg.IsDirectory())
                {
                    diffTree.Changed.Add(new DiffChanged(
                        chg.RevInfo, itemFsProtection,
                        cmPath, parentChgItemId,
                        DiffNodeStatus.Changed));
                }
                // The old protection is the replaced one when recorded, else the node's own; any
                // difference adds a second changed entry holding the old value. Example: checkin
                // data 493 and node 420 with nothing replaced give an extra entry carrying 420.
                int replacedItemFsProtection = (chg.IsReplacedFsProtection ? chg.ReplacedFsProtection : chg.ItemFSProtection);
                if (itemFsProtection != replacedItemFsProtection)
                {
                    diffTree.Changed.Add(new DiffChanged(
                        chg.RevInfo, itemFsProtection,
                        cmPath, parentChgItemId,
                        DiffNodeStatus.Changed,
                        null, replacedItemFsProtection));
                }
            }

            // A simple copy is reported as added and stops here, before the move handling.
            if (chg.SimpleCopied)
            {
                diffTree.Added.Add(new DiffChanged(
                    chg.RevInfo, itemFsProtection,
                    cmPath, parentChgItemId,
                    DiffNodeStatus.Added));
                return;
            }

            if (!chg.MovedDst)
                return;

            // Both the source and its parent must be in the caches; a move destination without
            // them throws.
            T movedSrc;
            if (!movedReferenceCache.TryGetSource(mountId, chg, out movedSrc))
                throw new System.ArgumentException("Missing moved source");

            T movedSrcParent;
            if (!parentNodeCache.TryGetParent(movedSrc, out movedSrcParent))
                throw new System.ArgumentException("Missing moved source parent");

            // The entry uses the replaced revision when present, then lists the source path and
            // its parent id, then the destination path and its parent id.
            diffTree.Moved.Add(new DiffMoved(
                chg.ReplacedRevInfo ?? chg.RevInfo, itemFsProtection,
                GetNodePath.GetRelativeCmPath(movedSrc, subTreeRoot, parentNodeCache),
                movedSrcParent.RevInfo.ItemId, cmPath, parentChgItemId));
        }

        /// <summary>
        /// Move sources never count, since moves are reported from their destination, and every
        /// non-normal node counts. A normal node counts only when checked out: an xlink if edited,
        /// every file, and a directory only when its protection was replaced or its checkin data
        /// holds a different protection.
        /// </summary>
        static bool IsChangedNeeded<T, X>(
            MountPointId mountId,
            T chg,
            Dictionary<MountPointId, X> wkXlinkByMountId)
            where T : WorkspaceTreeChangedNode
            where X : Xlink
        {
            if (chg.MovedSrc)
                return false;

            if (!chg.Normal)
                return true;

            if (!chg.CheckedOut)
                return false;

            if (chg.Xlinked)
                return IsEditedXlink(mountId, chg, wkXlinkByMountId);

            if (!chg.IsDirectory())
                return true;

            if (chg.IsReplacedFsProtection)
                return true;

            return chg.CheckinData != null && !(chg.CheckinData.ItemFSProtection == chg.ItemFSProtection);
        }

        /// <summary>
        /// With no workspace xlink for the mount the xlink counts as edited; otherwise
        /// XlinkChangedChecker compares the two.
        /// </summary>
        static bool IsEditedXlink<T, X>(
            MountPointId mountId,
            T chg,
            Dictionary<MountPointId, X> wkXlinkByMountId)
            where T : WorkspaceTreeChangedNode
            where X : Xlink
        {
            X toCompareXlink;
            if (!wkXlinkByMountId.TryGetValue(mountId, out toCompareXlink))
                return true;

            return XlinkChangedChecker.IsChanged(chg.Xlink, toCompareXlink);
        }

        /// <summary>
        /// Uses the node's own protection, not the one in the checkin data.
        /// </summary>
        static DiffXlinkChanged BuildAreadyConfirmedXlinkDiff<T>(
            T chgNode, T parentChgNode, string cmPath)
            where T : WorkspaceTreeChangedNode
        {
            return new DiffXlinkChanged(
                chgNode.Xlink,
                chgNode.ItemFSProtection,
                cmPath,
                parentChgNode.RevInfo.ItemId,
                DiffNodeStatus.Changed);
        }

        /// <summary>
        /// Queue entry: the directory to walk, the node its paths are relative to, and the tree
        /// that receives its entries.
        /// </summary>
        struct DirInfo<T> where T : WorkspaceTreeChangedNode
        {
            internal readonly T Node;
            internal readonly T SubTreeRoot;
            internal readonly CheckinDifferencesTree DiffTree;

            internal DirInfo(
                T node, T subTreeRoot, CheckinDifferencesTree diffTree)
            {
                Node = node;
                SubTreeRoot = subTreeRoot;
                DiffTree = diffTree;
            }
        }
    }
}
