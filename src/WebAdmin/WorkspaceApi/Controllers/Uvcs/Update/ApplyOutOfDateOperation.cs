/*
 * Applies upstream changes (moves, deletes, content or protection updates, adds and rebase
 * checkouts) to two pairs of in-memory trees: the cloud workspace tree with its changed-node tree,
 * and the uvcs connection tree with its changed tree. Each public entry point resolves the
 * difference's path through the MergePathResolver and turns it into a full path under
 * uvcsRootPath. It then changes the cloud workspace first and mirrors the change onto the uvcs
 * connection trees. Exceptions are caught per call and appended to updateErrors, keyed by path, so
 * one bad item does not stop the rest. Cloud workspace changed nodes touched here get an
 * OutOfDateCheckinItemData recording type, protection, size, hash and uvcs revision id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    /// <summary>
    /// Stateless; all state lives in the trees, the node finder, the cloned-node set and the error
    /// list passed in by the caller, which this code mutates in place.
    /// </summary>
    public static class ApplyOutOfDateOperation
    {
        /// <summary>
        /// Applies a move. If the destination already holds a different workspace item, that item
        /// is first renamed aside to a private name. The item is then moved in the cloud workspace
        /// and given checkin data, and finally moved in the uvcs tree and the uvcs changed tree.
        /// Because the cloud workspace is changed first, a failure there leaves both uvcs trees
        /// untouched.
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
            // Left empty until the source full path is computed, so the catch block can tell
            // whether it must rebuild a path from moved.SrcPath for the error entry.
            ReadOnlySpan<char> fullPath = ReadOnlySpan<char>.Empty;

            try
            {
                // Source and destination are kept as uvcs-relative paths for the connection trees
                // and are also turned into full paths for the cloud workspace.
                ReadOnlySpan<char> movedSrcPath = uvcsPathResolver.GetMovedSrcPath(moved);
                ReadOnlySpan<char> movedDstPath = uvcsPathResolver.GetMovedDstPath(moved);

                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, movedSrcPath);
                ReadOnlySpan<char> fullMovedDstPath = GetFullPathFromUvcsPath.For(uvcsRootPath, movedDstPath);

                // The private rename is skipped when source and destination compare equal under
                // pathComparison. Example: with OrdinalIgnoreCase, moving "/a" to "/A" finds "/A"
                // as the item itself, so nothing is moved aside. Moving "/a" to "/b" while "/b"
                // exists first renames "/b" to "/b.private.0".
                if (!fullPath.Equals(fullMovedDstPath, pathComparison) &&
                    ExistNode(fullMovedDstPath, wkTree, pathComparison))
                    MarkAsPrivate(
                        fullMovedDstPath, wkTree, wkChgTree, pathComparison, clonedWkNodes);

                // update cloud workspace
                TreeOperations.Move(
                    fullPath, fullMovedDstPath, wkChgTree, wkTree, pathComparison, clonedWkNodes);
                // The return value is discarded; the call only ensures the moved changed node
                // carries OutOfDateCheckinItemData.
                GetOrCreateCheckinItemDataFromNode(
                    FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(
                        fullMovedDstPath, wkChgTree, pathComparison));

                // update uvcs connection
                MoveOnUvcsConnectionWorkspaceTree(
                    uvcsRootPath,
                    movedSrcPath,
                    movedDstPath,
                    uvcsTree,
                    pathComparison,
                    uvcsNodeFinder);

                // Runs after the uvcs tree move. It is passed uvcsTree so that GetNodesFromPath
                // can resolve the destination parent in the changed tree.
                MoveOnUvcsConnectionChangedTree(
                    movedSrcPath,
                    movedDstPath,
                    uvcsChgTree,
                    uvcsTree,
                    pathComparison);
            }
            catch (Exception ex)
            {
                // Error entries prefer the resolved full path. If resolution itself threw, the raw
                // moved.SrcPath is combined with uvcsRootPath instead.
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, moved.SrcPath.AsSpan()) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Removes an item that was deleted upstream. Directories go through UnloadDirectory and
        /// files through UnloadFile. UnloadFile may record an error and keep the item instead of
        /// deleting it.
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
            // Empty until resolution succeeds, so the catch block can fall back to deleted.Path.
            ReadOnlySpan<char> fullPath = ReadOnlySpan<char>.Empty;

            try
            {
                ReadOnlySpan<char> diffPath = uvcsPathResolver.GetDifferencePath(deleted);

                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, diffPath);

                if (deleted.IsDirectory)
                {
                    UnloadDirectory(
                        diffPath,
                        fullPath,
                        wkTree,
                        wkChgTree,
                        uvcsTree,
                        pathComparison,
                        uvcsNodeFinder,
                        clonedWkNodes);

                    // Returns so a directory is never also unloaded as a file.
                    return;
                }

                UnloadFile(
                    diffPath,
                    fullPath,
                    wkTree,
                    wkChgTree,
                    uvcsTree,
                    pathComparison,
                    uvcsNodeFinder,
                    updateErrors,
                    clonedWkNodes);
            }
            catch (Exception ex)
            {
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, deleted.Path.AsSpan()) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Applies a content or protection change. Xlink changes are rejected with
        /// NotSupportedException, which the local catch turns into an error entry. The uvcs
        /// connection is updated only when TryUpdateOnCloudWorkspace returns true.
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
            ReadOnlySpan<char> fullPath = ReadOnlySpan<char>.Empty;

            try
            {
                ReadOnlySpan<char> diffPath = uvcsPathResolver.GetDifferencePath(changed);

                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, diffPath);

                // The check comes after fullPath is set, so the resulting error is reported under
                // the resolved full path.
                if (changed is DiffXlinkChanged)
                    throw new NotSupportedException("Xlinks are not supported on cloud workspaces yet");

                bool bCloudWorkspaceUpdatable = TryUpdateOnCloudWorkspace(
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
                    updateErrors);

                // False means a local change conflict was already recorded, so the uvcs connection
                // keeps its previous revision for this item.
                if (!bCloudWorkspaceUpdatable)
                    return;

                UpdateOnUvcsConnection(
                    uvcsRootPath,
                    diffPath,
                    changed,
                    uvcsTree,
                    uvcsChgTree,
                    pathComparison,
                    uvcsCoBrId,
                    user);
            }
            catch (Exception ex)
            {
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, changed.Path.AsSpan()) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Adds an item that appeared upstream, first to the cloud workspace and then to the uvcs
        /// tree. If the uvcs step throws, the error is recorded but the cloud workspace addition
        /// already made is not undone.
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
            ReadOnlySpan<char> fullPath = ReadOnlySpan<char>.Empty;

            try
            {
                ReadOnlySpan<char> diffPath = uvcsPathResolver.GetDifferencePath(added);

                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, diffPath);

                // DiffXlinkChanged is checked on an added difference as well, so an added xlink is
                // refused like a changed one.
                if (added is DiffXlinkChanged)
                    throw new NotSupportedException("Xlinks are not supported on cloud workspaces yet");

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

                AddOnUvcsConnection(
                    uvcsRootPath,
                    diffPath,
                    added,
                    uvcsTree,
                    pathComparison,
                    uvcsNodeFinder);
            }
            catch (Exception ex)
            {
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, added.Path.AsSpan()) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Resolves a rebase conflict against the uvcs head revision. It finds the item's current
        /// uvcs path by ItemId and, unless workspace content is kept, checks the item out in the
        /// cloud workspace with head-revision checkin data. It then moves the uvcs changed node,
        /// and the uvcs tree node, to the head revision.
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
            ReadOnlySpan<char> fullPath = ReadOnlySpan<char>.Empty;

            try
            {
                // The conflict path may be stale. The node finder is asked for the path where the
                // item with this ItemId lives now, and an empty result means it is not in the
                // connection tree.
                ReadOnlySpan<char> uvcsPath = uvcsNodeFinder.GetValidPathForItem(
                    conflictUvcsPath,
                    uvcsHeadRevInfo.ItemId);

                if (uvcsPath.IsEmpty)
                {
                    // The error is reported under the conflict path, since no valid path exists.
                    fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, conflictUvcsPath.AsSpan());
                    string strFullPath = new string(fullPath);
                    string error = new CmException("ISNOT_WK", strFullPath).Message;
                    updateErrors.Add(new ErrorMessage(strFullPath, error));
                    return;
                }

                fullPath = GetFullPathFromUvcsPath.For(uvcsRootPath, uvcsPath);

                // When workspace content is kept, the cloud workspace is left as it is and only
                // the uvcs side is moved to the head revision.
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
                        out WorkspaceTreeChangedNode reusedNode);

                    // Recording the head revision's size, hash and id makes the checked-out item
                    // point at the uvcs head rather than at its older base.
                    OutOfDateCheckinItemData oodCheckinData = GetOrCreateCheckinItemDataFromNode(reusedNode);
                    oodCheckinData.Size = uvcsHeadRevInfo.Size;
                    oodCheckinData.Hash = uvcsHeadRevInfo.Hash;
                    oodCheckinData.UvcsRevisionId = uvcsHeadRevInfo.Id;
                }

                // Both lookups use the resolved uvcsPath, not the conflict path.
                TreeNode uvcsNode = FindNode.FindNodeForPath(uvcsPath, uvcsTree, pathComparison);

                if (uvcsNode == null)
                {
                    string strFullPath = new string(fullPath);
                    string error = new CmException("ISNOT_WK", strFullPath).Message;
                    updateErrors.Add(new ErrorMessage(strFullPath, error));
                    return;
                }

                WorkspaceTreeChangedNode chgNode = FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(
                        uvcsPath, uvcsChgTree, pathComparison);

                chgNode.UpdateRevisionInfo(uvcsHeadRevInfo);

                // A move destination mirrors its revision info onto its move reference, so both
                // ends of the move stay on the same revision.
                if (chgNode.MovedDst)
                    chgNode.GetMoveReference().UpdateRevisionInfo(uvcsHeadRevInfo);

                // Checked-out items get a checkout revision derived from the head on uvcsCoBrId;
                // other items take the head revision as is.
                uvcsNode.RevInfo = chgNode.CheckedOut ?
                    TreeOperations.CheckoutRevision(
                        uvcsHeadRevInfo,
                        uvcsCoBrId,
                        user) :
                    uvcsHeadRevInfo;
            }
            catch (Exception ex)
            {
                // Errors fall back to the conflict path when no full path was resolved.
                updateErrors.Add(new ErrorMessage(
                    new string(fullPath.IsEmpty ?
                        GetFullPathFromUvcsPath.For(uvcsRootPath, conflictUvcsPath.AsSpan()) : fullPath),
                    ex.Message));
            }
        }

        /// <summary>
        /// Adds an upstream item to the cloud workspace. An existing node at the path is reused
        /// when it matches the added item in kind and, for files, in hash; otherwise it is renamed
        /// aside first. The new or reused changed node then receives checkin data.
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
            TreeNode wkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            if (wkNode != null)
            {
                // A reused node is kept in place, so matching local content is not replaced by a
                // fresh add.
                if (CanReusePrivateForAdded(wkNode, added))
                {
                    // ItemFSProtection -1, or a value equal to the node's, leaves the reused node
                    // untouched with no checkout. Any other value checks the node out so the new
                    // protection can be recorded.
                    if (added.ItemFSProtection == -1 ||
                        added.ItemFSProtection == wkNode.ItemFSProtection)
                        return;

                    TreeOperations.TryCheckout(
                        path,
                        wkCoBrId,
                        user,
                        chgTree,
                        wkTree,
                        pathComparison,
                        clonedWkNodes,
                        out WorkspaceTreeChangedNode wkChgNode);

                    OutOfDateCheckinItemData chgNodeCheckinData1 = GetOrCreateCheckinItemDataFromNode(wkChgNode);
                    chgNodeCheckinData1.ItemFSProtection = added.ItemFSProtection;

                    // Directories carry no size or hash, so only protection is recorded for them.
                    if (added.IsDirectory)
                        return;

                    // Size and hash come from the checked-out node itself, since its hash already
                    // matched the added revision. No UvcsRevisionId is set on this path.
                    chgNodeCheckinData1.Size = wkChgNode.RevInfo.Size;
                    chgNodeCheckinData1.Hash = wkChgNode.RevInfo.Hash;
                    return;
                }

                // When the kinds differ or the file hashes differ, the existing node is moved to
                // name.private.N and execution falls through to add a fresh node at the path.
                MarkAsPrivate(path, wkTree, chgTree, pathComparison, clonedWkNodes);
            }

            // The new node's type and protection come from the difference. The added-item id
            // sequence and the checkout branch wkCoBrId are passed along for the new entry.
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

            // The changed node is looked up again by path because TreeOperations.Add returns
            // nothing.
            OutOfDateCheckinItemData chgNodeCheckinData2 = GetOrCreateCheckinItemDataFromNode(
                    FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(
                        path, chgTree, pathComparison));

            chgNodeCheckinData2.ItemFSProtection = added.ItemFSProtection;

            if (added.IsDirectory)
                return;

            // Unlike the reuse path, a fresh add records the upstream revision id together with
            // its size and hash.
            chgNodeCheckinData2.Size = added.RevInfo.Size;
            chgNodeCheckinData2.Hash = added.RevInfo.Hash;
            chgNodeCheckinData2.UvcsRevisionId = added.RevInfo.Id;
        }

        /// <summary>
        /// Inserts the added item into the uvcs connection tree; the parameter named wkTree
        /// receives the uvcs tree from Add. It throws ISNOT_WK when the parent is missing and
        /// ITEM_EXISTS when the name is taken, and only then adds without checks.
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

            if (parentNode == null)
            {
                throw new CmException(
                    "ISNOT_WK",
                    new string(GetFullPathFromUvcsPath.For(uvcsRootPath, parentPath)));
            }

            ReadOnlySpan<char> itemName = CmPath.GetName(path);

            if (parentNode.GetChildByName(itemName, pathComparison) != null)
            {
                throw new CmException(
                    "ITEM_EXISTS",
                    new string(GetFullPathFromUvcsPath.For(uvcsRootPath, path)));
            }

            // The new node takes the upstream revision info and protection directly, with no
            // checkout, since it is unchanged relative to the connection.
            TreeNode item = new TreeNode(
                new string(itemName), added.RevInfo, added.ItemFSProtection);

            parentNode.AddChildWithoutChecks(item);

            // Registers the node with the finder so later finder lookups see the same tree as the
            // parent node does.
            uvcsNodeFinder.AddNode(item, parentNode);
        }

        /// <summary>
        /// A directory matches any directory. A file matches only a file with an equal hash, so
        /// "a.txt" with a different local hash is not reused.
        /// </summary>
        static bool CanReusePrivateForAdded(TreeNode wkNode, Difference added)
        {
            if (wkNode.IsDirectory() != added.IsDirectory)
                return false;

            return added.IsDirectory || added.RevInfo.Hash.Equals(wkNode.RevInfo.Hash);
        }

        /// <summary>
        /// Mirrors a change onto the uvcs connection; wktree and chgTree receive the uvcs tree and
        /// the uvcs changed tree. Protection is written to the tree node and, when present, to the
        /// changed node. Content changes apply only to files.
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
            TreeNode wkNode = FindNode.FindNodeForPath(path, wktree, pathComparison);

            if (wkNode == null)
            {
                throw new CmException(
                    "ISNOT_WK",
                    new string(GetFullPathFromUvcsPath.For(uvcsRootPath, path)));
            }

            WorkspaceTreeChangedNode changedNode = FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(
                path, chgTree, pathComparison);

            // Protection is applied before the content early return, so a directory or a
            // protection-only change still gets it.
            if (changed.IsItemFSProtectionChanged)
            {
                wkNode.ItemFSProtection = changed.ItemFSProtection;

                if (changedNode != null)
                    changedNode.ItemFSProtection = changed.ItemFSProtection;
            }

            if (!changed.IsContentChanged || changed.IsDirectory)
                return;

            // An item with no changed node is unmodified in the connection, so it simply takes the
            // new revision.
            if (changedNode == null)
            {
                wkNode.RevInfo = changed.RevInfo;
                return;
            }

            changedNode.UpdateRevisionInfo(changed.RevInfo);

            // As in RebaseCheckout, a move destination passes the new revision on to its move
            // reference.
            if (changedNode.MovedDst)
                changedNode.GetMoveReference().UpdateRevisionInfo(changed.RevInfo);

            // Checked-out items get a checkout revision on uvcsCoBrId; others take the upstream
            // revision.
            wkNode.RevInfo = changedNode.CheckedOut ?
                TreeOperations.CheckoutRevision(
                    changed.RevInfo,
                    uvcsCoBrId,
                    user) :
                changed.RevInfo;
        }

        /// <summary>
        /// Returns false only when a file's content change would overwrite a local change,
        /// recording ItemAlreadyChanged. A missing node, or one whose kind differs, is re-added;
        /// the differing one is first moved aside as private. Items already matching upstream are
        /// left alone. Otherwise the node is checked out and given new checkin data.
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
            TreeNode wkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            // Example: a local file where upstream now has a directory is renamed to
            // "name.private.0", and the directory is then added in its place.
            if (wkNode != null && wkNode.IsDirectory() != changed.IsDirectory)
            {
                MarkAsPrivate(path, wkTree, wkChgTree, pathComparison, clonedWkNodes);

                wkNode = null;
            }

            if (wkNode == null)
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

                OutOfDateCheckinItemData chNodeCheckinData1 = GetOrCreateCheckinItemDataFromNode(
                    FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(
                        path, wkChgTree, pathComparison));

                chNodeCheckinData1.ItemFSProtection = changed.ItemFSProtection;

                if (changed.IsDirectory)
                    return true;

                chNodeCheckinData1.Size = changed.RevInfo.Size;
                chNodeCheckinData1.Hash = changed.RevInfo.Hash;
                chNodeCheckinData1.UvcsRevisionId = changed.RevInfo.Id;

                return true;
            }

            // Returns true without a checkout when protection and hash already match, so no
            // changed node is created for items that are already current.
            if (!IsCloudWorkspaceUpdateNeeded(changed, wkNode))
                return true;

            // The uvcs node's hash is the last version the connection knows. If the workspace hash
            // differs from it, the workspace was edited since, and the upstream content is not
            // applied.
            if (changed.IsContentChanged && !changed.IsDirectory)
            {
                // prevent overwriting locally changed workspace items
                TreeNode uvcsNode = FindNode.FindNodeForPath(path, uvcsTree, pathComparison);

                if (uvcsNode != null &&
                    !uvcsNode.RevInfo.Hash.Equals(wkNode.RevInfo.Hash))
                {
                    string pathStr = new string(path);
                    string error = CommonLocalization.GetString(
                        CommonLocalization.Name.ItemAlreadyChanged, pathStr);

                    updateErrors.Add(new ErrorMessage(pathStr, error));
                    return false;
                }
            }

            // Checkout happens only after the conflict check, so a rejected item gains no changed
            // node.
            TreeOperations.TryCheckout(
                path,
                wkCoBrId,
                user,
                wkChgTree,
                wkTree,
                pathComparison,
                clonedWkNodes,
                out WorkspaceTreeChangedNode chgNode);

            // Fetched again after TryCheckout, so the protection write lands on whatever node the
            // tree holds at the path after checkout.
            wkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);
            OutOfDateCheckinItemData chgNodeCheckinData2 = GetOrCreateCheckinItemDataFromNode(chgNode);

            if (changed.IsItemFSProtectionChanged)
            {
                chgNodeCheckinData2.ItemFSProtection = changed.ItemFSProtection;
                wkNode.ItemFSProtection = changed.ItemFSProtection;
            }

            if (changed.IsDirectory)
                return true;

            // For a protection-only change, size and hash come from the checked-out node's own
            // revision, and the revision id is left unset.
            if (!changed.IsContentChanged)
            {
                chgNodeCheckinData2.Hash = chgNode.RevInfo.Hash;
                chgNodeCheckinData2.Size = chgNode.RevInfo.Size;
                return true;
            }

            chgNodeCheckinData2.Hash = changed.RevInfo.Hash;
            chgNodeCheckinData2.Size = changed.RevInfo.Size;
            chgNodeCheckinData2.UvcsRevisionId = changed.RevInfo.Id;
            return true;
        }

        /// <summary>
        /// An update is needed when the protection flag is set and the value differs, or when a
        /// file's content changed to a different hash. Example: flag set but equal protection,
        /// content unchanged, gives false.
        /// </summary>
        static bool IsCloudWorkspaceUpdateNeeded(
            Difference changed,
            TreeNode wkNode)
        {
            if (changed.IsItemFSProtectionChanged &&
                changed.ItemFSProtection != wkNode.ItemFSProtection)
                return true;

            // Directories never need a content update here.
            if (!changed.IsContentChanged || changed.IsDirectory)
                return false;
            return !changed.RevInfo.Hash.Equals(wkNode.RevInfo.Hash);
        }

        /// <summary>
        /// Unloads a deleted directory. The parent is resolved from the uvcs path while the name
        /// comes from the full path, since both end in the same segment.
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
            ReadOnlySpan<char> parentPath = CmPath.GetParent(uvcsPath);
            ReadOnlySpan<char> itemName = CmPath.GetName(path);

            TreeNode uvcsParentNode = FindNode.FindNodeForPath(parentPath, uvcsTree, pathComparison);
            TreeNode uvcsItemNode = uvcsParentNode == null ?
                null : uvcsParentNode.GetChildByName(itemName, pathComparison);

            // A connection directory that still has children keeps both trees untouched. Example:
            // deleting "/d" while "/d/f" remains in the uvcs tree leaves "/d" in place for now.
            if (uvcsItemNode != null && uvcsItemNode.HasChildren)
                return;

            // The workspace node may already be missing here. A workspace directory is deleted only
            // when it is empty. The connection node is removed either way.
            TreeNode wkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            if (wkNode != null && !wkNode.HasChildren)
                TreeOperations.StandardDelete(
                    path, wkChgTree, wkTree, pathComparison, clonedWkNodes);

            if (uvcsItemNode == null)
                return;

            // Removing the node from the tree and from the finder keeps later finder lookups in
            // step with the tree.
            uvcsParentNode.RemoveChildByReference(uvcsItemNode);

            uvcsNodeFinder.RemoveNode(uvcsItemNode);
        }

        /// <summary>
        /// Unloads a deleted file. It deletes the file from the cloud workspace and then removes it
        /// from the uvcs tree, unless the workspace copy differs from the connection's, in which
        /// case it records UnloadItemAlreadyChanged and keeps both.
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
            ReadOnlySpan<char> parentPath = CmPath.GetParent(uvcsPath);
            ReadOnlySpan<char> itemName = CmPath.GetName(path);

            TreeNode uvcsParentNode = FindNode.FindNodeForPath(parentPath, uvcsTree, pathComparison);
            TreeNode uvcsItemNode = uvcsParentNode == null ?
                null : uvcsParentNode.GetChildByName(itemName, pathComparison);

            TreeNode wkNode = FindNode.FindNodeForPath(path, wkTree, pathComparison);

            if (IsLocallyChangedFile(wkNode, uvcsItemNode))
            {
                string pathStr = new string(path);
                string error = CommonLocalization.GetString(
                    CommonLocalization.Name.UnloadItemAlreadyChanged, pathStr);

                updateErrors.Add(new ErrorMessage(pathStr, error));
                return;
            }

            // Reached when either node is missing or the hashes match.
            TreeOperations.StandardDelete(
                path, wkChgTree, wkTree, pathComparison, clonedWkNodes);

            if (uvcsItemNode == null)
                return;

            uvcsParentNode.RemoveChildByReference(uvcsItemNode);

            uvcsNodeFinder.RemoveNode(uvcsItemNode);
        }

        /// <summary>
        /// Returns false when either node is missing, so a missing side never blocks the unload.
        /// </summary>
        static bool IsLocallyChangedFile(
            TreeNode wkNode, TreeNode uvcsNode)
        {
            return wkNode != null &&
                uvcsNode != null &&
                !wkNode.RevInfo.Hash.Equals(uvcsNode.RevInfo.Hash);
        }

        static bool ExistNode(
            ReadOnlySpan<char> path,
            TreeNode tree,
            StringComparison pathComparison)
        {
            return FindNode.FindNodeForPath(path, tree, pathComparison) != null;
        }

        /// <summary>
        /// Moves an existing workspace item aside to "name.private.N" under the same parent, using
        /// the first N from 0 whose name is free. Example: with "a.txt.private.0" taken, "a.txt"
        /// becomes "a.txt.private.1". The parent is dereferenced without a null check, so it is
        /// expected to exist.
        /// </summary>
        static void MarkAsPrivate(
            ReadOnlySpan<char> path,
            TreeNode wkTree,
            WorkspaceTreeChangedNode chgTree,
            StringComparison pathComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            ReadOnlySpan<char> parent = CmPath.GetParent(path);
            ReadOnlySpan<char> itemName = CmPath.GetName(path);

            TreeNode wkParentNode = FindNode.FindNodeForPath(parent, wkTree, pathComparison);

            string newItemName;
            int index = 0;

            do
            {
                // The postfix increment makes the first candidate use 0 and each retry the next
                // integer.
                newItemName = string.Concat(
                    itemName, ".private.".AsSpan(), (index++).ToString().AsSpan());
            }
            while (wkParentNode.GetChildByName(newItemName, pathComparison) != null);

            ReadOnlySpan<char> privatePath = CmPath.Combine(parent, newItemName.AsSpan()).AsSpan();

            TreeOperations.Move(path, privatePath, chgTree, wkTree, pathComparison, clonedWkNodes);
            // Attaches checkin data to the renamed changed node so the move is carried into the
            // out-of-date checkin.
            GetOrCreateCheckinItemDataFromNode(
                FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(privatePath, chgTree, pathComparison));
        }

        /// <summary>
        /// Moves or renames a node in the uvcs connection tree. The source parent, the item and the
        /// destination parent must all exist, each failing with ISNOT_WK naming the missing path.
        /// Reparenting happens only across directories, and the finder is told about the new
        /// parent.
        /// </summary>
        static void MoveOnUvcsConnectionWorkspaceTree(
            ReadOnlySpan<char> uvcsRootPath,
            ReadOnlySpan<char> srcPath,
            ReadOnlySpan<char> dstPath,
            TreeNode tree,
            StringComparison pathComparison,
            MountTreeNodeFinder uvcsNodeFinder)
        {
            ReadOnlySpan<char> srcParentPath = CmPath.GetParent(srcPath);

            TreeNode srcParentNode = FindNode.FindNodeForPath(srcParentPath, tree, pathComparison);

            if (srcParentNode == null)
            {
                throw new CmException(
                    "ISNOT_WK",
                    GetFullPathFromUvcsPath.For(uvcsRootPath, srcParentPath).ToString());
            }

            ReadOnlySpan<char> itemName = CmPath.GetName(srcPath);

            TreeNode itemNode = srcParentNode.GetChildByName(itemName, pathComparison);

            if (itemNode == null)
            {
                throw new CmException(
                    "ISNOT_WK",
                    GetFullPathFromUvcsPath.For(uvcsRootPath, srcPath).ToString());
            }

            ReadOnlySpan<char> dstParentPath = CmPath.GetParent(dstPath);
            // When the parents compare equal, the already-found node is reused, which makes a
            // same-directory rename a pure name change.
            TreeNode dstParentNode = dstParentPath.Equals(srcParentPath, pathComparison) ?
                srcParentNode : FindNode.FindNodeForPath(dstParentPath, tree, pathComparison);

            if (dstParentNode == null)
            {
                throw new CmException(
                    "ISNOT_WK",
                    GetFullPathFromUvcsPath.For(uvcsRootPath, dstParentPath).ToString());
            }

            ReadOnlySpan<char> dstItemName = CmPath.GetName(dstPath);

            // An occupied destination fails with ITEM_EXISTS instead of replacing the existing
            // child. The item itself does not occupy it (a rename that changes only case).
            if (dstParentNode.GetChildByName(dstItemName, pathComparison) is TreeNode dstItemNode &&
                dstItemNode != itemNode)
            {
                throw new CmException(
                    "ITEM_EXISTS",
                    GetFullPathFromUvcsPath.For(uvcsRootPath, dstPath).ToString());
            }

            // Reparenting uses reference comparison, so a same-parent move skips the remove and
            // add.
            if (srcParentNode != dstParentNode)
            {
                srcParentNode.RemoveChildByReference(itemNode);
                dstParentNode.AddChildWithoutChecks(itemNode);

                uvcsNodeFinder.UpdateParent(itemNode, dstParentNode);
            }

            // Names are compared ordinally, so a case-only rename such as "a" to "A" still updates
            // the name even when pathComparison ignores case.
            if (itemName.SequenceEqual(dstItemName)) return;

            itemNode.Name = new string(dstItemName);
        }

        /// <summary>
        /// Mirrors a move onto the uvcs changed tree. That tree holds only changed items, so a
        /// missing source parent or item means nothing needs moving and the method returns quietly.
        /// The rename is applied before any reparenting.
        /// </summary>
        static void MoveOnUvcsConnectionChangedTree(
            ReadOnlySpan<char> srcPath,
            ReadOnlySpan<char> dstPath,
            WorkspaceTreeChangedNode chgTree,
            TreeNode wkTree,
            StringComparison pathComparison)
        {
            ReadOnlySpan<char> srcParentPath = CmPath.GetParent(srcPath);

            WorkspaceTreeChangedNode srcParentNode = FindChangedNode.FindNodeForPath<WorkspaceTreeChangedNode>(
                srcParentPath, chgTree, pathComparison);

            if (srcParentNode == null)
                return;

            ReadOnlySpan<char> itemName = CmPath.GetName(srcPath);

            WorkspaceTreeChangedNode itemNode = FindChangedNode.GetChildByName(
                srcParentNode, itemName, pathComparison);

            if (itemNode == null)
                return;

            ReadOnlySpan<char> dstParentPath = CmPath.GetParent(dstPath);
            ReadOnlySpan<char> dstItemName = CmPath.GetName(dstPath);

            if (!itemName.SequenceEqual(dstItemName))
                itemNode.Name = new string(dstItemName);

            if (dstParentPath.Equals(srcParentPath, pathComparison))
                return;

            (TreeNode, WorkspaceTreeChangedNode) result = TreeOperations.GetNodesFromPath(
                dstParentPath,
                wkTree,
                chgTree,
                pathComparison,
                null);
            WorkspaceTreeChangedNode dstParentNode = result.Item2;

            // The node keeps its identity when reparented, so any checkin data or move reference
            // on it moves with it.
            srcParentNode.RemoveChildByReference(itemNode);
            dstParentNode.AddChildWithoutChecks(itemNode);
        }

        /// <summary>
        /// Returns the node's checkin data, creating and attaching one if absent. Existing data is
        /// cast to OutOfDateCheckinItemData, so any other type there throws InvalidCastException. A
        /// new instance copies the node's item type when RevInfo is present and otherwise leaves
        /// the type unset.
        /// </summary>
        static OutOfDateCheckinItemData GetOrCreateCheckinItemDataFromNode(
            WorkspaceTreeChangedNode chgNode)
        {
            if (chgNode.CheckinData != null)
                return (OutOfDateCheckinItemData)chgNode.CheckinData;

            OutOfDateCheckinItemData oodCheckinData = new OutOfDateCheckinItemData();

            chgNode.CheckinData = oodCheckinData;

            if (chgNode.RevInfo == null)
                return oodCheckinData;

            oodCheckinData.Type = chgNode.RevInfo.Type;
            return oodCheckinData;
        }
    }
}
