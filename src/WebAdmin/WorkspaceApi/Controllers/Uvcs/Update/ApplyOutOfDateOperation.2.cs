/*
 * Applies incoming differences (moves, deletions, content or protection changes, additions and
 * rebased checkouts) to two pairs of in-memory trees: the workspace tree with its changed-node
 * tree, and the uvcs tree with its changed tree. Each public entry point resolves the difference's
 * uvcs-relative path and turns it into a full path with GetFullPathFromUvcsPath.For. It updates
 * the workspace side first, mostly through TreeOperations, and attaches OutOfDateCheckinItemData
 * to the affected changed nodes. It then mirrors the change on the uvcs side and keeps the
 * MountTreeNodeFinder index in step. No public method lets an exception escape: each failure
 * becomes an ErrorMessage in updateErrors. Detected conflicts are also recorded there, and the
 * remaining steps for that item are skipped.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    public static class ApplyOutOfDateOperation
    {
        /// <summary>
        /// Moves an item from its source to its destination path in the workspace trees, then in
        /// the uvcs tree and the uvcs changed tree. Workspace collisions are resolved by renaming
        /// the occupant aside. Collisions in the uvcs tree throw and are reported as errors.
        /// </summary>
        public static void Move(
            ReadOnlySpan<char> uvcsRootPath,
            DiffMoved moved,
            MergePathResolver uvcsPathResolver,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            WorkspaceTreeChangedNode uvcsChgTree,
            StringComparison pathComparison,
            MountTreeNodeFinder uvcsNodeFinder,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> updateErrors)
        {
            // Stays empty until the source path is resolved, so the catch block can tell how far
            // the method got before failing.
            ReadOnlySpan<char> fullPath = default;

            try
            {
                ReadOnlySpan<char> srcPath = uvcsPathResolver.GetMovedSrcPath(moved);
                ReadOnlySpan<char> dstPath = uvcsPathResolver.GetMovedDstPath(moved);
                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, srcPath);
                ReadOnlySpan<char> fullDstPath = GetFullPathFromUvcsPath.For(uvcsRootPath, dstPath);

                // Any workspace item already at the destination is renamed aside before the move,
                // so the move lands on a free name. When source and destination compare equal
                // under pathComparison, nothing is renamed, because the occupant is the item being
                // moved.
                if (!fullPath.Equals(fullDstPath, pathComparison) &&
                   ExistNode(fullDstPath, wkTree, pathComparison))
                {
                    MarkAsPrivate(fullDstPath, wkTree, wkChgTree, pathComparison, clonedWkNodes);
                }

                TreeOperations.Move(fullPath,
                    fullDstPath,
                    wkChgTree,
                    wkTree,
                    pathComparison,
                    clonedWkNodes);

                // Makes sure the moved changed node carries checkin data. The returned object is
                // not needed here.
                GetOrCreateCheckinItemDataFromNode(
                    FindChangedNode.FindNodeForPath(
                        fullDstPath,
                        wkChgTree,
                        pathComparison));

                // The uvcs trees are addressed by uvcs-relative paths, not full paths. They are
                // updated only after the workspace move succeeded, because an exception there
                // skips both calls.
                MoveOnUvcsConnectionWorkspaceTree(
                    uvcsRootPath, srcPath, dstPath, uvcsTree, pathComparison, uvcsNodeFinder);
                MoveOnUvcsConnectionChangedTree(
                    srcPath, dstPath, uvcsChgTree, uvcsTree, pathComparison);
            }
            catch (Exception ex)
            {
                // When the failure came before fullPath was set, the error is keyed by the
                // difference's raw SrcPath joined to the root, since the resolver may be what
                // failed.
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, moved.SrcPath) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Removes a deleted item from the workspace tree and from the uvcs tree. Directories and
        /// files follow different rules: see UnloadDirectory and UnloadFile.
        /// </summary>
        public static void Delete(
            ReadOnlySpan<char> uvcsRootPath,
            Difference deleted,
            MergePathResolver uvcsPathResolver,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            StringComparison pathComparison,
            MountTreeNodeFinder uvcsNodeFinder,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> updateErrors)
        {
            ReadOnlySpan<char> fullPath = default;

            try
            {
                ReadOnlySpan<char> uvcsPath = uvcsPathResolver.GetDifferencePath(deleted);
                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, uvcsPath);

                // Directories go through UnloadDirectory, which removes only empty ones. Files go
                // through UnloadFile, which refuses to delete locally changed content.
                if (deleted.IsDirectory)
                {
                    UnloadDirectory(uvcsPath, fullPath, wkTree, wkChgTree,
                        uvcsTree, pathComparison, uvcsNodeFinder, clonedWkNodes);
                    return;
                }

                UnloadFile(uvcsPath, fullPath, wkTree, wkChgTree,
                    uvcsTree, pathComparison, uvcsNodeFinder, updateErrors, clonedWkNodes);
            }
            catch (Exception ex)
            {
                // Falls back to the difference's raw Path when the full path was never computed.
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, deleted.Path) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Applies a content or protection change first to the workspace trees and then to the uvcs
        /// trees. The uvcs side is skipped when the workspace side reports a conflict.
        /// </summary>
        public static void Update(
            ReadOnlySpan<char> uvcsRootPath,
            Difference changed,
            MergePathResolver uvcsPathResolver,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            WorkspaceTreeChangedNode uvcsChgTree,
            StringComparison pathComparison,
            RepId cloudWkRepId,
            long wkCoBrId,
            long uvcsCoBrId,
            SEID user,
            AddedItemIdSequence addedItemIdSequence,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> updateErrors)
        {
            ReadOnlySpan<char> fullPath = default;

            try
            {
                ReadOnlySpan<char> uvcsPath = uvcsPathResolver.GetDifferencePath(changed);
                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, uvcsPath);

                // Xlink differences are rejected. The NotSupportedException is caught below and
                // ends up as an ErrorMessage for this path.
                if (changed is DiffXlinkChanged)
                    throw new NotSupportedException(
                        "Xlinks are not supported on cloud workspaces yet");

                // A false result means TryUpdateOnCloudWorkspace has already recorded a conflict
                // error. Returning here leaves the uvcs tree at its old revision, so the change
                // can still be seen as pending.
                if (!TryUpdateOnCloudWorkspace(
                        fullPath,
                        changed,
                        wkTree,
                        wkChgTree,
                        uvcsTree,
                        pathComparison,
                        cloudWkRepId,
                        wkCoBrId,
                        user,
                        addedItemIdSequence,
                        clonedWkNodes,
                        updateErrors))
                {
                    return;
                }

                UpdateOnUvcsConnection(
                    uvcsRootPath,
                    uvcsPath,
                    changed,
                    uvcsTree,
                    uvcsChgTree,
                    pathComparison,
                    uvcsCoBrId,
                    user);
            }
            catch (Exception ex)
            {
                // Uses the same error-path fallback as Move and Delete, based on the raw
                // changed.Path.
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, changed.Path) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Adds an item to the workspace trees, reusing or moving aside whatever is already there,
        /// and then inserts a matching node into the uvcs tree.
        /// </summary>
        public static void Add(
            ReadOnlySpan<char> uvcsRootPath,
            Difference added,
            MergePathResolver uvcsPathResolver,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            StringComparison pathComparison,
            RepId cloudWkRepId,
            long wkCoBrId,
            SEID user,
            AddedItemIdSequence addedItemIdSequence,
            MountTreeNodeFinder uvcsNodeFinder,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> updateErrors)
        {
            ReadOnlySpan<char> fullPath = default;

            try
            {
                ReadOnlySpan<char> uvcsPath = uvcsPathResolver.GetDifferencePath(added);
                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, uvcsPath);

                // Xlink additions are rejected the same way as in Update, and the error is
                // recorded by the catch block.
                if (added is DiffXlinkChanged)
                    throw new NotSupportedException(
                        "Xlinks are not supported on cloud workspaces yet");

                // The workspace side runs first. If it throws, the uvcs tree gets no node for this
                // item.
                AddOnCloudWorkspace(
                    fullPath,
                    added,
                    wkTree,
                    wkChgTree,
                    cloudWkRepId,
                    wkCoBrId,
                    user,
                    addedItemIdSequence,
                    pathComparison,
                    clonedWkNodes);

                // If the uvcs parent is missing or the name is already taken there, this throws
                // after the workspace tree was already changed. The error is still reported
                // through the catch below.
                AddOnUvcsConnection(
                    uvcsRootPath,
                    uvcsPath,
                    added,
                    uvcsTree,
                    pathComparison,
                    uvcsNodeFinder);
            }
            catch (Exception ex)
            {
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, added.Path) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Re-aligns a conflicting item with the uvcs head revision. Unless bKeepWorkspaceContent
        /// is set, the workspace item is checked out with its checkin data pointing at the head
        /// content. The uvcs node and its changed node are then moved to the head revision.
        /// </summary>
        public static void RebaseCheckout(
            ReadOnlySpan<char> uvcsRootPath,
            string conflictUvcsPath,
            RevisionInfo uvcsHeadRevInfo,
            bool bKeepWorkspaceContent,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            WorkspaceTreeChangedNode uvcsChgTree,
            StringComparison pathComparison,
            long wkCoBrId,
            long uvcsCoBrId,
            SEID user,
            MountTreeNodeFinder uvcsNodeFinder,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> updateErrors)
        {
            ReadOnlySpan<char> fullPath = default;

            try
            {
                // Finds where the item with the head revision's ItemId currently lives in the uvcs
                // tree. The item may have been moved away from conflictUvcsPath. An empty result
                // means it can no longer be located.
                ReadOnlySpan<char> conflictActualUvcsPath =
                    uvcsNodeFinder.GetValidPathForItem(
                        conflictUvcsPath,
                        uvcsHeadRevInfo.ItemId);

                // The item has no valid uvcs path, so an ISNOT_WK error is reported under the
                // original conflict path and both trees are left unchanged.
                if (conflictActualUvcsPath.IsEmpty)
                {
                    fullPath = GetFullPathFromUvcsPath.For(
                        uvcsRootPath, conflictUvcsPath);

                    string fullPathString = new string(fullPath);

                    updateErrors.Add(new ErrorMessage(
                        fullPathString,
                        new CmException("ISNOT_WK",
                            fullPathString).Message));
                    return;
                }

                fullPath = GetFullPathFromUvcsPath.For(
                    uvcsRootPath, conflictActualUvcsPath);

                // When the workspace content is not kept, the workspace item is checked out and
                // its checkin data takes the head revision's size, hash and id, so the checked-in
                // content becomes the head revision.
                if (!bKeepWorkspaceContent)
                {
                    TreeOperations.TryCheckout(
                        fullPath,
                        wkCoBrId,
                        user,
                        wkChgTree,
                        wkTree,
                        pathComparison,
                        clonedWkNodes,
                        out WorkspaceTreeChangedNode wkChgNode);

                    OutOfDateCheckinItemData wkChgCheckinData =
                        GetOrCreateCheckinItemDataFromNode(wkChgNode);
                    wkChgCheckinData.Size = uvcsHeadRevInfo.Size;
                    wkChgCheckinData.Hash = uvcsHeadRevInfo.Hash;
                    wkChgCheckinData.UvcsRevisionId = uvcsHeadRevInfo.Id;
                }

                TreeNode uvcsNode = FindNode.FindNodeForPath(
                    conflictActualUvcsPath,
                    uvcsTree,
                    pathComparison);

                // If the uvcs tree has no node at the resolved path, an ISNOT_WK error is
                // reported. Any workspace checkout made above stays in place.
                if (uvcsNode == null)
                {
                    string fullPathString = new string(fullPath);

                    updateErrors.Add(new ErrorMessage(
                        fullPathString,
                        new CmException("ISNOT_WK",
                            fullPathString).Message));
                    return;
                }

                WorkspaceTreeChangedNode uvcsChgNode = FindChangedNode.FindNodeForPath(
                    conflictActualUvcsPath,
                    uvcsChgTree,
                    pathComparison);

                // Both the changed node and, for a move destination, its move reference get the
                // head revision, so the two ends of the move agree.
                uvcsChgNode.UpdateRevisionInfo(uvcsHeadRevInfo);

                if (uvcsChgNode.MovedDst)
                {
                    uvcsChgNode.GetMoveReference().UpdateRevisionInfo(
                        uvcsHeadRevInfo);
                }

                // A checked-out uvcs node gets a checkout revision built from the head on
                // uvcsCoBrId for the user. Otherwise it takes the head revision as is.
                uvcsNode.RevInfo = !uvcsChgNode.CheckedOut ? uvcsHeadRevInfo :
                    TreeOperations.CheckoutRevision(
                        uvcsHeadRevInfo,
                        uvcsCoBrId,
                        user);
            }
            catch (Exception ex)
            {
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, conflictUvcsPath) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Makes the workspace tree hold the added item at path. A matching existing item is
        /// reused. A non-matching one is renamed aside and a new item is added, with checkin data
        /// taken from the added revision.
        /// </summary>
        static void AddOnCloudWorkspace(
            ReadOnlySpan<char> path,
            Difference added,
            TreeNode wkTree,
            WorkspaceTreeChangedNode chgTree,
            RepId cloudWkRepId,
            long wkCoBrId,
            SEID user,
            AddedItemIdSequence addedItemIdSequence,
            StringComparison pathComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            TreeNode existingWkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            if (existingWkNode != null)
            {
                // The existing item is reused when it is the same kind and, for files, has the
                // same content hash.
                if (CanReusePrivateForAdded(existingWkNode, added))
                {
                    // A protection of -1, or one equal to the existing node's, means the reused
                    // item already matches, so no checkout or checkin data is needed.
                    if (added.ItemFSProtection == -1 ||
                        added.ItemFSProtection == existingWkNode.ItemFSProtection)
                    {
                        return;
                    }

                    // Only the protection differs, so the item is checked out to record the new
                    // protection as a pending change.
                    TreeOperations.TryCheckout(
                        path,
                        wkCoBrId,
                        user,
                        chgTree,
                        wkTree,
                        pathComparison,
                        clonedWkNodes,
                        out WorkspaceTreeChangedNode wkChgNode);

                    OutOfDateCheckinItemData wkChgCheckinData =
                        GetOrCreateCheckinItemDataFromNode(wkChgNode);
                    wkChgCheckinData.ItemFSProtection = added.ItemFSProtection;

                    if (added.IsDirectory)
                        return;

                    // The content is unchanged, so size and hash come from the checked-out node's
                    // own revision, not from the added revision. No UvcsRevisionId is set.
                    wkChgCheckinData.Size = wkChgNode.RevInfo.Size;
                    wkChgCheckinData.Hash = wkChgNode.RevInfo.Hash;
                    return;
                }

                // The existing item cannot stand in for the added one, so it is renamed to a free
                // "<name>.private.N" sibling and the path becomes free for TreeOperations.Add.
                MarkAsPrivate(path, wkTree, chgTree, pathComparison, clonedWkNodes);
            }

            TreeOperations.Add(
                cloudWkRepId,
                path,
                added.RevInfo.Type,
                added.ItemFSProtection,
                wkCoBrId,
                user,
                addedItemIdSequence,
                chgTree,
                wkTree,
                pathComparison,
                clonedWkNodes);

            // The changed node created by Add is looked up by path to attach checkin data to it.
            OutOfDateCheckinItemData checkinData =
                GetOrCreateCheckinItemDataFromNode(
                    FindChangedNode.FindNodeForPath(
                        path,
                        chgTree,
                        pathComparison));
            checkinData.ItemFSProtection = added.ItemFSProtection;

            // Directories carry only protection in their checkin data. Files also get size, hash
            // and the uvcs revision id.
            if (added.IsDirectory)
                return;

            checkinData.Size = added.RevInfo.Size;
            checkinData.Hash = added.RevInfo.Hash;
            checkinData.UvcsRevisionId = added.RevInfo.Id;
        }

        /// <summary>
        /// Inserts a new node for the added item under its parent in the given tree (the uvcs tree
        /// at the call site) and registers it with the node finder.
        /// </summary>
        static void AddOnUvcsConnection(
            ReadOnlySpan<char> uvcsRootPath,
            ReadOnlySpan<char> path,
            Difference added,
            TreeNode wkTree,
            StringComparison pathComparison,
            MountTreeNodeFinder uvcsNodeFinder)
        {
            ReadOnlySpan<char> parentPath = CmPath.GetParent(path);
            TreeNode parentNode = FindNode.FindNodeForPath(parentPath, wkTree, pathComparison);

            // A missing parent throws ISNOT_WK, with the parent's full path as the argument.
            if (parentNode == null)
            {
                throw new CmException("ISNOT_WK",
                    new string(GetFullPathFromUvcsPath.For(
                        uvcsRootPath, parentPath)));
            }

            ReadOnlySpan<char> name = CmPath.GetName(path);
            TreeNode nodeFound = parentNode.GetChildByName(name, pathComparison);

            // The name must be free. This check is what makes the unchecked AddChildWithoutChecks
            // below acceptable.
            if (nodeFound != null)
            {
                throw new CmException("ITEM_EXISTS",
                    new string(GetFullPathFromUvcsPath.For(
                        uvcsRootPath, path)));
            }

            TreeNode newChild = new TreeNode(new string(name), added.RevInfo, added.ItemFSProtection);
            parentNode.AddChildWithoutChecks(newChild);
            // The finder index is updated along with the tree, so later path lookups through
            // uvcsNodeFinder can find the new node.
            uvcsNodeFinder.AddNode(newChild, parentNode);
        }

        /// <summary>
        /// Decides whether an existing workspace node can stand for an added item. A kind mismatch
        /// (file versus directory) always rejects it. Directories are always accepted. Files are
        /// accepted only when the hashes are equal; for example, hashes H1 and H2 give false.
        /// </summary>
        static bool CanReusePrivateForAdded(TreeNode wkNode, Difference added)
        {
            if (wkNode.IsDirectory() != added.IsDirectory)
                return false;

            return added.IsDirectory ||
                added.RevInfo.Hash.Equals(wkNode.RevInfo.Hash);
        }

        /// <summary>
        /// Applies a changed difference to the given tree and changed tree (the uvcs pair at the
        /// call site). Protection changes always apply; content changes apply only to files.
        /// </summary>
        static void UpdateOnUvcsConnection(
            ReadOnlySpan<char> uvcsRootPath,
            ReadOnlySpan<char> path,
            Difference changed,
            TreeNode wktree,
            WorkspaceTreeChangedNode chgTree,
            StringComparison pathComparison,
            long uvcsCoBrId,
            SEID user)
        {
            TreeNode node = FindNode.FindNodeForPath(path, wktree, pathComparison);

            // An item that is missing from the tree cannot be updated, so ISNOT_WK is thrown and
            // the caller's catch reports it.
            if (node == null)
            {
                throw new CmException("ISNOT_WK",
                    new string(GetFullPathFromUvcsPath.For(
                        uvcsRootPath, path)));
            }

            WorkspaceTreeChangedNode chgNode = FindChangedNode.FindNodeForPath(
                path,
                chgTree,
                pathComparison);

            // Protection goes onto the tree node and, when one exists, onto the changed node, so
            // the two agree.
            if (changed.IsItemFSProtectionChanged)
            {
                node.ItemFSProtection = changed.ItemFSProtection;

                if (chgNode != null)
                    chgNode.ItemFSProtection = changed.ItemFSProtection;
            }

            // Directories have no content revision, and an unchanged file has nothing more to
            // apply.
            if (!changed.IsContentChanged || changed.IsDirectory)
                return;

            // With no changed node the item has no pending change, so the node simply takes the
            // new revision.
            if (chgNode == null)
            {
                node.RevInfo = changed.RevInfo;
                return;
            }

            chgNode.UpdateRevisionInfo(changed.RevInfo);

            // For a move destination, the move reference also gets the new revision so both ends
            // of the move stay in step.
            if (chgNode.MovedDst)
            {
                chgNode.GetMoveReference().UpdateRevisionInfo(changed.RevInfo);
            }

            // A checked-out node keeps a checkout revision derived from the new revision on
            // uvcsCoBrId. Otherwise the new revision replaces the old one.
            node.RevInfo = !chgNode.CheckedOut ? changed.RevInfo : TreeOperations.CheckoutRevision(
                changed.RevInfo,
                uvcsCoBrId,
                user);
        }

        /// <summary>
        /// Applies a changed difference to the workspace trees. It returns false only after
        /// recording an ItemAlreadyChanged error for a file whose workspace content differs from
        /// the uvcs copy. Every other path returns true, including when nothing needed to change.
        /// </summary>
        static bool TryUpdateOnCloudWorkspace(
            ReadOnlySpan<char> path,
            Difference changed,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            StringComparison pathComparison,
            RepId cloudWkRepId,
            long wkCoBrId,
            SEID user,
            AddedItemIdSequence addedItemIdSequence,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> updateErrors)
        {
            TreeNode existingWkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            // A workspace item of the other kind (file versus directory) is renamed aside and then
            // treated as absent, so a fresh item is added in its place.
            if (existingWkNode != null &&
                existingWkNode.IsDirectory() != changed.IsDirectory)
            {
                MarkAsPrivate(path, wkTree, wkChgTree, pathComparison, clonedWkNodes);
                existingWkNode = null;
            }

            // With no usable workspace item, the change is applied as an addition. Checkin data is
            // filled the same way as in AddOnCloudWorkspace.
            if (existingWkNode == null)
            {
                TreeOperations.Add(
                    cloudWkRepId,
                    path,
                    changed.RevInfo.Type,
                    changed.ItemFSProtection,
                    wkCoBrId,
                    user,
                    addedItemIdSequence,
                    wkChgTree,
                    wkTree,
                    pathComparison,
                    clonedWkNodes);

                OutOfDateCheckinItemData checkinData =
                    GetOrCreateCheckinItemDataFromNode(
                        FindChangedNode.FindNodeForPath(
                            path,
                            wkChgTree,
                            pathComparison));
                checkinData.ItemFSProtection = changed.ItemFSProtection;

                if (changed.IsDirectory)
                    return true;

                checkinData.Size = changed.RevInfo.Size;
                checkinData.Hash = changed.RevInfo.Hash;
                checkinData.UvcsRevisionId = changed.RevInfo.Id;
                return true;
            }

            // Returning true here still lets the caller update the uvcs tree, even though the
            // workspace already matches.
            if (!IsCloudWorkspaceUpdateNeeded(changed, existingWkNode))
                return true;

            // Conflict check for file content: a uvcs hash that differs from the workspace hash
            // means the workspace file changed since that revision. Overwriting it would lose the
            // local change. A missing uvcs node skips the check.
            if (changed.IsContentChanged && !changed.IsDirectory)
            {
                TreeNode uvcsNode = FindNode.FindNodeForPath(path, uvcsTree, pathComparison);

                if (uvcsNode != null &&
                    !uvcsNode.RevInfo.Hash.Equals(existingWkNode.RevInfo.Hash))
                {
                    string fullPathString = new string(path);
                    updateErrors.Add(new ErrorMessage(fullPathString,
                        CommonLocalization.GetString(
                            CommonLocalization.Name.ItemAlreadyChanged,
                            fullPathString)));

                    return false;
                }
            }

            // The item is checked out so the update is recorded as a pending change on chgNode.
            TreeOperations.TryCheckout(
                path,
                wkCoBrId,
                user,
                wkChgTree,
                wkTree,
                pathComparison,
                clonedWkNodes,
                out WorkspaceTreeChangedNode chgNode);

            // The node is looked up again after TryCheckout, so the protection below is written to
            // the node the tree holds at this path now.
            existingWkNode = FindNode.FindNodeForPath(
                path, wkTree, pathComparison);

            OutOfDateCheckinItemData checkinDataUpdated =
                GetOrCreateCheckinItemDataFromNode(chgNode);

            if (changed.IsItemFSProtectionChanged)
            {
                checkinDataUpdated.ItemFSProtection = changed.ItemFSProtection;
                existingWkNode.ItemFSProtection = changed.ItemFSProtection;
            }

            if (changed.IsDirectory)
            {
                return true;
            }

            // Only the protection changed, so size and hash are taken from the checked-out node's
            // current revision.
            if (!changed.IsContentChanged)
            {
                checkinDataUpdated.Hash = chgNode.RevInfo.Hash;
                checkinDataUpdated.Size = chgNode.RevInfo.Size;
                return true;
            }

            // New content: checkin data takes the incoming revision's hash, size and id.
            checkinDataUpdated.Hash = changed.RevInfo.Hash;
            checkinDataUpdated.Size = changed.RevInfo.Size;
            checkinDataUpdated.UvcsRevisionId = changed.RevInfo.Id;
            return true;
        }

        /// <summary>
        /// Reports whether the workspace node differs from the change. Protection counts only when
        /// it is flagged as changed and actually differs. Content counts only for files flagged as
        /// content-changed, when the hash differs. For example, a directory whose flagged
        /// protection already matches yields false.
        /// </summary>
        static bool IsCloudWorkspaceUpdateNeeded(Difference changed, TreeNode wkNode)
        {
            if (changed.IsItemFSProtectionChanged &&
                changed.ItemFSProtection != wkNode.ItemFSProtection)
            {
                return true;
            }

            if (!changed.IsContentChanged || changed.IsDirectory)
                return false;

            return !changed.RevInfo.Hash.Equals(wkNode.RevInfo.Hash);
        }

        /// <summary>
        /// Removes a deleted directory only when that is possible without losing content. A uvcs
        /// node that still has children blocks the whole operation. A workspace node with children
        /// is kept, while its uvcs node is still removed.
        /// </summary>
        static void UnloadDirectory(
            ReadOnlySpan<char> uvcsPath,
            ReadOnlySpan<char> path,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            StringComparison pathComparison,
            MountTreeNodeFinder uvcsNodeFinder,
            HashSet<TreeNode> clonedWkNodes)
        {
            ReadOnlySpan<char> uvcsParentPath = CmPath.GetParent(uvcsPath);
            // The name comes from the full path and the parent from the uvcs-relative path, so the
            // child lookup combines the uvcs parent with the item's last name segment.
            ReadOnlySpan<char> name = CmPath.GetName(path);

            TreeNode uvcsParentNode = FindNode.FindNodeForPath(
                uvcsParentPath, uvcsTree, pathComparison);
            TreeNode uvcsNode = uvcsParentNode?.GetChildByName(name, pathComparison);
            // The directory still has children in the uvcs tree, so neither tree is changed.
            if (uvcsNode != null && uvcsNode.HasChildren)
                return;

            TreeNode wkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            // Only an empty workspace directory is deleted. A non-empty one, or a missing one, is
            // left as it is.
            if (wkNode != null && !wkNode.HasChildren)
            {
                TreeOperations.StandardDelete(
                    path,
                    wkChgTree,
                    wkTree,
                    pathComparison,
                    clonedWkNodes);
            }

            if (uvcsNode == null)
                return;

            // Removing the node from its parent and from the finder index keeps the uvcs tree and
            // its lookups consistent.
            uvcsParentNode.RemoveChildByReference(uvcsNode);
            uvcsNodeFinder.RemoveNode(uvcsNode);
        }

        /// <summary>
        /// Deletes a file from the workspace and uvcs trees unless the workspace content differs
        /// from the uvcs copy. In that case an UnloadItemAlreadyChanged error is recorded and both
        /// trees are left untouched.
        /// </summary>
        static void UnloadFile(
            ReadOnlySpan<char> uvcsPath,
            ReadOnlySpan<char> path,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            TreeNode uvcsTree,
            StringComparison pathComparison,
            MountTreeNodeFinder uvcsNodeFinder,
            List<ErrorMessage> updateErrors,
            HashSet<TreeNode> clonedWkNodes)
        {
            ReadOnlySpan<char> uvcsParentPath = CmPath.GetParent(uvcsPath);
            ReadOnlySpan<char> name = CmPath.GetName(path);

            TreeNode uvcsParentNode = FindNode.FindNodeForPath(uvcsParentPath, uvcsTree, pathComparison);
            TreeNode uvcsNode = uvcsParentNode?.GetChildByName(name, pathComparison);

            TreeNode wkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            if (IsLocallyChangedFile(wkNode, uvcsNode))
            {
                string fullPathString = new string(path);
                updateErrors.Add(new ErrorMessage(fullPathString,
                    CommonLocalization.GetString(
                        CommonLocalization.Name.UnloadItemAlreadyChanged,
                        fullPathString)));

                return;
            }

            // StandardDelete is called whenever the file is not locally changed, including when no
            // workspace node was found at path.
            TreeOperations.StandardDelete(
                path,
                wkChgTree,
                wkTree,
                pathComparison,
                clonedWkNodes);

            // With no uvcs node there is nothing to remove on the uvcs side.
            if (uvcsNode == null)
                return;

            uvcsParentNode.RemoveChildByReference(uvcsNode);
            uvcsNodeFinder.RemoveNode(uvcsNode);
        }

        /// <summary>
        /// A file counts as locally changed only when both nodes exist and their hashes differ. If
        /// either node is missing, the result is false.
        /// </summary>
        static bool IsLocallyChangedFile(TreeNode wkNode, TreeNode uvcsNode)
        {
            return wkNode != null && uvcsNode != null &&
                !wkNode.RevInfo.Hash.Equals(uvcsNode.RevInfo.Hash);
        }

        static bool ExistNode(ReadOnlySpan<char> path, TreeNode tree, StringComparison pathComparison)
        {
            return FindNode.FindNodeForPath(path, tree, pathComparison) != null;
        }

        /// <summary>
        /// Renames the workspace item at path to the first free sibling name
        /// "&lt;name&gt;.private.N", with N counting up from 0, so a new item can take the original
        /// path. The renamed node is given checkin data.
        /// </summary>
        static void MarkAsPrivate(
            ReadOnlySpan<char> path,
            TreeNode wkTree,
            WorkspaceTreeChangedNode chgTree,
            StringComparison pathComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            ReadOnlySpan<char> parentPath = CmPath.GetParent(path);
            ReadOnlySpan<char> name = CmPath.GetName(path);

            TreeNode parentNode = FindNode.FindNodeForPath(
                parentPath, wkTree, pathComparison);

            string newName;
            int counter = 0;
            // The loop tries each counter value until the name is free. For example, for "a.txt"
            // with "a.txt.private.0" already present, the second pass picks "a.txt.private.1".
            do
            {
                newName = string.Concat(name, ".private.", (counter++).ToString());
            } while (parentNode.GetChildByName(newName, pathComparison) != null);

            ReadOnlySpan<char> dstPath = CmPath.Combine(parentPath, newName);

            TreeOperations.Move(
                path,
                dstPath,
                chgTree,
                wkTree,
                pathComparison,
                clonedWkNodes);

            GetOrCreateCheckinItemDataFromNode(
                FindChangedNode.FindNodeForPath(
                    dstPath,
                    chgTree,
                    pathComparison));
        }

        /// <summary>
        /// Moves a node inside the given tree (the uvcs tree at the call site) by reparenting
        /// and/or renaming it. The finder index follows the node to its new parent. Any missing
        /// parent or source throws ISNOT_WK.
        /// </summary>
        static void MoveOnUvcsConnectionWorkspaceTree(
            ReadOnlySpan<char> uvcsRootPath,
            ReadOnlySpan<char> srcPath,
            ReadOnlySpan<char> dstPath,
            TreeNode tree,
            StringComparison pathComparison,
            MountTreeNodeFinder uvcsNodeFinder)
        {
            ReadOnlySpan<char> parentSrcPath = CmPath.GetParent(srcPath);
            TreeNode parentSrcNode = FindNode.FindNodeForPath(
                parentSrcPath, tree, pathComparison);

            if (parentSrcNode == null)
            {
                throw new CmException("ISNOT_WK",
                    new string(GetFullPathFromUvcsPath.For(
                        uvcsRootPath, parentSrcPath)));
            }

            ReadOnlySpan<char> srcName = CmPath.GetName(srcPath);

            TreeNode srcNode = parentSrcNode.GetChildByName(srcName, pathComparison);

            if (srcNode == null)
            {
                throw new CmException("ISNOT_WK",
                    new string(GetFullPathFromUvcsPath.For(
                        uvcsRootPath, srcPath)));
            }

            ReadOnlySpan<char> parentDstPath = CmPath.GetParent(dstPath);

            // When source and destination share a parent path, the node already found is reused
            // instead of being looked up a second time.
            TreeNode parentDstNode = parentSrcPath.Equals(parentDstPath, pathComparison) ?
                parentSrcNode : FindNode.FindNodeForPath(parentDstPath, tree, pathComparison);

            if (parentDstNode == null)
            {
                throw new CmException("ISNOT_WK",
                    new string(GetFullPathFromUvcsPath.For(
                        uvcsRootPath, parentDstPath)));
            }

            ReadOnlySpan<char> dstName = CmPath.GetName(dstPath);

            // The destination name must be free in the connection tree. An existing item other
            // than the source makes the move throw.
            if (parentDstNode.GetChildByName(dstName, pathComparison) is TreeNode existingDstNode &&
                existingDstNode != srcNode)
            {
                throw new CmException("ITEM_EXISTS",
                    new string(GetFullPathFromUvcsPath.For(
                        uvcsRootPath, dstPath)));
            }

            // Reparenting happens only across parents, and the finder is told about the new parent
            // so path lookups follow the node.
            if (parentSrcNode != parentDstNode)
            {
                parentSrcNode.RemoveChildByReference(srcNode);
                parentDstNode.AddChildWithoutChecks(srcNode);
                uvcsNodeFinder.UpdateParent(srcNode, parentDstNode);
            }

            // SequenceEqual compares exactly, so a rename that differs only in letter case is
            // still applied when pathComparison ignores case. In that case the collision check
            // above finds srcNode itself, which is allowed.
            if (srcName.SequenceEqual(dstName))
                return;

            srcNode.Name = new string(dstName);
        }

        /// <summary>
        /// Mirrors a move in the given changed tree (the uvcs changed tree at the call site). Items
        /// without a changed node under their source parent are left alone, because there is no
        /// pending change to carry along.
        /// </summary>
        static void MoveOnUvcsConnectionChangedTree(
            ReadOnlySpan<char> srcPath,
            ReadOnlySpan<char> dstPath,
            WorkspaceTreeChangedNode chgTree,
            TreeNode wkTree,
            StringComparison pathComparison)
        {
            ReadOnlySpan<char> parentSrcPath = CmPath.GetParent(srcPath);
            WorkspaceTreeChangedNode parentSrcMovedNode =
                FindChangedNode.FindNodeForPath(
                    parentSrcPath, chgTree, pathComparison);

            // No changed node exists for the source parent, so nothing under it has a pending
            // change to move.
            if (parentSrcMovedNode == null)
                return;

            ReadOnlySpan<char> srcName = CmPath.GetName(srcPath);

            WorkspaceTreeChangedNode srcChgNode =
                FindChangedNode.GetChildByName(parentSrcMovedNode, srcName, pathComparison);

            if (srcChgNode == null)
                return;

            ReadOnlySpan<char> parentDstPath = CmPath.GetParent(dstPath);
            ReadOnlySpan<char> dstName = CmPath.GetName(dstPath);

            // The rename is applied before reparenting, so the node arrives under its new parent
            // already carrying the destination name.
            if (!srcName.SequenceEqual(dstName))
            {
                srcChgNode.Name = new string(dstName);
            }

            if (parentSrcPath.Equals(parentDstPath, pathComparison))
                return;

            // The destination parent's changed node is taken from the second element returned by
            // TreeOperations.GetNodesFromPath for that path.
            WorkspaceTreeChangedNode dstParentMovedNode =
                TreeOperations.GetNodesFromPath(
                    parentDstPath, wkTree, chgTree, pathComparison).Item2;

            parentSrcMovedNode.RemoveChildByReference(srcChgNode);
            dstParentMovedNode.AddChildWithoutChecks(srcChgNode);
        }

        /// <summary>
        /// Returns the checkin data attached to a changed node, creating and attaching one if the
        /// node has none, so every caller shares the same instance. Existing data is cast to
        /// OutOfDateCheckinItemData, which throws InvalidCastException for any other type.
        /// </summary>
        static OutOfDateCheckinItemData GetOrCreateCheckinItemDataFromNode(
            WorkspaceTreeChangedNode chgNode)
        {
            if (chgNode.CheckinData != null)
            {
                return (OutOfDateCheckinItemData)chgNode.CheckinData;
            }

            OutOfDateCheckinItemData checkinData = new OutOfDateCheckinItemData();
            chgNode.CheckinData = checkinData;

            // A node without revision info gets empty checkin data. Otherwise the data's Type is
            // copied from the node's revision.
            if (chgNode.RevInfo == null)
                return checkinData;

            checkinData.Type = chgNode.RevInfo.Type;
            return checkinData;
        }
    }
}
