/*
 * Builds a merge result tree by applying or undoing differences (added, changed, deleted, moved)
 * on a tree that TreeOperations edits. It keeps a TreeNodeFinder index of item ids and parents in
 * step with every edit. Difference paths come from a MergePathResolver built over that finder;
 * when a path is missing, an optional MissingNodeRestorer adds parent nodes from the source or
 * ancestor tree. Paths already taken get a free name plus a path-in-conflict warning.
 * ApplyConflicts hands each solved directory conflict to the subclass, then tries to give renamed
 * items their clean names back. The finder, resolver and filter are created once from the first
 * tree passed in and reused after that.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Implements INodeCreator through InstanceNode, and the TreeOperations made in the constructor
    /// receives this instance.
    /// </summary>
    internal abstract class MergeTreeBuilder : TreeOperations.INodeCreator
    {
        /// <summary>
        /// Subclasses decide how one solved conflict edits the tree; ApplyConflicts wraps anything
        /// they throw in CmConflictCannotBeResolvedException.
        /// </summary>
        protected abstract void ApplyConflict(
            uint orgId,
            TreeNode tree,
            DirectoryConflict conflict,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Only the revision provider is stored here. The restorers, the moved-node finder, the
        /// path resolver and the loaded-twice filter stay null until an Enable method or first use
        /// creates them.
        /// </summary>
        protected MergeTreeBuilder(IMergeTreeRevisionProvider treeProvider)
        {
            mTreeProvider = treeProvider;
            mTreeOperations = new TreeOperations(this);
            mPathInConflictWarnings = new PathInConflictWarnings();
        }

        /// <summary>
        /// Builds a ChangedNode copy of the given node. The xlink check runs before the ChangedNode
        /// check, so an xlink node takes its xlink from XlinkTreeNode.GetXlink.
        /// </summary>
        public TreeNode InstanceNode(TreeNode node)
        {
            // Copies name, revision and protection into a new ChangedNode with Normal status. An
            // xlink is carried over whether the source node is an XlinkTreeNode or already a
            // ChangedNode.
            ChangedNode result = new ChangedNode(node.Name, node.RevInfo, TreeNodeStatus.Normal);

            result.ItemFSProtection = node.ItemFSProtection;

            if (XlinkTreeNode.IsXlinkNode(node))
            {
                result.Xlink = XlinkTreeNode.GetXlink(node);
                return result;
            }

            if (node is ChangedNode)
            {
                result.Xlink = ((ChangedNode)node).Xlink;
                return result;
            }

            return result;
        }
        /// <summary>
        /// This is the same collection that path fixing, node restoring and the final cleanup all
        /// add to and remove from.
        /// </summary>
        internal PathInConflictWarnings PathInConflictWarnings
        { get { return mPathInConflictWarnings; } }

        /// <summary>
        /// Returns whatever TreeOperations.BuildChangedNode builds from the given tree.
        /// </summary>
        internal TreeNode BuildTreeToChange(TreeNode tree)
        {
            return mTreeOperations.BuildChangedNode(tree);
        }

        /// <summary>
        /// A null or empty list returns before the path resolver is created. Otherwise the resolver
        /// and finder are built over this tree, and each conflict is applied in list order.
        /// </summary>
        internal void ApplyConflicts(
            uint orgId,
            TreeNode tree,
            IList solvedConflicts,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (solvedConflicts == null || solvedConflicts.Count == 0)
                return;

            InitializePathResolver(tree);

            for (int ii = 0; ii < solvedConflicts.Count; ii++)
            {
                DirectoryConflict conflict = solvedConflicts[ii] as DirectoryConflict;
                // This is a return, not a continue: the first entry that is not a
                // DirectoryConflict ends the loop, and the cleanup and invalidation below are
                // skipped.
                if (conflict == null)
                    return;

                // Writable xlink conflicts are skipped here and never reach ApplyConflict.
                if (conflict is WritableXlinkConflict)
                    continue;
                try
                {
                    ApplyConflict(orgId, tree, conflict, trId, user, clientMachine);
                }
                catch (Exception ex)
                {
                    // The original exception is kept as the inner one, together with the conflict
                    // that failed.
                    throw new CmConflictCannotBeResolvedException(ex, conflict);
                }
            }

            // Cleanup runs only after every conflict has been applied, so names that later
            // conflicts freed can be reused.
            CleanUnneededPathInConflicts(tree);
            InvalidateMovedNodeFinder();
        }

        /// <summary>
        /// Until this is called, AddMissingNodes does nothing, so an unresolved Added or Moved path
        /// throws ITEM_CANNOT_BE_FOUND_ON_TREE.
        /// </summary>
        internal void EnableMissingNodeRestorer(
            TreeNode ancestorTree, TreeNode srcTree)
        {
            mMissingNodeRestorer = new MissingNodeRestorer(ancestorTree, srcTree);
        }

        /// <summary>
        /// Without this, moves inside an added directory are not undone, and every invalidation
        /// call does nothing.
        /// </summary>
        internal void EnableMovedNodeFinder(TreeNode ancestorTree)
        {
            mMovedNodesFinder = new MovedNodeFinder(ancestorTree);
        }

        /// <summary>
        /// Once enabled, ApplyDeleted records the ids it deletes, and ApplyAdded reuses the deleted
        /// subtree when the same id is added again.
        /// </summary>
        internal void EnableDeletedRestorer(TreeNode tree)
        {
            mDeletedRestorer = new DeletedTreeRestorer(tree);
        }

        /// <summary>
        /// Idempotent. A later call with a different tree keeps the first resolver and finder.
        /// </summary>
        protected void InitializePathResolver(TreeNode tree)
        {
            if (mPathResolver != null)
                return;

            InitializeTreeNodeFinder(tree);
            mPathResolver = new Codice.CM.Common.Merge.MergePathResolver(mTreeNodeFinder);
        }

        /// <summary>
        /// Expects InitializePathResolver to have run, because the Apply methods use mPathResolver
        /// and mTreeNodeFinder directly. A null diff is ignored. A Moved diff must be a DiffMoved,
        /// or the cast throws.
        /// </summary>
        protected virtual void ApplyOperation(
            TreeNode result,
            Difference diff
            )
        {
            if (diff == null)
                return;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    ApplyAdded(result, diff);
                    break;
                case Difference.DiffNodeStatus.Changed:
                    ApplyChanged(result, diff);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    ApplyDeleted(result, diff);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    ApplyMoved(result, (DiffMoved)diff);
                    break;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The reverse of ApplyOperation. Only UndoDeleted needs the organization, transaction,
        /// user and machine, because it loads the deleted subtree from the revision provider.
        /// </summary>
        protected void UndoOperation(
            uint orgId,
            TreeNode result,
            Difference diff,
            Guid trId,
            SEID user,
            string clientMachine
            )
        {
            if (diff == null)
                return;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    UndoAdded(result, diff);
                    break;
                case Difference.DiffNodeStatus.Changed:
                    UndoChanged(result, diff);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    UndoDeleted(orgId, result, diff, trId, user, clientMachine);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    UndoMoved(result, (DiffMoved)diff);
                    break;
                default: throw new NotImplementedException();
            }
        }

        protected void AddPathInConflictWarning(
            Difference diff, string newPath, bool bIsOperationToApply)
        {
            mPathInConflictWarnings.Add(diff, newPath, bIsOperationToApply);
        }

        /// <summary>
        /// Registers each restored item under its parent, so that later path lookups and
        /// ContainsItem checks see it.
        /// </summary>
        protected virtual void ProcessMissingNodesAdded(
            IList<DiffChanged> adds)
        {
            if (adds == null)
                return;

            foreach (DiffChanged add in adds)
            {
                mTreeNodeFinder.AddItem(add.ItemId, add.ParentItemId);
            }
        }

        /// <summary>
        /// Moves the item from its current destination path back to the given source path (already
        /// freed of name clashes), then moves it in the finder from the destination parent to the
        /// source parent.
        /// </summary>
        protected virtual void DoUndoMoveInsideAdd(
            TreeNode result,
            DiffMoved mv,
            string mvSrcPathFixed
            )
        {
            string mvDstPath = GetPathToUndo(result, mv);

            mTreeOperations.MoveNode(mvDstPath, mvSrcPathFixed, mv.ItemId, result);

            mTreeNodeFinder.MoveItem(mv.ItemId, mv.DstParentItemId, mv.SrcParentItemId);
        }

        protected Xlink GetXlinkFromDiff(Difference diff)
        {
            DiffXlinkChanged xlinkDiff = diff as DiffXlinkChanged;

            if (xlinkDiff == null)
                return null;

            return xlinkDiff.Xlink;
        }

        /// <summary>
        /// A path that cannot be resolved always throws. Only Deleted diffs get a free-name check,
        /// because undoing a delete re-adds a node and its old path may be taken now.
        /// </summary>
        protected string GetPathToUndo(TreeNode result, Difference diff)
        {
            string path = mPathResolver.GetDifferencePathToUndo(diff);

            if (path == null)
            {
                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    diff.ItemId, diff.Path);
            }

            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                path = FixUsedPathIfNeeded(result, diff, path, false);

            return path;
        }

        /// <summary>
        /// Builds an Added diff at the move's destination, with the move's revision, protection and
        /// destination parent.
        /// </summary>
        protected Difference BuildAddedForMvDst(DiffMoved mv)
        {
            return new DiffChanged(mv.RevInfo, mv.ItemFSProtection,
                mv.DstPath, mv.DstParentItemId, Difference.DiffNodeStatus.Added);
        }

        void InvalidateMovedNodeFinder()
        {
            if (!IsMovedNodeFinderEnabled())
                return;

            mMovedNodesFinder.Invalidate();
        }

        /// <summary>
        /// The finder is created first because InvalidateUnderItem looks items up through it.
        /// </summary>
        void InvalidateMovedNodeFinderUnderItem(TreeNode tree, object itemId)
        {
            if (!IsMovedNodeFinderEnabled())
                return;

            InitializeTreeNodeFinder(tree);

            mMovedNodesFinder.InvalidateUnderItem(itemId, mTreeNodeFinder);
        }

        /// <summary>
        /// If the source path cannot be resolved, the missing nodes under the source parent are
        /// restored from the ancestor tree and the lookup runs once more. If it still fails, it
        /// throws. The result is then renamed if taken, with the warning marked as an undo.
        /// </summary>
        string GetMoveSrcPathToUndo(
            TreeNode result,
            DiffMoved moved
            )
        {
            string mvSrcPathToUndo = mPathResolver.GetMovedSrcPathToUndo(moved);

            if (mvSrcPathToUndo == null)
            {
                AddMissingNodesToUndo(result, moved.SrcParentItemId);

                mvSrcPathToUndo = mPathResolver.GetMovedSrcPathToUndo(moved);
            }

            if (mvSrcPathToUndo == null)
            {
                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    moved.ItemId, moved.SrcPath);
            }

            return FixUsedPathIfNeeded(result, moved, mvSrcPathToUndo, false);
        }

        /// <summary>
        /// Deleted returns the raw path, even null, which ApplyDeleted treats as nothing to delete.
        /// Changed must resolve at once. Added and Moved get one retry after restoring missing
        /// parents from the source, then a free-name check marked as an apply.
        /// </summary>
        string GetPathToApply(
            TreeNode result,
            Difference diff)
        {
            string path = mPathResolver.GetDifferencePath(diff);

            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                return path;

            if (diff.Status == Difference.DiffNodeStatus.Changed)
            {
                if (path != null)
                    return path;

                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    diff.ItemId, diff.Path);
            }

            if (path == null)
            {
                AddMissingNodesToApply(result, diff.ParentItemId);
                path = mPathResolver.GetDifferencePath(diff);
            }

            if (path == null)
            {
                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    diff.ItemId, diff.Path);
            }

            return FixUsedPathIfNeeded(result, diff, path, true);
        }

        /// <summary>
        /// The source of a move being applied must already be on the tree: there is no restore, no
        /// retry and no rename.
        /// </summary>
        string GetMoveSrcPathToApply(
            DiffMoved moved
            )
        {
            string mvSrcPathToApply = mPathResolver.GetMovedSrcPath(moved);

            if (mvSrcPathToApply != null)
                return mvSrcPathToApply;

            throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                moved.ItemId, moved.SrcPath);
        }

        /// <summary>
        /// Runs before UndoAdded removes the node, and moves items that the moved-node finder
        /// reports under the added directory back to their sources. It applies only to directories
        /// and only when that finder is enabled.
        /// </summary>
        void UndoMovesInsideAdd(
            TreeNode result,
            string addedPath,
            Difference add
            )
        {
            if (!add.IsDirectory)
                return;

            if (!IsMovedNodeFinderEnabled())
                return;

            InitializeTreeNodeFinder(result);

            List<DiffMoved> movedInside = mMovedNodesFinder.GetMovedNodesUnderItem(
                result, add.ItemId, mTreeNodeFinder);

            UndoMovesInsideAdd(result, movedInside);
        }

        /// <summary>
        /// Sorting by source path in descending order, and caching the last resolved source parent,
        /// lets consecutive moves with the same source parent skip the resolver. Example: moves
        /// from parent id 7 with sources /s/y and /s/x sort as y, then x. Resolving y caches its
        /// parent path, and x is then built by joining that parent with "x".
        /// </summary>
        void UndoMovesInsideAdd(
            TreeNode result,
            List<DiffMoved> movedInside)
        {
            if (movedInside == null || movedInside.Count == 0)
                return;

            // cheap trick to revert the srcs in order
            movedInside.Sort(new Comparison<DiffMoved>(ReverseCompareMovedBySrcPath));

            InitializeTreeNodeFinder(result);

            // Starts with no cached parent, so the first move always resolves fully.
            object lastSrcParentItemId = -1;
            string lastSrcParentPath = null;

            foreach (DiffMoved mv in movedInside)
            {
                string mvSrcPathToUndo = GetMoveSrcPathToUndo(
                    result, mv, ref lastSrcParentItemId, ref lastSrcParentPath);

                DoUndoMoveInsideAdd(result, mv, mvSrcPathToUndo);
            }

            // The tree has just changed under the moved items, so any cached moves are dropped.
            InvalidateMovedNodeFinder();
        }

        /// <summary>
        /// On a cache hit, only the free-name check runs on the joined path. On a miss, the full
        /// lookup (which already does that check) runs, and the cache is then set from its result.
        /// </summary>
        string GetMoveSrcPathToUndo(
            TreeNode result,
            DiffMoved mv,
            ref object lastSrcParentId,
            ref string lastSrcParentPath
            )
        {
            string path = null;

            if (mv.SrcParentItemId.Equals(lastSrcParentId))
            {
                path = MergePathOperations.CombineCmPath(lastSrcParentPath,
                    MergePathOperations.GetName(mv.SrcPath));

                return FixUsedPathIfNeeded(result, mv, path, false);
            }

            path = GetMoveSrcPathToUndo(result, mv);

            lastSrcParentPath = MergePathOperations.GetParent(path);
            lastSrcParentId = mv.SrcParentItemId;

            return path;
        }

        /// <summary>
        /// Negating string.Compare gives descending order, so a path such as /a/b comes before /a.
        /// </summary>
        static int ReverseCompareMovedBySrcPath(DiffMoved x, DiffMoved y)
        {
            return -string.Compare(x.SrcPath, y.SrcPath);
        }

        void AddMissingNodesToUndo(TreeNode result, long parentItemId)
        {
            AddMissingNodes(result, parentItemId, false);
        }

        void AddMissingNodesToApply(TreeNode result, long parentItemId)
        {
            AddMissingNodes(result, parentItemId, true);
        }

        /// <summary>
        /// Only runs when the missing-node restorer is enabled. Apply restores nodes from the
        /// source tree and undo restores them from the ancestor tree. Either way, the added items
        /// go into the finder and the restorer's warnings are merged in.
        /// </summary>
        void AddMissingNodes(TreeNode result, long parentItemId, bool bApply)
        {
            if (!IsMissingNodeRestorerEnabled())
                return;

            InitializeTreeNodeFinder(result);

            MissingNodeRestorer.RestoreResult restoreResult;
            if (bApply)
            {
                restoreResult = mMissingNodeRestorer.AddMissingNodesFromSource(
                    mTreeOperations, mTreeNodeFinder, result, parentItemId);
            }
            else
            {
                restoreResult = mMissingNodeRestorer.AddMissingNodesFromAncestor(
                    mTreeOperations, mTreeNodeFinder, result, parentItemId);
            }

            ProcessMissingNodesAdded(restoreResult.Added);
            mPathInConflictWarnings.AddRange(restoreResult.PathInConflictWarnings);
        }

        /// <summary>
        /// A non-xlink item is reloaded with its children from the provider. An xlink becomes an
        /// empty-named node with no revision, wrapped together with the diff's xlink.
        /// </summary>
        TreeNode GetTreeToRestore(
            uint orgId,
            Difference diff,
            TreeNode resultTree,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            DiffXlinkChanged diffXlink = diff as DiffXlinkChanged;

            if (diffXlink == null)
                return GetTreeNodeWithChildren(orgId, diff.RevInfo, resultTree, trId, user, clientMachine);

            TreeNode xlinkTreeNode = new TreeNode(
                string.Empty, null, diff.ItemFSProtection);

            return new XlinkTreeNode(xlinkTreeNode, diffXlink.Xlink);
        }

        /// <summary>
        /// Files come back as loaded. Directory trees go through the LoadedTwiceFilter, which is
        /// built once over the result tree's finder and is given this builder.
        /// </summary>
        TreeNode GetTreeNodeWithChildren(
            uint orgId,
            RevisionInfo revInfo,
            TreeNode resultTree,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            TreeNode tree = mTreeProvider.GetTreeForRevision(orgId, revInfo.RepId,
                revInfo.Id, revInfo.ItemId, trId, user, clientMachine);

            if (revInfo.Type != EnumRevisionType.enDirectory)
                return tree;

            InitializeLoadedTwiceFilter(resultTree);
            return mLoadedTwiceFilter.GetFilteredTree(tree);
        }

        void InitializeLoadedTwiceFilter(TreeNode tree)
        {
            if (mLoadedTwiceFilter != null)
                return;

            InitializeTreeNodeFinder(tree);
            mLoadedTwiceFilter = new LoadedTwiceFilter(mTreeNodeFinder, this);
        }

        /// <summary>
        /// When the deleted restorer knows this id was deleted earlier, the whole deleted subtree
        /// is reused. Otherwise it is a fresh single node with an empty name.
        /// </summary>
        TreeNode GetTreeNodeToAdd(Difference diff)
        {
            if (mDeletedRestorer == null
                || !mDeletedRestorer.IsPreviouslyDeletedItem(diff.ItemId))
                return GetTreeNode(diff.RevInfo, GetXlinkFromDiff(diff), diff.ItemFSProtection);

            return mDeletedRestorer.GetPreviouslyDeleteTree(diff.ItemId);
        }

        /// <summary>
        /// A non-null xlink wraps the node in an XlinkTreeNode; otherwise the plain node is
        /// returned.
        /// </summary>
        TreeNode GetTreeNode(
            string name,
            RevisionInfo revInfo,
            Xlink xlink,
            int itemFSProtection)
        {
            TreeNode treeNode = new TreeNode(name, revInfo, itemFSProtection);

            if (xlink == null)
                return treeNode;

            return new XlinkTreeNode(treeNode, xlink);
        }

        TreeNode GetTreeNode(
            RevisionInfo revInfo,
            Xlink xlink,
            int itemFSProtection)
        {
            return GetTreeNode(string.Empty, revInfo, xlink, itemFSProtection);
        }

        bool IsMissingNodeRestorerEnabled()
        {
            return mMissingNodeRestorer != null;
        }

        bool IsMovedNodeFinderEnabled()
        {
            return mMovedNodesFinder != null;
        }

        /// <summary>
        /// The first tree passed in wins, and later calls keep the existing finder.
        /// </summary>
        void InitializeTreeNodeFinder(TreeNode tree)
        {
            if (mTreeNodeFinder != null)
                return;

            mTreeNodeFinder = new TreeNodeFinder(tree);
        }

        /// <summary>
        /// A free path is returned unchanged. A taken xlink path throws NotSupportedException
        /// because xlinks are not renamed. Any other taken path is replaced by an unused one from
        /// TreeConflictPath, and a warning with that new path is recorded.
        /// </summary>
        string FixUsedPathIfNeeded(TreeNode result,
            Difference diff,
            string path,
            bool bIsOperationToApply)
        {
            if (!mTreeOperations.IsPathLoaded(path, result))
                return path;

            if (diff is DiffXlinkChanged)
                throw new NotSupportedException(string.Format(
                   "The conflict resolution cannot be applied. " +
                   "Can't rename [{0}] xlink, the operation is not supported. " +
                   "Contact with the support team at support@vcs-vendor.example to get more help about this scenario.", path));

            string result_path = TreeConflictPath.GetNotUsedPath(path, result);

            AddPathInConflictWarning(diff, result_path, bIsOperationToApply);
            return result_path;
        }

        /// <summary>
        /// When only the file-system protection changed, a null revision is passed to ReplaceNode
        /// together with the new protection.
        /// </summary>
        void ApplyChanged(
            TreeNode result,
            Difference changed)
        {
            mTreeOperations.ReplaceNode(
                GetPathToApply(result, changed),
                changed.OnlyChangedItemFsProtection ? null : changed.RevInfo,
                GetXlinkFromDiff(changed),
                changed.ItemFSProtection,
                result);
        }

        /// <summary>
        /// Adding an id the finder already holds throws, naming the path where it is loaded. The
        /// finder is updated only after the node is on the tree.
        /// </summary>
        void ApplyAdded(
            TreeNode result,
            Difference added
            )
        {
            if (mTreeNodeFinder.ContainsItem(added.ItemId))
            {
                throw new CmException("ITEM_ALREADY_LOADED_ON_TREE",
                    added.ItemId, mTreeNodeFinder.GetItemPath(added.ItemId));
            }

            mTreeOperations.AddNode(
                GetPathToApply(result, added),
                added.ItemFSProtection,
                GetTreeNodeToAdd(added),
                result);

            mTreeNodeFinder.AddItem(added.ItemId, added.ParentItemId);
        }

        /// <summary>
        /// Stale moved-node data under the item is dropped before the node is removed, while the
        /// finder can still locate the item. The finder removal gets the directory flag, so it can
        /// account for the children.
        /// </summary>
        void ApplyDeleted(
            TreeNode result,
            Difference deleted
            )
        {
            string pathToApply = GetPathToApply(result, deleted);

            if (pathToApply == null)
                return;

            if (mDeletedRestorer != null)
                mDeletedRestorer.AddAppliedDeletedItem(deleted.ItemId);

            InvalidateMovedNodeFinderUnderItem(result, deleted.ItemId);

            mTreeOperations.RemoveNode(pathToApply, deleted.ItemId, result);
            mTreeNodeFinder.RemoveItem(deleted.ItemId, deleted.IsDirectory);
        }

        /// <summary>
        /// The source is resolved before the destination, because resolving the destination may
        /// restore parents and rename the target. A directory moved under itself throws before
        /// anything changes.
        /// </summary>
        void ApplyMoved(
            TreeNode result,
            DiffMoved moved
            )
        {
            string mvSrcPathToApply = GetMoveSrcPathToApply(moved);

            string mvDstPath = GetPathToApply(result, moved);

            CheckMoveInsideItself(mvSrcPathToApply, mvDstPath,
                moved.DstParentItemId, moved.ItemId, moved.IsDirectory);

            InvalidateMovedNodeFinder();

            mTreeOperations.MoveNode(mvSrcPathToApply, mvDstPath, moved.ItemId, result);

            mTreeNodeFinder.MoveItem(
                moved.ItemId, moved.SrcParentItemId, moved.DstParentItemId);
        }

        /// <summary>
        /// Moves into an added directory are undone before the node is removed, using the path
        /// resolved for undo.
        /// </summary>
        void UndoAdded(
            TreeNode result,
            Difference added
            )
        {
            string path = GetPathToUndo(result, added);

            UndoMovesInsideAdd(result, path, added);

            mTreeOperations.RemoveNode(path, added.ItemId, result);
            mTreeNodeFinder.RemoveItem(added.ItemId, added.IsDirectory);
        }

        /// <summary>
        /// Only xlink changes are reverted. Other changed diffs leave the tree as it is. The base
        /// protection is used only when the diff says the protection changed.
        /// </summary>
        void UndoChanged(
            TreeNode result,
            Difference changed
            )
        {
            if (!(changed is DiffXlinkChanged))
                return;

            mTreeOperations.ReplaceNode(
                GetPathToUndo(result, changed),
                ((DiffXlinkChanged)changed).BaseXlink,
                changed.IsItemFSProtectionChanged ?
                    changed.BaseItemFSProtection : changed.ItemFSProtection,
                result);
        }

        /// <summary>
        /// Re-adding an id that is already loaded throws. For a directory the whole finder is
        /// invalidated, because a restored subtree adds items the finder has not seen. A file is
        /// simply registered under its parent.
        /// </summary>
        void UndoDeleted(uint orgId,
            TreeNode result,
            Difference deleted,
            Guid trId,
            SEID user,
            string clientMachine
            )
        {
            if (mTreeNodeFinder.ContainsItem(deleted.ItemId))
            {
                throw new CmException("ITEM_ALREADY_LOADED_ON_TREE",
                    deleted.ItemId, mTreeNodeFinder.GetItemPath(deleted.ItemId));
            }

            mTreeOperations.AddNode(
                GetPathToUndo(result, deleted),
                deleted.ItemFSProtection,
                GetTreeToRestore(orgId, deleted, result, trId, user, clientMachine),
                result);

            if (deleted.IsDirectory)
            {
                mTreeNodeFinder.Invalidate();
                return;
            }

            mTreeNodeFinder.AddItem(deleted.ItemId, deleted.ParentItemId);
        }

        /// <summary>
        /// The reverse of ApplyMoved: the item goes from its resolved destination back to its
        /// source, checked first against moving a directory inside itself.
        /// </summary>
        void UndoMoved(
            TreeNode result,
            DiffMoved moved
            )
        {
            string mvDstPath = GetPathToUndo(result, moved);

            string mvSrcPathToUndo = GetMoveSrcPathToUndo(result, moved);

            CheckMoveInsideItself(mvDstPath, mvSrcPathToUndo,
                moved.SrcParentItemId, moved.ItemId, moved.IsDirectory);

            InvalidateMovedNodeFinder();

            mTreeOperations.MoveNode(mvDstPath, mvSrcPathToUndo, moved.ItemId, result);

            mTreeNodeFinder.MoveItem(
                moved.ItemId, moved.DstParentItemId, moved.SrcParentItemId);
        }

        /// <summary>
        /// Only directories are checked. It throws when the item itself lies above the new parent
        /// folder, because that move would put the item inside its own subtree.
        /// </summary>
        void CheckMoveInsideItself(
            string srcPath, string dstPath,
            object dstParentItemId, object itemId, bool bIsDirectory)
        {
            if (!bIsDirectory)
                return;

            string dstParentPath = MergePathOperations.GetParent(dstPath);

            if (!mTreeNodeFinder.IsItemUnderFolder(
                    dstParentPath, dstParentItemId, itemId))
                return;

            throw new CmException("ITEM_CANNOT_BE_MOVED_INSIDE_ITSELF",
                    srcPath, dstPath);
        }

        /// <summary>
        /// Runs after all conflicts are applied. Each warning either gets its original name back,
        /// keeps its name, or moves to a smaller free name.
        /// </summary>
        void CleanUnneededPathInConflicts(TreeNode tree)
        {
            if (mPathInConflictWarnings.IsEmpty())
                return;

            IList<PathInConflictWarning> warnings = mPathInConflictWarnings.GetPathInConflictWarnings();

            foreach(PathInConflictWarning warning in warnings)
            {
                CleanUnneededPathInConflict(tree, warning);
            }
        }

        void CleanUnneededPathInConflict(TreeNode tree, PathInConflictWarning warning)
        {
            // The item's current path is looked up by id, because conflicts applied later may have
            // moved or removed it.
            string currentItemPath = mTreeNodeFinder.GetItemPath(warning.Diff.ItemId);

            if (currentItemPath == null)
            {
                // item was removed
                mPathInConflictWarnings.Remove(warning);
                return;
            }

            string currentItemName = MergePathOperations.GetName(currentItemPath);
            if (currentItemName != warning.NewName)
            {
                // fine, the item is already renamed
                mPathInConflictWarnings.Remove(warning);
                return;
            }

            // The conflict codes are stripped from the name. If that clean path is free, the item
            // is moved back to it and the warning is no longer needed.
            string nameWithoutCodes = ConflictPath.GetCleanName(currentItemName);
            string newPathWithOriginalName = MergePathOperations.CombineCmPath(
                MergePathOperations.GetParent(currentItemPath), nameWithoutCodes);

            if (!mTreeOperations.IsPathLoaded(newPathWithOriginalName, tree))
            {
                // we can rename it with the original name again
                mTreeOperations.MoveNode(
                    currentItemPath, newPathWithOriginalName, warning.Diff.ItemId, tree);

                mPathInConflictWarnings.Remove(warning);
                return;
            }

            // here we know it cannot be renamed with the original name since it's already in use

            if (ConflictPath.IsFirstPathInUse(warning.NewName))
            {
                // the first path is being used... leave it as is. we don't want to
                // loose the warning...
                return;
            }

            // we know the new name is @N<something>... let's check if we can do better
            string otherOption = TreeConflictPath.GetNotUsedPath(currentItemPath, tree);

            // The item is renamed only when the newly found free name ranks lower than the one in
            // the warning; otherwise the name and warning stay as they are.
            if (!ConflictPath.IsSmallerPathInUse(warning.NewName,
                MergePathOperations.GetName(otherOption)))
                return;

            // found a smaller @N..., let's rename it
            mTreeOperations.MoveNode(
                currentItemPath, otherOption, warning.Diff.ItemId, tree);

            // finally update the warning with the smaller @N...
            mPathInConflictWarnings.Add(warning.Diff, otherOption,
                warning.IsApplyOperation);
        }

        /// <summary>
        /// Performs every tree edit on behalf of this builder; it is created with this instance as
        /// its node creator.
        /// </summary>
        protected TreeOperations mTreeOperations;
        protected Codice.CM.Common.Merge.MergePathResolver mPathResolver;
        /// <summary>
        /// Index of loaded item ids and their parents. Each add, move and removal on the tree is
        /// mirrored here, except a restored directory, which invalidates it instead.
        /// </summary>
        protected TreeNodeFinder mTreeNodeFinder;
        /// <summary>
        /// Null unless EnableDeletedRestorer was called; then it links deletes applied earlier to
        /// later adds of the same id.
        /// </summary>
        protected DeletedTreeRestorer mDeletedRestorer;
        protected PathInConflictWarnings mPathInConflictWarnings;

        IMergeTreeRevisionProvider mTreeProvider;
        /// <summary>
        /// Null unless EnableMissingNodeRestorer was called; it supplies parent nodes from the
        /// source or ancestor tree when a path cannot be resolved.
        /// </summary>
        MissingNodeRestorer mMissingNodeRestorer;
        /// <summary>
        /// Null unless EnableMovedNodeFinder was called; it lists moves under an item and is
        /// invalidated whenever the tree changes.
        /// </summary>
        MovedNodeFinder mMovedNodesFinder;
        /// <summary>
        /// Created on the first directory reload and kept for the life of the builder.
        /// </summary>
        LoadedTwiceFilter mLoadedTwiceFilter;
    }
}
