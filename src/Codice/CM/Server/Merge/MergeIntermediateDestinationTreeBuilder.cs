/*
 * Applies destination-side changes to an intermediate merge tree and turns intermediate file
 * conflicts into new virtual revisions. ApplyChanges and ApplyIntermediateFileConflicts each
 * return at once on null or empty input. Otherwise they bind the path resolver to the given tree
 * and walk their input in order. Every difference goes through ApplyDifference, which edits the
 * tree with mTreeOperations and keeps mTreeNodeFinder in step with each edit. The two overrides
 * tell the shared base to undo the destination side of xlink and directory conflicts.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using Codice.Utils;

namespace Codice.CM.Server.Merge
{
    internal class MergeIntermediateDestinationTreeBuilder : MergeIntermediateTreeBuilder
    {
        internal MergeIntermediateDestinationTreeBuilder(
            IMergeTreeRevisionProvider treeProvider,
            IIdGenerator idGenerator,
            HashAlgorithmType hashAlgorithmType,
            TreeNode ancestor,
            long resultChangeset) : base(
                treeProvider,
                idGenerator,
                ancestor,
                resultChangeset)
        {
            mHashAlgorithmType = hashAlgorithmType;
        }

        internal void ApplyChanges(
            TreeNode tree, List<Difference> differences)
        {
            if (differences == null || differences.Count == 0)
                return;

            // The path resolver has to be bound to this tree before any difference is turned into
            // a path.
            InitializePathResolver(tree);

            foreach (Difference diff in differences)
            {
                ApplyDifference(tree, diff);
            }
        }

        internal void ApplyIntermediateFileConflicts(
            TreeNode tree, MergeConflictArray intermediateFileConflicts)
        {
            if (intermediateFileConflicts == null)
                return;

            if (intermediateFileConflicts.Count == 0)
                return;

            InitializePathResolver(tree);

            // Each element is cast to IntermediateFileConflict, so an array holding another
            // conflict type throws InvalidCastException here. Only the source-side difference of
            // each conflict is used.
            foreach (IntermediateFileConflict interFileConflict in intermediateFileConflicts)
            {
                Difference diff = interFileConflict.Src;

                RevisionInfo virtualRevInfo = BuildVirtualRevInfo(
                    diff.RevInfo);

                // The node at the source difference's path gets the virtual revision and keeps the
                // source's file-system protection.
                mTreeOperations.ReplaceNode(
                    mPathResolver.GetDifferencePath(diff),
                    virtualRevInfo,
                    diff.ItemFSProtection,
                    tree);

                // The same revision object is stored on the conflict, so the conflict records
                // which revision now stands in the tree.
                interFileConflict.SetResultRevision(virtualRevInfo);
            }
        }

        protected override void UndoWritableXlinkChange(
            TreeNode tree, WritableXlinkConflict writableXlinkConflict)
        {
            // On a copy merge the source xlink change is applied to the destination tree;
            // otherwise the destination's own xlink change is undone.
            if (writableXlinkConflict.IsCopyMerge)
            {
                ApplyDifference(tree, writableXlinkConflict.SrcDiff);
                return;
            }

            UndoXlinkChange(tree, writableXlinkConflict.Dst);
        }

        protected override Difference GetDifferenceToUndo(DirectoryConflict dirConflict)
        {
            return dirConflict.DstDiff;
        }

        private void ApplyDifference(TreeNode tree, Difference diff)
        {
            if (diff == null)
                return;

            // Moves are handled before the switch because they need both a source and a
            // destination path, not the single path resolved below.
            if (diff.Status == Difference.DiffNodeStatus.Moved)
            {
                ApplyMove(tree, (DiffMoved)diff);
                return;
            }

            string path = mPathResolver.GetDifferencePath(diff);

            // Statuses other than Changed, Added and Deleted match no case and leave the tree
            // unchanged.
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Changed:
                    // When only the protection changed, null is passed instead of a revision. The
                    // xlink argument is null for anything that is not a DiffXlinkChanged.
                    mTreeOperations.ReplaceNode(
                        path,
                        diff.OnlyChangedItemFsProtection ? null : diff.RevInfo,
                        GetXlinkFromDiff(diff),
                        diff.ItemFSProtection,
                        tree);
                    break;
                case Difference.DiffNodeStatus.Added:
                    mTreeOperations.AddNode(path, diff.ItemFSProtection, GetNodeToAdd(diff), tree);
                    // The finder is told about the new item and its parent after the tree edit, so
                    // later lookups by item id can see it.
                    mTreeNodeFinder.AddItem(diff.ItemId, diff.ParentItemId);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    DoDeleteOperation(tree, diff, path);
                    break;
            }
        }

        private void DoDeleteOperation(TreeNode tree, Difference rm, string path)
        {
            // The tree is edited first and the finder second, the same order used for adds and
            // moves.
            mTreeOperations.RemoveNode(path, rm.ItemId, tree);
            mTreeNodeFinder.RemoveItem(rm.ItemId, rm.IsDirectory);
        }

        private void ApplyMove(TreeNode tree, DiffMoved moved)
        {
            string srcPath = mPathResolver.GetMovedSrcPath(moved);
            string dstPath = mPathResolver.GetMovedDstPath(moved);

            mTreeOperations.MoveNode(srcPath, dstPath, moved.ItemId, tree);
            mTreeNodeFinder.MoveItem(moved.ItemId, moved.SrcParentItemId, moved.DstParentItemId);
        }

        private Xlink GetXlinkFromDiff(Difference diff)
        {
            DiffXlinkChanged changed = diff as DiffXlinkChanged;

            if (changed == null)
                return null;

            return changed.Xlink;
        }

        private TreeNode GetNodeToAdd(Difference added)
        {
            // The node gets an empty name and carries the added revision and protection. An xlink
            // difference wraps it in an XlinkTreeNode.
            TreeNode treeNode = new TreeNode(string.Empty, added.RevInfo, added.ItemFSProtection);

            Xlink xlink = GetXlinkFromDiff(added);

            if (xlink == null)
                return treeNode;

            return new XlinkTreeNode(treeNode, xlink);
        }

        private RevisionInfo BuildVirtualRevInfo(RevisionInfo revInfo)
        {
            RevisionInfo virtualRevInfo = RevisionInfoCloner.CloneRevision(revInfo);

            // Writes onto the clone: ParentId takes the original Id when Id is
            // positive. Id 42 gives ParentId 42; Id 0 keeps ParentId.
            virtualRevInfo.ParentId = revInfo.Id > 0 ? revInfo.Id : revInfo.ParentId;
            // The clone gets a new id from the shared generator and is tagged with the result
            // changeset, so it is a new revision and not a copy of the source one.
            virtualRevInfo.Id = mIdGenerator.GetNextId();
            // The hash is computed with the configured algorithm over the bytes of a new random
            // GUID. It has the algorithm's form but comes from no file content.
            virtualRevInfo.Hash = CreateRandomCompliantHashInfo(mHashAlgorithmType);
            virtualRevInfo.Changeset = mResultChangeset;

            return virtualRevInfo;
        }

        private static HashInfo CreateRandomCompliantHashInfo(
          HashAlgorithmType hashAlgorithmType)
        {
            return new HashInfo(
                hashAlgorithmType,
                CryptoServices.ComputeHash(
                    hashAlgorithmType,
                    Guid.NewGuid().ToByteArray()));
        }

        private readonly HashAlgorithmType mHashAlgorithmType;
    }
}
