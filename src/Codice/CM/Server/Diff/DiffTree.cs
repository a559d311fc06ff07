/*
 * Compares a source and a destination TreeNode tree and collects the differences into modified,
 * added, deleted and moved lists. Nodes are matched by item id. A recursive walk pairs the
 * children of matching directories and records renames in place. Unmatched destination children
 * are queued as potential adds and leftover source children as potential deletes. After the walk,
 * each potential delete is looked up among the potential adds: a hit becomes a move and both sides
 * are diffed further, a miss becomes a delete. Finally the remaining adds are emitted, nested
 * deletes are collapsed to their top-most item, and paths under moved ancestors are rewritten by
 * DiffPathsConverter.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Diff
{
    /// <summary>
    /// The result lists and mUnfilteredDeleted are created once per instance and never cleared, so
    /// running Diff twice on the same instance appends to the earlier results.
    /// </summary>
    public class DiffTree
    {
        public void DiffIncludingChangedDirectories(
            TreeNode src,
            TreeNode dst)
        {
            Diff(src, dst, true);
        }

        public void Diff(
            TreeNode src,
            TreeNode dst)
        {
            Diff(src, dst, false);
        }

        void Diff(
            TreeNode src,
            TreeNode dst,
            bool bIncludeChangedDirectories)
        {
            // Identical references have nothing to compare, and the lists are left untouched.
            if(object.ReferenceEquals(src,dst))
                return;

            // A missing source means every destination node is reported as added, breadth-first.
            if(src==null)
            {
                GenerateAddedSubtreeDiffs(dst);
                return;
            }

            // A missing destination is reported as one delete of the source root, not one per
            // node.
            if(dst==null)
            {
                GenerateDeletedSubtreeDiffs(src);
                return;
            }

            if(!src.ItemId.Equals(dst.ItemId))
            {
                //if the node has different ItemIds,
                //the whole tree is changed, no need to go deeper.
                GenerateFullyChangedSubtreeDiffs(src,dst);
                return;
            }

            // The potential lists and the move map exist only for this call and are set back to
            // null at the end.
            mPotentialDelete = new PotentialList();
            mPotentialAdd = new PotentialList();

            mMovedByItem = new Dictionary<object, DiffMoved>();

            ParentItemCache srcParents = new ParentItemCache(src);

            // the root node has no parent
            srcParents.SetItemParent(src.ItemId, (long?)null);

            // The walk starts at both roots with path / and parent -1; bClean is false because
            // these are first-pass candidates, not re-diffs of a matched move.
            DiffTrees(
                new TreeNodeWithPath("/", -1, src),
                new TreeNodeWithPath("/", -1, dst),
                false,
                srcParents,
                bIncludeChangedDirectories);

            PotentialListOperations.ExplodeList(
                mPotentialAdd.GetClonedList(),
                mPotentialAdd);

            PotentialListOperations.ExplodeList(
                mPotentialDelete.GetClonedList(),
                mPotentialDelete);

            List<TreeNodeWithPath> allDeleted =
                new List<TreeNodeWithPath>();

            // Re-diffing a matched pair with bClean true removes it from both lists and may queue
            // new candidates. For that reason the loop runs until the list is empty instead of
            // over a snapshot.
            while(!mPotentialDelete.Empty)
            {
                TreeNodeWithPath potentialDelete =
                    mPotentialDelete.GetAndRemoveFirst();

                // The source parent is recorded so DiffPathsConverter can later climb from this
                // item.
                srcParents.SetItemParent(potentialDelete.Node.ItemId,
                    potentialDelete.ParentItemId);

                TreeNodeWithPath exactAdd=
                    mPotentialAdd.FindNode(potentialDelete.Node);

                if (exactAdd == null)
                {
                    allDeleted.Add(potentialDelete);
                    continue;
                }

                AddMove(potentialDelete, exactAdd);
                // The deleted side takes the destination path before recursing, so children found
                // under it get destination-based paths.
                potentialDelete.Path = exactAdd.Path;

                DiffTrees(potentialDelete,exactAdd,true, srcParents,
                    bIncludeChangedDirectories);
            }

            // Adds are computed only after every move is known, because CalcualteAddedDifferences
            // skips items already in mMovedByItem.
            CalcualteAddedDifferences();
            List<DiffChanged> cleanDeleted = GetCleanListOfDeleted(allDeleted);

            // Path conversion runs last, once srcParents and mMovedByItem hold every parent link
            // and move.
            DiffPathsConverter.ConvertSourceMovesToDestinationPath(
                mMoved, mMovedByItem, srcParents);

            DiffPathsConverter.ConvertDeletesToDestinationPath(
                cleanDeleted, mMovedByItem, srcParents);

            mDeleted.AddRange(cleanDeleted);

            mPotentialDelete=null;
            mPotentialAdd=null;
            mMovedByItem = null;
        }

        /// <summary>
        /// These getters return the live lists, not copies, so a caller that changes them changes
        /// this instance's results.
        /// </summary>
        public List<DiffChanged> GetModified()
        {
            return mModified;
        }

        public List<DiffChanged> GetAdded()
        {
            return mAdded;
        }

        public List<DiffChanged> GetDeleted()
        {
            return mDeleted;
        }

        public List<DiffMoved> GetMoved()
        {
            return mMoved;
        }

        public List<Difference> GetAll()
        {
            return DiffSorter.GetUnsortedDiffs(mModified, mAdded, mDeleted, mMoved);
        }

        public int GetCount()
        {
            return mModified.Count+mAdded.Count+mDeleted.Count+mMoved.Count;
        }

        public List<Difference> GetDiffsForApplying(TreeNode src)
        {
            return DiffSorter.GetSortedDiffs(src, mModified, mAdded, mDeleted, mMoved);
        }

        /// <summary>
        /// A null xlink on either side counts as a different target, which makes IsNodeChanged
        /// report the node as changed.
        /// </summary>
        internal static bool IsSameXlinkTarget(
            Xlink xlink1,
            Xlink xlink2)
        {
            if (xlink1 == null || xlink2 == null)
                return false;

            return !XlinkChangedChecker.IsChanged(xlink1, xlink2);
        }

        /// <summary>
        /// Merges differences produced elsewhere into the result lists; a null list is ignored, and
        /// entries that AddDifference does not recognise are dropped.
        /// </summary>
        internal void AddPendingDifferences(IList pendingDifferences)
        {
            if (pendingDifferences == null)
                return;

            foreach (Difference diff in pendingDifferences)
            {
                AddDifference(diff);
            }
        }

        /// <summary>
        /// Looks at every deleted item from Diff, including items nested under a deleted directory,
        /// not just the top-most ones reported in mDeleted.
        /// </summary>
        internal bool IsDeleted(object itemId)
        {
            return mUnfilteredDeleted.ContainsKey(itemId);
        }

        /// <summary>
        /// Climbs parent links while each item is in mUnfilteredDeleted and returns the highest
        /// deleted one; an item that was not deleted is returned unchanged. Example: 5 is deleted
        /// under 4 and 4 under 3, but 3 is not deleted. The result goes from 5 to 4, the lookup of
        /// 3 fails, and 4 is returned. An item whose parent id equals its own id stops the loop.
        /// </summary>
        internal object GetRootOfDeleted(object itemId)
        {
            TreeNodeWithPath parent = null;

            object result = itemId;

            do
            {
                if (!mUnfilteredDeleted.TryGetValue(itemId, out parent))
                    return result;

                result = itemId;
                itemId = parent.ParentItemId;

                if (result.Equals(itemId))
                    return result;
            } while (parent != null);

            return itemId;
        }

        /// <summary>
        /// Moves go to mMoved only, not to mMovedByItem, so they do not affect IsMoved. Of the
        /// changed entries, only DiffXlinkChanged is kept; other Changed entries and the Moved
        /// status are ignored.
        /// </summary>
        void AddDifference(Difference diff)
        {
            if (diff is DiffMoved)
            {
                mMoved.Add(diff as DiffMoved);
                return;
            }

            if (!(diff is DiffChanged))
                return;

            DiffChanged diffChanged = (DiffChanged)diff;

            switch(diffChanged.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    mAdded.Add(diffChanged);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    mDeleted.Add(diffChanged);
                    break;
                case Difference.DiffNodeStatus.Changed:

                    if (diffChanged is DiffXlinkChanged)
                        mModified.Add(diffChanged);

                    break;
                case Difference.DiffNodeStatus.Moved:
                    //moved is added directly, it is not a simple changed
                    break;
            }
        }

        /// <summary>
        /// Diffs a matched source and destination pair and recurses into their matching children.
        /// bClean is true when the pair comes from a move found after the main walk: the pair is
        /// then taken off the potential lists, and new candidates are queued with the same flag.
        /// </summary>
        void DiffTrees(
            TreeNodeWithPath src,
            TreeNodeWithPath dst,
            bool bClean,
            ParentItemCache srcParents,
            bool bIncludeChangedDirs)
        {
            if(bClean)
            {
                mPotentialDelete.Remove(src);
                mPotentialAdd.Remove(dst);

                // When both sides are the same revision, the entries exploded from these nodes are
                // also cleared from the potential lists.
                if (AreSameRevision(src,dst))
                {
                    PotentialListOperations.CleanExploded(mPotentialAdd,dst.Node);
                    PotentialListOperations.CleanExploded(mPotentialDelete,src.Node);
                }
            }

            // Files and xlinks are compared as leaves; nodes without RevInfo never count as
            // directories.
            if(!IsDirectory(dst))
            {
                DiffFileNode(src, dst);
                return;
            }

            bool bDirectoryChanged = IsNodeChanged(src, dst);

            DiffDirectoryNode(src, dst, bDirectoryChanged && bIncludeChangedDirs);

            // A directory node that reports no change is not descended into, so its children
            // produce no differences.
            if(!bDirectoryChanged)
                return;

            Dictionary<object, TreeNode> children = GetSrcChildren(src.Node);

            if(dst.Node.Children != null)
            {
                foreach (TreeNode dstChild in dst.Node.Children)
                {
                    TreeNode srcChild = FindNode(children, dstChild);

                    TreeNodeWithPath dstPath = new TreeNodeWithPath(
                        ConcatPath(dst.Path, dstChild.Name),
                        dst.Node.RevInfo.ItemId,
                        dstChild);

                    if (srcChild == null)
                    {
                        // A destination child already recorded as moved is not queued again as a
                        // potential add.
                        if(!IsMoved(dstPath.Node))
                            PotentialListOperations.AddPotentialAdd(
                                mPotentialAdd,
                                dstPath,
                                bClean);

                        continue;
                    }

                    // Records the source parent of each matched child, which DiffPathsConverter
                    // climbs later.
                    srcParents.SetItemParent(
                        srcChild.ItemId, src.Node.RevInfo.ItemId);

                    // Removing each matched child leaves only unmatched source children in the map
                    // for the delete loop below.
                    children.Remove(srcChild.ItemId);

                    TreeNodeWithPath srcPath = new TreeNodeWithPath(
                        ConcatPath(src.Path, srcChild.Name),
                        src.Node.RevInfo.ItemId,
                        srcChild);

                    // The same item under the same parent with a different name is a rename, which
                    // is recorded as a move.
                    if (srcChild.Name != dstChild.Name)
                        AddRename(srcPath, dstPath);

                    DiffTrees(srcPath, dstPath, bClean,
                        srcParents, bIncludeChangedDirs);
                }
            }

            foreach(TreeNode srcRemainingChild in children.Values)
            {
                // The candidate's path and parent are taken from the destination directory, which
                // keeps delete paths in destination terms.
                string srcPath=ConcatPath(dst.Path,srcRemainingChild.Name);

                PotentialListOperations.AddPotentialDelete(
                    mPotentialDelete, srcPath,
                    dst.Node.RevInfo.ItemId,
                    srcRemainingChild,
                    bClean);
            }
        }

        /// <summary>
        /// A content change gives one modified entry, which takes precedence over a protection-only
        /// change; a protection change alone gets its own entry. A builder returning null adds
        /// nothing.
        /// </summary>
        void DiffFileNode(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            if (IsNodeChanged(src, dst))
            {
                AddModified(src, dst);
                return;
            }

            if (!IsFsProtectionChanged(src, dst))
                return;

            AddOnlyFsProtectionChanged(src, dst);
        }

        /// <summary>
        /// A directory is reported as modified only when it changed and changed directories were
        /// requested; otherwise only a protection change is reported.
        /// </summary>
        void DiffDirectoryNode(
            TreeNodeWithPath src,
            TreeNodeWithPath dst,
            bool bAddDirectoryChange)
        {
            if (bAddDirectoryChange)
            {
                AddModified(src, dst);
                return;
            }

            if (!IsFsProtectionChanged(src, dst))
                return;

            AddOnlyFsProtectionChanged(src, dst);
        }

        /// <summary>
        /// Keyed by ItemId; if two children share an ItemId, the later one overwrites the earlier.
        /// </summary>
        Dictionary<object, TreeNode> GetSrcChildren(TreeNode srcNode)
        {
            Dictionary<object, TreeNode> result =
                new Dictionary<object, TreeNode>();

            if(!srcNode.HasChildren)
                return result;

            foreach(TreeNode child in srcNode.Children)
                result[child.ItemId] = child;

            return result;
        }

        void AddOnlyFsProtectionChanged(
            TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            DiffChanged diffChanged =
                DiffBuilder.BuildFsProtectionChanged(src, dst);

            if (diffChanged == null)
                return;

            mModified.Add(diffChanged);
        }

        bool IsFsProtectionChanged(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            return (src.Node.ItemFSProtection != dst.Node.ItemFSProtection);
        }

        bool IsNodeChanged(
            TreeNodeWithPath src,
            TreeNodeWithPath dst)
        {
            //If there is no rev obj this is an Xlink item.
            //the changes for an xlink metadata are verified
            //by comparing the target.
            if (src.Node.RevInfo != null)
                return dst.Node.NodeChanged(src.Node);

            Xlink srcXlink = DiffBuilder.GetXlink(src);

            // A source xlink whose target cannot be read is treated as changed.
            if (srcXlink == null)
                return true;

            Xlink dstXlink = DiffBuilder.GetXlink(dst);

            return !IsSameXlinkTarget(srcXlink, dstXlink);
        }

        bool IsDirectory(TreeNodeWithPath node)
        {
            return node.Node.RevInfo != null && node.Node.IsDirectory();
        }

        void AddMove(
            TreeNodeWithPath deleted,
            TreeNodeWithPath added)
        {
            DiffMoved moved = DiffBuilder.BuildMove(deleted, added);
            AddMoved(moved);
        }

        void AddRename(
            TreeNodeWithPath deleted,
            TreeNodeWithPath added)
        {
            DiffMoved moved = DiffBuilder.BuildRename(deleted, added);
            AddMoved(moved);
        }

        /// <summary>
        /// Dictionary.Add throws if the same ItemId is recorded as moved twice in one Diff.
        /// </summary>
        void AddMoved(DiffMoved moved)
        {
            mMoved.Add(moved);
            mMovedByItem.Add(moved.ItemId, moved);
        }

        void AddModified(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            DiffChanged diffChanged = DiffBuilder.BuildModified(src, dst);

            if (diffChanged == null)
                return;

            mModified.Add(diffChanged);
        }

        /// <summary>
        /// Keeps only deletes whose parent is not itself deleted. Deleting directory D with file F
        /// inside reports D only, while both stay in mUnfilteredDeleted for IsDeleted and
        /// GetRootOfDeleted.
        /// </summary>
        List<DiffChanged> GetCleanListOfDeleted(List<TreeNodeWithPath> allDeleted)
        {
            foreach (TreeNodeWithPath delete in allDeleted)
                mUnfilteredDeleted[delete.Node.ItemId] = delete;

            List<DiffChanged> result = new List<DiffChanged>();

            foreach (TreeNodeWithPath delete in allDeleted)
            {
                if (!mUnfilteredDeleted.ContainsKey(delete.ParentItemId))
                    result.Add(DiffBuilder.BuildDeleted(delete));
            }

            return result;
        }

        void CalcualteAddedDifferences()
        {
            if(mPotentialAdd.Empty)
                return;

            foreach(TreeNodeWithPath potentialAdd in
                mPotentialAdd.GetClonedList())
            {
                // The add side of a move is skipped, so a moved item appears once as a move and
                // not also as an add.
                if (mMovedByItem.ContainsKey(potentialAdd.Node.ItemId))
                    continue;

                mAdded.Add(DiffBuilder.BuildAdded(potentialAdd));
            }
        }

        TreeNode FindNode(
            Dictionary<object, TreeNode> childrenByItem,
            TreeNode nodeToFind)
        {
            TreeNode srcNode;

            if(childrenByItem.TryGetValue(nodeToFind.ItemId, out srcNode))
                return srcNode;

            return null;
        }

        bool IsMoved(TreeNode node)
        {
            return mMovedByItem.ContainsKey(node.ItemId);
        }

        /// <summary>
        /// With both RevInfos present, the revision ids are compared. Two absent RevInfos (xlinks)
        /// count as the same revision, and one present with one absent counts as different.
        /// </summary>
        bool AreSameRevision(
            TreeNodeWithPath src,
            TreeNodeWithPath dst)
        {
            if (src.Node.RevInfo != null && dst.Node.RevInfo != null)
                return src.Node.RevInfo.Id == dst.Node.RevInfo.Id;

            return src.Node.RevInfo == null && dst.Node.RevInfo == null;
        }

        /// <summary>
        /// The root is reported as a single delete and every destination node as an add, since
        /// roots with different item ids have nothing to match.
        /// </summary>
        void GenerateFullyChangedSubtreeDiffs(
            TreeNode src, TreeNode dst)
        {
            mDeleted.Add(DiffBuilder.BuildDeleted(
                new TreeNodeWithPath("/", -1, src)));
            GenerateAddedSubtreeDiffs(dst);
        }

        /// <summary>
        /// Breadth-first, so each parent's add comes before its children's. The root gets path /
        /// and parent -1, and each child takes its parent's RevInfo.ItemId.
        /// </summary>
        void GenerateAddedSubtreeDiffs(TreeNode dst)
        {
            Queue<TreeNodeWithPath> queue = new Queue<TreeNodeWithPath>();

            queue.Enqueue(new TreeNodeWithPath("/", -1, dst));

            while (queue.Count > 0)
            {
                TreeNodeWithPath node = queue.Dequeue();

                mAdded.Add(DiffBuilder.BuildAdded(node));

                if (!node.Node.HasChildren) continue;

                long itemId = node.Node.RevInfo.ItemId;

                foreach (TreeNode child in node.Node.Children)
                {
                    queue.Enqueue(new TreeNodeWithPath(
                        ConcatPath(node.Path, child.Name),
                        itemId,
                        child));
                }
            }
        }

        /// <summary>
        /// Only the root is reported, matching the rule that deletes are collapsed to their
        /// top-most item.
        /// </summary>
        void GenerateDeletedSubtreeDiffs(TreeNode src)
        {
            mDeleted.Add(DiffBuilder.BuildDeleted(
                new TreeNodeWithPath("/", -1, src)));
        }

        static string ConcatPath(
            string cmpath, string name)
        {
            return Codice.CM.Common.Merge.MergePathOperations.
                CombineCmPath(cmpath, name);
        }

        List<DiffChanged> mModified = new List<DiffChanged>();
        List<DiffChanged> mAdded = new List<DiffChanged>();
        List<DiffChanged> mDeleted = new List<DiffChanged>();
        List<DiffMoved> mMoved = new List<DiffMoved>();

        /// <summary>
        /// Every deleted item from Diff, keyed by item id and including nested ones; filled by
        /// GetCleanListOfDeleted.
        /// </summary>
        Dictionary<object, TreeNodeWithPath> mUnfilteredDeleted =
            new Dictionary<object, TreeNodeWithPath>();

        /// <summary>
        /// Candidate lists filled during the walk; they are null outside Diff.
        /// </summary>
        PotentialList mPotentialDelete;
        PotentialList mPotentialAdd;
        /// <summary>
        /// Moves by item id, including renames; non-null only while Diff runs.
        /// </summary>
        Dictionary<object, DiffMoved> mMovedByItem;
    }
}
