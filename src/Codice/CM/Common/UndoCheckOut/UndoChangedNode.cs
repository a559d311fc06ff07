/*
 * Undoes a pending change on one node of a workspace changed tree, restoring both the workspace
 * and the in-memory tree. The workspace is reached through the passed-in update, remove and move
 * interfaces. Undo picks one handler from the node's state flags. Each handler makes its workspace
 * calls and resets the node flags, then calls UndoStructureChanges.FromChgNode so the affected
 * parents are re-evaluated. Full paths are computed through ParentNodeCache before the tree is
 * changed.
 */
using System;

using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.CM.Common.UndoCheckOut
{
    public static class UndoChangedNode
    {
        public static void Undo<T>(
            T chgNode,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink,
            IRemoveWorkspaceNode removeWorkspaceNode,
            IMoveWorkspaceNode moveWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            // Flags are checked in order and the first match wins. A node with none of these flags
            // is left as it is.
            if (chgNode.Normal)
            {
                UndoCo(
                    chgNode,
                    chgTree,
                    parentNodeCache,
                    getWorkspaceXlink,
                    updateWkNodeRevAndFsProt,
                    updateWorkspaceXlink);
                return;
            }

            if (chgNode.Added)
            {
                UndoAdded(
                    chgNode,
                    chgTree,
                    wkPath,
                    parentNodeCache,
                    getWorkspaceXlink,
                    updateWkNodeRevAndFsProt,
                    removeWorkspaceNode);
                return;
            }

            if (chgNode.Deleted)
            {
                UndoDeleted(
                    chgNode,
                    chgTree,
                    parentNodeCache,
                    getWorkspaceXlink,
                    updateWkNodeRevAndFsProt);
                return;
            }

            if (chgNode.Copied)
            {
                UndoCopied(
                    chgNode,
                    chgTree,
                    wkPath,
                    parentNodeCache,
                    getWorkspaceXlink,
                    updateWkNodeRevAndFsProt,
                    removeWorkspaceNode);
                return;
            }

            if (chgNode.MovedDst)
            {
                UndoMoved(
                    chgNode,
                    chgTree,
                    wkPath,
                    parentNodeCache,
                    getWorkspaceXlink,
                    updateWkNodeRevAndFsProt,
                    updateWorkspaceXlink,
                    moveWorkspaceNode);
                return;
            }
        }

        /// <summary>
        /// Reverts a checkout: restores a replaced file-system protection and rewrites the xlink
        /// when there is one. Revision and protection in the workspace are reset only if
        /// IsChangedDirectoryCheckoutNeeded reports the checkout need not remain; otherwise
        /// CheckedOut stays true.
        /// </summary>
        static void UndoCo<T>(
            T chg,
            T chgTree,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (chg.IsReplacedFsProtection)
            {
                chg.ItemFSProtection = chg.ReplacedFsProtection;
                chg.CleanReplacedFsProtection();
            }

            string fullCmPath = GetNodePath.GetFullCmPath(
                chg, parentNodeCache);

            if (chg.Xlinked)
            {
                updateWorkspaceXlink.Update(
                    fullCmPath, chg.Xlink);
            }

            if (!IsChangedDirectoryCheckoutNeeded.IsNeeded(chg))
            {
                updateWkNodeRevAndFsProt.Update(
                    fullCmPath, chg.RevInfo, chg.ItemFSProtection);

                chg.CheckedOut = false;
            }

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache,
                getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        static void UndoAdded<T>(
            T chg,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IRemoveWorkspaceNode removeWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            string fullCmPath = GetNodePath.GetFullCmPath(
                chg, parentNodeCache);

            // Undoing an add deletes the whole subtree. Any child that is not itself added raises
            // CANNOT_UNDO_ADDED with the client path.
            if (!IsAddedStructure(chg))
                throw new CmException("CANNOT_UNDO_ADDED",
                    GetClientFullPath.Get(wkPath, fullCmPath));

            // The workspace node is removed using the path computed above, before the children are
            // cleared from the tree.
            removeWorkspaceNode.ForCmPath(fullCmPath);
            chg.ClearChildren();

            SetWorkspaceChangedNodeToNormal.Set(chg);
            chg.CheckedOut = false;

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache,
                getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        static void UndoDeleted<T>(
            T chg,
            T chgTree,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt)
            where T : WorkspaceTreeChangedNode
        {
            // A deleted node only needs its flags reset; the structure pass then handles its
            // parent.
            SetWorkspaceChangedNodeToNormal.Set(chg);
            chg.CheckedOut = false;

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache,
                getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        static void UndoCopied<T>(
            T chg,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IRemoveWorkspaceNode removeWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            // A copied node that still has children is refused with CANNOT_UNDO_COPIED.
            if (chg.HasChildren)
                throw new CmException("CANNOT_UNDO_COPIED");

            removeWorkspaceNode.ForCmPath(GetNodePath.GetFullCmPath(
                chg, parentNodeCache));

            SetWorkspaceChangedNodeToNormal.Set(chg);
            chg.CheckedOut = false;

            if (chg.IsReplacedFsProtection)
            {
                chg.ItemFSProtection = chg.ReplacedFsProtection;
                chg.CleanReplacedFsProtection();
            }

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache,
                getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        static void UndoMoved<T>(
            T dst,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink,
            IMoveWorkspaceNode moveWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            // src is the node at the move's source location, found through the move reference; it
            // must exist.
            T src = (T)dst.GetMoveReference();
            CmAssert.AssertIsNotNull(src);

            T srcParent;
            parentNodeCache.TryGetParent(src, out srcParent);

            T dstParent;
            parentNodeCache.TryGetParent(dst, out dstParent);

            string srcCmPath = GetNodePath.GetFullCmPath(
                src, parentNodeCache);
            string dstCmPath = GetNodePath.GetFullCmPath(
                dst, parentNodeCache);

            // The node cannot go back under a deleted parent. For example, moving /a/f to /b/f and
            // then deleting /a throws here, reporting /a.
            if (srcParent.Deleted)
                throw new CmException(
                    "CANNOT_UNDO_MOVED",
                    srcCmPath,
                    dstCmPath,
                    CmPath.GetParentStr(srcCmPath.AsSpan()));

            // Runs before the move and before UndoChgMoved, and may clear dst.CheckedOut. That
            // flag decides whether UndoChgMoved puts dst back into the tree.
            UndoRevisionLoadedIfNeeded(dst, dstCmPath,
                updateWkNodeRevAndFsProt, updateWorkspaceXlink);

            moveWorkspaceNode.Move(
                dstCmPath, srcCmPath);

            UndoChgMoved(dst, src, dstParent, srcParent);

            // When both parents are the same node, one structure pass on it is enough.
            if (srcParent != dstParent)
            {
                UndoStructureChanges.FromChgNode(
                    dstParent, parentNodeCache,
                    getWorkspaceXlink,
                    updateWkNodeRevAndFsProt);
            }

            UndoStructureChanges.FromChgNode(
                srcParent, parentNodeCache,
                getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        /// <summary>
        /// Detaches both nodes. dst is reattached under the source parent, renamed to the source
        /// name and set back to normal, only when it is still checked out or has children.
        /// Otherwise both nodes simply leave the tree.
        /// </summary>
        static void UndoChgMoved<T>(
            T dst, T src, T dstParent, T srcParent)
            where T : WorkspaceTreeChangedNode
        {
            dstParent.RemoveChild(dst);
            srcParent.RemoveChild(src);

            if (!dst.CheckedOut && !dst.HasChildren)
                return;

            SetWorkspaceChangedNodeToNormal.Set(dst);
            dst.Name = src.Name;
            srcParent.AddChild(dst);
        }

        static void UndoRevisionLoadedIfNeeded<T>(
            T dst,
            string dstCmPath,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            // Nothing to restore unless dst is checked out or replaced. A directory that still
            // needs its checkout is also skipped.
            if (!dst.CheckedOut && !dst.Replaced)
                return;

            if (dst.IsDirectory() &&
                IsChangedDirectoryCheckoutNeeded.IsNeeded(dst))
                return;

            if (dst.Xlinked)
            {
                updateWorkspaceXlink.Update(
                    dstCmPath, dst.Xlink);
            }

            // A replaced revision and protection take precedence over the current ones. Afterwards
            // the replacement is cleared and the checkout flag reset.
            RevisionInfo revInfo = dst.Replaced
                ? dst.ReplacedRevInfo
                : dst.RevInfo;

            int fsProtection = dst.IsReplacedFsProtection
                ? dst.ReplacedFsProtection
                : dst.ItemFSProtection;

            updateWkNodeRevAndFsProt.Update(
                dstCmPath, revInfo, fsProtection);

            dst.SetAsReplaced(null);
            dst.CheckedOut = false;
        }

        /// <summary>
        /// True only when chg and every descendant are added. For example, an added directory
        /// holding one added file and one loaded file gives false.
        /// </summary>
        static bool IsAddedStructure<T>(T chg)
            where T : ChangedNode
        {
            if (!chg.Added)
                return false;

            if (!chg.HasChildren)
                return true;

            foreach (T child in chg.Children)
            {
                if (!IsAddedStructure(child))
                    return false;
            }

            return true;
        }
    }
}
