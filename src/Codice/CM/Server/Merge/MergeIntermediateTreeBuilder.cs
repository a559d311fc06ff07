/*
 * Builds an intermediate merge result tree by undoing, one directory conflict at a time, the
 * difference behind the conflict. SolveDirectoryConflict chooses the handling by conflict kind.
 * Writable xlink conflicts go to the subclass. Read-only xlink conflicts restore the base xlink.
 * Rename resolution conflicts move the item to a virtual path. All other conflicts revert an add,
 * delete or move. The path resolver, tree node finder and loaded-twice filter are created lazily
 * from the first tree they receive and are reused afterwards. After each edit to the tree, the
 * finder's item index is updated to match. The class is also the node creator that TreeOperations
 * calls back through InstanceNode.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.CM.Server.Merge
{
    internal abstract class MergeIntermediateTreeBuilder : TreeOperations.INodeCreator
    {
        /// <summary>
        /// Supplies fresh revision ids for directories copied by InstanceNode.
        /// </summary>
        protected IIdGenerator mIdGenerator;
        protected TreeOperations mTreeOperations;

        /// <summary>
        /// Null until the first conflict is solved. It depends on mTreeNodeFinder, so the finder
        /// must be created first.
        /// </summary>
        protected MergePathResolver mPathResolver;
        /// <summary>
        /// Item index over the result tree. Every tree edit below is mirrored here so that later
        /// path resolutions see the current layout.
        /// </summary>
        protected TreeNodeFinder mTreeNodeFinder;

        /// <summary>
        /// Changeset stamped on every directory revision created by InstanceNode.
        /// </summary>
        protected long mResultChangeset;
        IMergeTreeRevisionProvider mTreeProvider;
        /// <summary>
        /// Restores nodes that exist in the ancestor tree but are not loaded in the result tree. It
        /// is used when a move is undone into an absent parent.
        /// </summary>
        MissingNodeRestorer mMissingNodeRestorer;
        LoadedTwiceFilter mLoadedTwiceFilter;

        internal MergeIntermediateTreeBuilder(
            IMergeTreeRevisionProvider treeProvider,
            IIdGenerator idGenerator,
            TreeNode ancestorTree,
            long resultChangeset)
        {
            mIdGenerator = idGenerator;
            mTreeProvider = treeProvider;
            mTreeOperations = new TreeOperations(this);
            mResultChangeset = resultChangeset;
            // The restorer works against the ancestor tree passed to this constructor.
            mMissingNodeRestorer = new MissingNodeRestorer(ancestorTree, null);
        }

        /// <summary>
        /// Node factory called by TreeOperations when it needs an editable copy of a node. A
        /// directory copy gets a new revision: its id comes from the generator, its changeset is
        /// mResultChangeset, and its parent is the old id. For example, Id 42 becomes ParentId 42
        /// with a fresh Id. A file copy keeps a clone of its revision unchanged. An xlink is
        /// carried over from either an XlinkTreeNode or a ChangedNode.
        /// </summary>
        public TreeNode InstanceNode(TreeNode node)
        {
            RevisionInfo revInfo = null;

            if (node.RevInfo != null)
            {
                revInfo = RevisionInfoCloner.CloneRevision(node.RevInfo);
                if (node.IsDirectory())
                {
                    // If the current id is zero or negative, the existing ParentId is kept. For
                    // example, Id -3 with ParentId 10 still yields ParentId 10.
                    revInfo.ParentId = (revInfo.Id > 0) ? revInfo.Id : revInfo.ParentId;
                    revInfo.Id = mIdGenerator.GetNextId();
                    revInfo.Changeset = mResultChangeset;
                }
            }

            ChangedNode changedNode = new ChangedNode(node.Name, revInfo, 0);
            changedNode.ItemFSProtection = node.ItemFSProtection;

            XlinkTreeNode xlinkTreeNode = node as XlinkTreeNode;

            if (xlinkTreeNode != null)
            {
                changedNode.Xlink = xlinkTreeNode.Xlink;
                return changedNode;
            }

            ChangedNode changedXlinkNode = node as ChangedNode;

            if (changedXlinkNode != null)
            {
                changedNode.Xlink = changedXlinkNode.Xlink;
                return changedNode;
            }

            return changedNode;
        }

        /// <summary>
        /// Delegates to TreeOperations, which creates the copies through this builder's
        /// InstanceNode.
        /// </summary>
        internal TreeNode BuildTreeToChange(TreeNode node)
        {
            return mTreeOperations.BuildChangedNode(node);
        }

        /// <summary>
        /// A null conflict does nothing. The resolver is initialized before any branch runs, and
        /// the xlink checks run before the rename check. Each branch returns after it handles its
        /// case, so only one undo runs per call.
        /// </summary>
        internal void SolveDirectoryConflict(
            uint orgId,
            TreeNode tree,
            DirectoryConflict dirConflict,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (dirConflict == null)
                return;

            InitializePathResolver(tree);

            if (dirConflict as WritableXlinkConflict != null)
            {
                UndoWritableXlinkChange(tree, dirConflict as WritableXlinkConflict);
                return;
            }

            if (dirConflict as ReadonlyXlinkConflict != null)
            {
                UndoXlinkChange(tree, GetDifferenceToUndo(dirConflict) as DiffXlinkChanged);
                return;
            }

            if (IsPathCollisionConflict(dirConflict))
            {
                ConvertToVirtualPath(tree, GetDifferenceToUndo(dirConflict));
                return;
            }

            UndoOperation(orgId, tree, GetDifferenceToUndo(dirConflict), trId, user, clientMachine);
        }

        /// <summary>
        /// Lazy and one-shot. The first tree passed in defines the resolver, and trees passed in
        /// later calls are ignored.
        /// </summary>
        protected void InitializePathResolver(TreeNode tree)
        {
            if (mPathResolver != null)
                return;

            InitializeTreeNodeFinder(tree);

            mPathResolver = new MergePathResolver(mTreeNodeFinder);
        }

        /// <summary>
        /// Acts only on a Changed xlink difference whose item is still the real node at the
        /// resolved path. The node is replaced with the base xlink. The base filesystem protection
        /// is restored only when the protection itself changed; otherwise the current protection is
        /// kept.
        /// </summary>
        protected void UndoXlinkChange(TreeNode tree, DiffXlinkChanged diff)
        {
            if (diff == null)
                return;

            if (diff.Status != Difference.DiffNodeStatus.Changed)
                return;

            string path = mPathResolver.GetDifferencePathToUndo(diff);

            if (!mTreeOperations.IsRealItemNode(path, diff.ItemId, tree))
                return;

            mTreeOperations.ReplaceNode(
                path,
                diff.BaseXlink,
                diff.IsItemFSProtectionChanged ? diff.BaseItemFSProtection : diff.ItemFSProtection,
                tree);
        }

        bool IsPathCollisionConflict(DirectoryConflict dirConflict)
        {
            return dirConflict as RenameResolutionConflict != null;
        }

        /// <summary>
        /// Moves the item aside to a virtual path derived from its path and item id. The finder
        /// records the move with the same parent on both sides, because only the name changes, not
        /// the directory.
        /// </summary>
        void ConvertToVirtualPath(TreeNode tree, Difference diff)
        {
            if (!IsValidPathCollisionDifference(tree, diff))
                return;

            string path = mPathResolver.GetDifferencePathToUndo(diff);

            string virtualPath = MergeVirtualPath.GetVirtualPath(path, diff.ItemId);

            mTreeOperations.MoveNode(path, virtualPath, diff.ItemId, tree);

            mTreeNodeFinder.MoveItem(diff.ItemId, diff.ParentItemId, diff.ParentItemId);
        }

        /// <summary>
        /// Only Added or Moved differences qualify. The item must be the real node at its path and
        /// must not already sit on its virtual path. A move qualifies only if its resolved path
        /// differs from its source path, since otherwise there is nothing to rename.
        /// </summary>
        bool IsValidPathCollisionDifference(TreeNode tree, Difference diff)
        {
            if (diff == null)
                return false;

            if (diff.Status == Difference.DiffNodeStatus.Changed)
                return false;

            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                return false;

            string path = mPathResolver.GetDifferencePathToUndo(diff);

            if (!mTreeOperations.IsRealItemNode(path, diff.ItemId, tree))
                return false;

            if (MergeVirtualPath.IsVirtualPath(path, diff.ItemId))
                return false;

            if (diff.Status == Difference.DiffNodeStatus.Added)
                return true;

            DiffMoved diffMoved = diff as DiffMoved;

            if (diffMoved == null)
                return true;

            String oldPath = mPathResolver.GetMovedSrcPathToUndo(diffMoved);
            return !path.Equals(oldPath);
        }

        /// <summary>
        /// Changed differences and any difference that fails validation are skipped.
        /// </summary>
        void UndoOperation(uint orgId, TreeNode tree, Difference diff, Guid trId, SEID user, string clientMachine)
        {
            if (!IsValidItemDifference(tree, diff))
                return;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    UndoAdd(tree, diff);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    UndoDelete(orgId, tree, diff, trId, user, clientMachine);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    UndoMove(tree, diff as DiffMoved);
                    break;
            }
        }

        /// <summary>
        /// Removes the added node from the tree and drops its item from the finder index.
        /// </summary>
        void UndoAdd(TreeNode tree, Difference add)
        {
            mTreeOperations.RemoveNode(mPathResolver.GetDifferencePathToUndo(add), add.ItemId, tree);
            mTreeNodeFinder.RemoveItem(add.ItemId, add.IsDirectory);
        }

        /// <summary>
        /// Undoes a delete by putting the item back at its resolved path.
        /// </summary>
        void UndoDelete(
            uint orgId,
            TreeNode resultTree,
            Difference delete,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The tree to restore is fetched before the path is freed.
            TreeNode treeToAdd = GetTreeToRestore(orgId, resultTree, delete, trId, user, clientMachine);

            String path = mPathResolver.GetDifferencePathToUndo(delete);

            // Any item now occupying the target path is moved to its own virtual path, so the
            // restored node does not collide with it.
            FreePath(path, delete.ParentItemId, resultTree);

            mTreeOperations.AddNode(path, delete.ItemFSProtection, treeToAdd, resultTree);

            // Restoring a directory brings in a whole subtree of items, so the finder is
            // invalidated rather than updated item by item.
            if (delete.IsDirectory)
            {
                mTreeNodeFinder.Invalidate();
                return;
            }

            mTreeNodeFinder.AddItem(delete.ItemId, delete.ParentItemId);
        }

        /// <summary>
        /// A deleted xlink is rebuilt as an empty-named node wrapped with the deleted xlink. Any
        /// other deleted item is loaded from the revision stored in the difference.
        /// </summary>
        TreeNode GetTreeToRestore(
            uint orgId,
            TreeNode resulTree,
            Difference delete,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            DiffXlinkChanged xdelete = delete as DiffXlinkChanged;

            if (xdelete == null)
                return GetTreeFromRevision(orgId, delete.RevInfo, resulTree, trId, user, clientMachine);

            TreeNode node = new TreeNode(string.Empty, null, delete.ItemFSProtection);

            return new XlinkTreeNode(node, xdelete.Xlink);
        }

        /// <summary>
        /// Undoes a move by moving the item from its destination path back to its source path.
        /// </summary>
        void UndoMove(TreeNode resultTree, DiffMoved moved)
        {
            String path = mPathResolver.GetMovedSrcPathToUndo(moved);

            // If the source parent is not loaded in the result tree, the missing nodes are first
            // restored from the ancestor. The path is then resolved again, because resolution
            // depends on the updated finder.
            if (!mTreeOperations.IsParentLoaded(path, resultTree))
            {
                AddMissingNodes(resultTree, moved.SrcParentItemId);
                path = mPathResolver.GetMovedSrcPathToUndo(moved);
            }
            else
            {
                FreePath(path, moved.SrcParentItemId, resultTree);
            }

            String oldPath = mPathResolver.GetMovedDstPathToUndo(moved);

            mTreeOperations.MoveNode(oldPath, path, moved.ItemId, resultTree);

            // The finder records the move from the destination parent back to the source parent.
            mTreeNodeFinder.MoveItem(moved.ItemId, moved.DstParentItemId, moved.SrcParentItemId);
        }

        /// <summary>
        /// Each node restored from the ancestor tree is registered in the finder. A null Added list
        /// means nothing was restored.
        /// </summary>
        void AddMissingNodes(TreeNode result, long parentItemId)
        {
            InitializeTreeNodeFinder(result);

            MissingNodeRestorer.RestoreResult restoreResult = mMissingNodeRestorer.AddMissingNodesFromAncestor(
                mTreeOperations, mTreeNodeFinder, result, parentItemId);

            if (restoreResult.Added == null)
                return;

            foreach (DiffChanged diff in restoreResult.Added)
                mTreeNodeFinder.AddItem(diff.ItemId, diff.ParentItemId);
        }

        /// <summary>
        /// A difference is undoable only if the tree still reflects it. An add needs the item at
        /// its path. A delete needs the item absent from its path. A move needs the item at its
        /// destination path, with a destination that differs from its source. Changed differences
        /// and any other status are rejected.
        /// </summary>
        bool IsValidItemDifference(TreeNode tree, Difference diff)
        {
            if (diff == null)
                return false;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return mTreeOperations.IsRealItemNode(
                        mPathResolver.GetDifferencePathToUndo(diff), diff.ItemId, tree);

                case Difference.DiffNodeStatus.Changed:
                    return false;

                case Difference.DiffNodeStatus.Deleted:
                    return !mTreeOperations.IsRealItemNode(
                        mPathResolver.GetDifferencePathToUndo(diff), diff.ItemId, tree);

                case Difference.DiffNodeStatus.Moved:
                    DiffMoved moved = diff as DiffMoved;

                    if (moved == null)
                        return false;

                    String newPath = mPathResolver.GetMovedDstPathToUndo(moved);

                    if (!mTreeOperations.IsRealItemNode(newPath, diff.ItemId, tree))
                        return false;

                    String oldPath = mPathResolver.GetMovedSrcPathToUndo(moved);

                    return !newPath.Equals(oldPath);
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the path is empty. Otherwise the occupant is moved to a virtual path
        /// under the same parent, and the finder is updated to match.
        /// </summary>
        void FreePath(String path, long parentItemId, TreeNode tree)
        {
            if (!mTreeOperations.IsPathLoaded(path, tree))
                return;

            Object itemId = mTreeOperations.GetItemLoadedOnPath(path, tree);

            String virtualPath = MergeVirtualPath.GetVirtualPath(path, itemId);

            mTreeOperations.MoveNode(path, virtualPath, itemId, tree);
            mTreeNodeFinder.MoveItem(itemId, parentItemId, parentItemId);
        }

        /// <summary>
        /// Loads the subtree for the revision through the provider. Directory trees are then passed
        /// through the loaded-twice filter, which is built over the result tree's finder. Other
        /// revision types are returned as loaded.
        /// </summary>
        TreeNode GetTreeFromRevision(
            uint orgId,
            RevisionInfo revInfo,
            TreeNode resultTree,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            TreeNode tree = mTreeProvider.GetTreeForRevision(
                orgId, revInfo.RepId, revInfo.Id, revInfo.ItemId, trId, user, clientMachine);

            if (revInfo.Type != EnumRevisionType.enDirectory)
                return tree;

            InitializeLoadedTwiceFilter(resultTree);

            return mLoadedTwiceFilter.GetFilteredTree(tree);
        }

        /// <summary>
        /// Lazy and one-shot, like the resolver. It shares mTreeNodeFinder, so the filter and the
        /// finder index the same result tree.
        /// </summary>
        void InitializeLoadedTwiceFilter(TreeNode tree)
        {
            if (mLoadedTwiceFilter != null)
                return;

            InitializeTreeNodeFinder(tree);

            mLoadedTwiceFilter = new LoadedTwiceFilter(mTreeNodeFinder, this);
        }

        void InitializeTreeNodeFinder(TreeNode tree)
        {
            if (mTreeNodeFinder != null)
                return;

            mTreeNodeFinder = new TreeNodeFinder(tree);
        }

        protected abstract void UndoWritableXlinkChange(
            TreeNode tree,
            WritableXlinkConflict writableXlinkConflict);

        /// <summary>
        /// Subclasses pick which difference of the conflict gets undone. A null return makes every
        /// undo path a no-op.
        /// </summary>
        protected abstract Difference GetDifferenceToUndo(DirectoryConflict dirConflict);
    }
}
