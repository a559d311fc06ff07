/*
 * Finds items that exist under a directory of the head tree but not locally, and records them as
 * added in OutOfDateItems during a partial update. AddNewItems compares the local children with
 * the head children by item id, or by xlink GUID, and skips names taken by local changes.
 * ExplodeNewItems then walks each new subtree, switching to a child mount at every xlink. Items
 * whose id already has a local change are not reported as new; conflicts become log entries and
 * optional warnings. mAlreadyProcessed is shared by every call on the instance, so each mount/item
 * pair is visited at most once.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.LogWrapper;

namespace Codice.CM.Common.Update.Partial
{
    internal class SearchNewItemsInsideDirectory
    {
        /// <summary>
        /// warnings may be null; ReportMessage then only logs.
        /// </summary>
        internal SearchNewItemsInsideDirectory(
            string workspacePath,
            LazyTreeNodeCache localTreeCache,
            ChangedCache<WorkspaceTreeChangedNode> changedCache,
            List<ErrorMessage> warnings,
            StringComparison nameComparison)
        {
            mWorkspacePath = workspacePath;
            mLocalTreeCache = localTreeCache;
            mChangedCache = changedCache;
            mWarnings = warnings;
            mNameComparison = nameComparison;
        }

        internal void AddNewItems(
            MountPointWithPath mount,
            TreeNode localNode,
            TreeNode headNode,
            string relativeCmPath,
            OutOfDateItems outOfDate)
        {
            if (headNode == null)
                return;

            if (!headNode.HasChildren)
                return;

            // Local children are matched by identity of item or xlink, not by name, so an item
            // renamed locally still counts as present.
            HashSet<TreeNode> localItems = new HashSet<TreeNode>(
                new ChildByItemEquilityComparer());

            // localNode is dereferenced here, so callers must pass a local directory whenever
            // headNode has children.
            if (localNode.HasChildren)
            {
                foreach (TreeNode localChild in localNode.Children)
                {
                    localItems.Add(localChild);
                }
            }

            foreach (TreeNode headChild in headNode.Children)
            {
                if (localItems.Contains(headChild))
                    continue;

                string childCmPath = CmPath.Combine(relativeCmPath, headChild.Name);
                MountPointWithPath childActualMount = mount;

                // An xlink's content lives in its own mount, so the child's path restarts at that
                // mount's root.
                if (headChild is XlinkTreeNode)
                {
                    childActualMount = BuildXlinkMountPointWithPath.Build(
                        ((XlinkTreeNode)headChild).Xlink, childCmPath, mount);
                    childCmPath = "/";
                }

                // The name collision is looked up in the parent's mount under the local parent's
                // item id, because that directory is where the name would be placed.
                if (HasCollisionWithChangedItem(
                    mount.Id, localNode, childActualMount.Id, headChild))
                    continue;

                ExplodeNewItems(
                    childActualMount, childCmPath, headChild, mount, headNode, outOfDate);
            }
        }

        /// <summary>
        /// Returns true when the head child must be skipped. With no change on that name it returns
        /// false. A different item on the name is reported and skipped. The same item as a move
        /// source returns false, since the item left this place. The same item otherwise is
        /// skipped, with a warning only when the revisions differ.
        /// </summary>
        bool HasCollisionWithChangedItem(
            MountPointId parentMountId,
            TreeNode localParentNode,
            MountPointId childMountId,
            TreeNode headChild)
        {
            WorkspaceTreeChangedNode changedCacheNode;
            if (!mChangedCache.IsNameUsedByChanged(
                headChild.Name,
                parentMountId,
                localParentNode.RevInfo.ItemId,
                mNameComparison,
                out changedCacheNode))
                return false;

            if (!AreSameItems(headChild, changedCacheNode))
            {
                ReportIssueWithChangedNode(
                    changedCacheNode,
                    CommonLocalization.Name.ItemPathAlreadyUsedByChange);
                return true;
            }

            if (changedCacheNode.MovedSrc)
                return false;

            if (AreDifferentRevisions(headChild, changedCacheNode))
            {
                ReportIssueWithChangedNode(
                    changedCacheNode, CommonLocalization.Name.ItemAlreadyChanged);
            }

            return true;
        }

        void ExplodeNewItems(
            MountPointWithPath mount,
            string relativeCmPath,
            TreeNode headNode,
            MountPointWithPath parentMount,
            TreeNode headParent,
            OutOfDateItems outOfDate)
        {
            // Nodes without revision info are skipped along with their whole subtree.
            if (headNode.RevInfo == null)
                return;

            // HashSet.Add returns false for a pair already present, which stops repeated visits,
            // for example through several local directories.
            if (!mAlreadyProcessed.Add(new MountItemId(mount.Id, headNode.RevInfo.ItemId)))
                return;

            TreeNode localNode;
            bool bFoundInLocalCache = mLocalTreeCache.Cache.TryGetNode(
                mount.Id,
                headNode.RevInfo.ItemId,
                out localNode);

            bool bIsChanged = IsChanged(mount.Id, headNode);

            if (!bFoundInLocalCache
                && bIsChanged)
            {
                // check it is the src of a local move
                ProcessNewItemLocallyDeleted(
                    mount.Id, headNode, parentMount.Id, headParent);

                // the subtree is not new because there's a change with same itemId
                return;
            }

            // An item found in the local cache already exists elsewhere in the local tree, so it
            // is not added, but its children are still explored.
            if (!bFoundInLocalCache)
            {
                AddNewItem(mount, relativeCmPath, headNode, parentMount, headParent, outOfDate);
            }

            if (!headNode.HasChildren)
                return;

            // Children of an item that exists locally get paths built from its local location.
            if (bFoundInLocalCache)
            {
                relativeCmPath = mLocalTreeCache.Cache.GetMountRelativeCmPath(localNode);
            }

            // A new xlink brings a whole mount, recorded once here besides its added entry.
            if (XlinkTreeNode.IsXlinkNode(headNode) && !bFoundInLocalCache)
                outOfDate.AddAddedMount(mount);

            foreach (TreeNode headChildNode in headNode.Children)
            {
                string childCmPath = CmPath.Combine(relativeCmPath, headChildNode.Name);
                MountPointWithPath childActualMount = mount;
                if (headChildNode is XlinkTreeNode)
                {
                    childActualMount = BuildXlinkMountPointWithPath.Build(
                        ((XlinkTreeNode)headChildNode).Xlink, childCmPath, mount);
                    childCmPath = "/";
                }

                ExplodeNewItems(
                    childActualMount, childCmPath, headChildNode,
                    mount, headNode, outOfDate);
            }
        }

        /// <summary>
        /// Plain items are recorded in their own mount at relativeCmPath. An xlink is recorded in
        /// the parent mount at the xlink's path relative to that mount, and its revision info is
        /// set after construction.
        /// </summary>
        static void AddNewItem(
            MountPointWithPath mount,
            string relativeCmPath,
            TreeNode headNode,
            MountPointWithPath parenMount,
            TreeNode headParent,
            OutOfDateItems outOfDate)
        {
            if (!XlinkTreeNode.IsXlinkNode(headNode))
            {
                outOfDate.AddAdded(mount, new DiffChanged(
                    headNode.RevInfo,
                    headNode.ItemFSProtection,
                    relativeCmPath,
                    headParent.RevInfo.ItemId,
                    DiffNodeStatus.Added));
                return;
            }

            DiffXlinkChanged diffXlink = new DiffXlinkChanged(
                ((XlinkTreeNode)headNode).Xlink,
                headNode.ItemFSProtection,
                parenMount.GetRelativeCmPath(mount.MountPath),
                headParent.RevInfo.ItemId,
                DiffNodeStatus.Added);

            diffXlink.SetRevisionInfo(headNode.RevInfo);

            outOfDate.AddAdded(parenMount, diffXlink);
        }

        /// <summary>
        /// Handles a head item that has a local change but is missing from the local tree.
        /// Directories and xlinks always get ItemAlreadyChanged. A file is silent when its changed
        /// parent is unknown or when the change keeps the head's name and parent item; otherwise it
        /// is reported as moved.
        /// </summary>
        void ProcessNewItemLocallyDeleted(
            MountPointId mountId,
            TreeNode headNode,
            MountPointId parentMountId,
            TreeNode headParent)
        {
            WorkspaceTreeChangedNode changedNode =
                mChangedCache.GetChangedNode(mountId, headNode.RevInfo.ItemId);

            if (XlinkTreeNode.IsXlinkNode(headNode) || headNode.IsDirectory())
            {
                ReportIssueWithChangedNode(changedNode,
                    CommonLocalization.Name.ItemAlreadyChanged);
                return;
            }

            WorkspaceTreeChangedNode changedNodeParent;
            if (!mChangedCache.TryGetParentChangedNode(
                changedNode, out changedNodeParent))
                return;

            TreeNode localParent;
            // The lookup result is ignored; localParent stays null when missing, and AreSameItems
            // then returns false.
            mLocalTreeCache.Cache.TryGetNode(
                parentMountId, changedNodeParent.RevInfo.ItemId, out localParent);

            if (changedNode.Name.Equals(headNode.Name, mNameComparison) &&
                AreSameItems(localParent, headParent))
                return;

            ReportIssueWithChangedNode(changedNode,
                CommonLocalization.Name.MoveItemAlreadyChanged);
        }

        void ReportIssueWithChangedNode(
            WorkspaceTreeChangedNode changedNode,
            CommonLocalization.Name issueKey)
        {
            string changedPath = mChangedCache.GetRelativeWkPath(changedNode);

            string message = CommonLocalization.GetString(issueKey, changedPath);
            ReportMessage(GetWorkspacePath(changedPath), message);
        }

        /// <summary>
        /// Examples: "/" with "a/b" gives "/a/b". "/home/wk/" already ends in its separator, so the
        /// text is appended directly. "C:\wk" has no '/' so it uses '\\' and gives "C:\wk\a".
        /// </summary>
        string GetWorkspacePath(string relativeWkPath)
        {
            if (mWorkspacePath == "/")
                return mWorkspacePath + relativeWkPath;

            char separatorChar = mWorkspacePath.IndexOf('/') != -1 ? '/' : '\\';

            if (mWorkspacePath[mWorkspacePath.Length - 1] == separatorChar)
                return mWorkspacePath + relativeWkPath;

            return mWorkspacePath + separatorChar + relativeWkPath;
        }

        bool AreSameItems(TreeNode node, WorkspaceTreeChangedNode changed)
        {
            if (node.RevInfo == null || changed.RevInfo == null)
                return false;

            return node.RevInfo.ItemId == changed.RevInfo.ItemId;
        }

        /// <summary>
        /// Both revision infos are dereferenced; it is called only after AreSameItems has confirmed
        /// that both are non-null.
        /// </summary>
        bool AreDifferentRevisions(TreeNode node, WorkspaceTreeChangedNode changed)
        {
            return node.RevInfo.Id != changed.RevInfo.Id;
        }

        bool AreSameItems(TreeNode local, TreeNode head)
        {
            if (head == null || local == null)
                return false;

            if (local.RevInfo == null || head.RevInfo == null)
                return false;

            return local.RevInfo.ItemId == head.RevInfo.ItemId;
        }

        bool IsChanged(MountPointId mountId, TreeNode headNode)
        {
            if (headNode.RevInfo == null)
                return false;

            return mChangedCache.IsChanged(mountId, headNode.RevInfo.ItemId);
        }

        /// <summary>
        /// Every issue is logged; the warnings list receives it only when one was supplied.
        /// </summary>
        void ReportMessage(string path, string message)
        {
            mLog.InfoFormat("{0}. Path: {1}",
                message,
                path);

            if (mWarnings == null)
                return;

            mWarnings.Add(new ErrorMessage(path, message));
        }

        /// <summary>
        /// Key pairing a mount with an item id, because item ids can repeat across mounts.
        /// </summary>
        struct MountItemId
        {
            internal MountItemId(MountPointId mountId, long itemId)
            {
                MountId = mountId;
                ItemId = itemId;
            }

            internal MountPointId MountId;
            internal long ItemId;
        }

        /// <summary>
        /// Xlinks compare by xlink GUID and other nodes by item id, and an xlink never equals a
        /// plain node. The hash follows the same split, so equal nodes share a hash.
        /// </summary>
        class ChildByItemEquilityComparer : IEqualityComparer<TreeNode>
        {
            bool IEqualityComparer<TreeNode>.Equals(TreeNode x, TreeNode y)
            {
                if (ReferenceEquals(x, y))
                    return true;

                if (x == null || y == null)
                    return false;

                if (x is XlinkTreeNode)
                {
                    if (!(y is XlinkTreeNode))
                        return false;

                    return ((XlinkTreeNode)x).Xlink.GUID ==
                        ((XlinkTreeNode)y).Xlink.GUID;
                }

                if (y is XlinkTreeNode)
                    return false;

                return x.RevInfo.ItemId == y.RevInfo.ItemId;
            }

            int IEqualityComparer<TreeNode>.GetHashCode(TreeNode obj)
            {
                if (obj is XlinkTreeNode)
                    return ((XlinkTreeNode)obj).Xlink.GUID.GetHashCode();

                return obj.RevInfo.ItemId.GetHashCode();
            }
        }

        /// <summary>
        /// The hash uses only ItemId, which stays consistent because equality requires the same
        /// ItemId.
        /// </summary>
        class MountItemIdEqualityComparer : IEqualityComparer<MountItemId>
        {
            public bool Equals(
                MountItemId x,
                MountItemId y)
            {
                return x.ItemId == y.ItemId && x.MountId.Equals(y.MountId);
            }

            public int GetHashCode(MountItemId obj)
            {
                return obj.ItemId.GetHashCode();
            }
        }

        readonly List<ErrorMessage> mWarnings;
        readonly StringComparison mNameComparison;
        readonly HashSet<MountItemId> mAlreadyProcessed = new HashSet<MountItemId>(
            new MountItemIdEqualityComparer());

        readonly LazyTreeNodeCache mLocalTreeCache;
        readonly string mWorkspacePath;
        readonly ChangedCache<WorkspaceTreeChangedNode> mChangedCache;
        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
