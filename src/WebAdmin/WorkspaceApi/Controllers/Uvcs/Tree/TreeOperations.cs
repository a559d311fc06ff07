/*
 * Applies local edits (add, checkout, delete and move) to two parallel trees: the workspace tree
 * of TreeNode and the changed tree of WorkspaceTreeChangedNode, which records statuses. Paths are
 * walked segment by segment from '/', and every workspace node visited gets a mirrored changed
 * node, which is created on demand if missing. When a clonedWkNodes set is passed, each workspace
 * node on the walked path is shallow-cloned and swapped into its parent before use. Added items
 * get local revisions with -1 ids and an item id from AddedItemIdSequence, and checkouts clone the
 * revision onto the checkout branch.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree
{
    public static class TreeOperations
    {
        /// <summary>
        /// LocalRevisionId, LocalChangesetId and InvalidId all equal -1; AddNode and
        /// CheckoutRevision stamp them on revisions created locally.
        /// </summary>
        const long LocalRevisionId = -1;
        const long LocalChangesetId = -1;
        const long InvalidId = -1;
        /// <summary>
        /// Used for directories that AddMissingDirectories creates implicitly, since no protection
        /// is given for them.
        /// </summary>
        const int NoItemFsProtection = -1;

        /// <summary>
        /// Copy-on-write step: a null set disables cloning, and a node already in the set is a
        /// clone made earlier, so it is returned as is. Otherwise a shallow clone replaces the
        /// original under parentWkNode and adopts the original's children, which stay shared until
        /// they are visited in turn.
        /// </summary>
        public static TreeNode GetClonedWorkspaceNode(
            TreeNode wkNode,
            TreeNode parentWkNode,
            HashSet<TreeNode> clonedWkNodes)
        {
            if (clonedWkNodes == null || clonedWkNodes.Contains(wkNode))
                return wkNode;

            TreeNode result = CloneTree.ShallowCloneNode(wkNode);
            // The clone is recorded rather than the original, which is what makes a second visit
            // return it unchanged.
            clonedWkNodes.Add(result);

            if (parentWkNode != null)
            {
                parentWkNode.RemoveChildByReference(wkNode);
                parentWkNode.AddChildWithoutChecks(result);
            }

            if (!wkNode.HasChildren)
                return result;

            foreach (TreeNode child in wkNode.Children)
                result.AddChildWithoutChecks(child);

            return result;
        }

        public static void Add(
            RepId repId,
            ReadOnlySpan<char> path,
            EnumRevisionType revType,
            int itemFsProtection,
            long coBrId,
            SEID user,
            AddedItemIdSequence addedItemIdSequence,
            WorkspaceTreeChangedNode chgTree,
            TreeNode wkTree,
            StringComparison nameComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            // The parent is resolved first; if any segment of it is missing, the whole chain is
            // created as Added, checked-out directories before the item itself is added.
            ReadOnlySpan<char> srcParent = CmPath.GetParent(path);
            (TreeNode parentWkNode, WorkspaceTreeChangedNode parentChgNode) =
                GetNodesFromPath(srcParent, wkTree, chgTree, nameComparison, clonedWkNodes);

            if (parentWkNode == null)
                (parentWkNode, parentChgNode) = AddMissingDirectories(repId,
                    srcParent,
                    coBrId,
                    user,
                    addedItemIdSequence,
                    wkTree,
                    chgTree,
                    nameComparison,
                    clonedWkNodes);

            AddNode(repId,
                CmPath.GetName(path),
                revType,
                itemFsProtection,
                coBrId,
                user,
                addedItemIdSequence,
                parentWkNode,
                parentChgNode);
        }

        /// <summary>
        /// Returns false when the path is not found (chgNode is null) or the item is already
        /// checked out; otherwise it swaps in a checkout revision on the workspace node and flags
        /// the changed node.
        /// </summary>
        public static bool TryCheckout(
            ReadOnlySpan<char> path,
            long coBrId,
            SEID user,
            WorkspaceTreeChangedNode chgTree,
            TreeNode wkTree,
            StringComparison nameComparison,
            HashSet<TreeNode> clonedWkNodes,
            out WorkspaceTreeChangedNode chgNode)
        {
            (TreeNode wkNode, chgNode) =
                GetNodesFromPath(path, wkTree, chgTree, nameComparison, clonedWkNodes);

            if (chgNode == null)
                return false;

            if (chgNode.CheckedOut)
                return false;

            wkNode.RevInfo = CheckoutRevision(wkNode.RevInfo, coBrId, user);
            chgNode.CheckedOut = true;
            return true;
        }

        /// <summary>
        /// The two deletes differ only in how the changed tree is marked:
        /// SetAsDeletedForPartialWorkspace versus WorkspaceChangedNodeDeleter.
        /// </summary>
        public static void PartialDelete(
            ReadOnlySpan<char> path, WorkspaceTreeChangedNode chgTree, TreeNode wkTree,
            StringComparison stringComparison, HashSet<TreeNode> clonedWkNodes)
        {
            Delete(path, chgTree, wkTree, stringComparison, clonedWkNodes, true);
        }

        public static void StandardDelete(
            ReadOnlySpan<char> path, WorkspaceTreeChangedNode chgTree, TreeNode wkTree,
            StringComparison stringComparison, HashSet<TreeNode> clonedWkNodes)
        {
            Delete(path, chgTree, wkTree, stringComparison, clonedWkNodes, false);
        }

        public static void Move(
            ReadOnlySpan<char> srcPath,
            ReadOnlySpan<char> dstPath,
            WorkspaceTreeChangedNode chgTree,
            TreeNode wkTree,
            StringComparison stringComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            // Moving onto the same path does nothing; the comparison is exact per character, so a
            // case-only rename still goes ahead.
            if (srcPath.SequenceEqual(dstPath))
                return;

            ReadOnlySpan<char> srcParent = CmPath.GetParent(srcPath);
            (TreeNode srcParentWkNode, WorkspaceTreeChangedNode srcParentChgNode) =
                GetNodesFromPath(srcParent, wkTree, chgTree, stringComparison, clonedWkNodes);
            CmAssert.CheckNull(srcParentWkNode, "The move source wasn't found");

            ReadOnlySpan<char> srcName = CmPath.GetName(srcPath);
            (TreeNode srcWkNode, WorkspaceTreeChangedNode srcChgNode) =
                GetChildNodesFromName(srcName, srcParentWkNode, srcParentChgNode, stringComparison, clonedWkNodes);
            CmAssert.CheckNull(srcWkNode, "The item to move wasn't found");

            ReadOnlySpan<char> dstParent = CmPath.GetParent(dstPath);
            (TreeNode dstParentWkNode, WorkspaceTreeChangedNode dstParentChgNode) =
                GetNodesFromPath(dstParent, wkTree, chgTree, stringComparison, clonedWkNodes);
            CmAssert.CheckNull(dstParentWkNode, "The move destination wasn't found");

            ReadOnlySpan<char> dstName = CmPath.GetName(dstPath);
            TreeNode dstWkNode = dstParentWkNode.GetChildByName(dstName, stringComparison);
            // The destination may resolve to the source node itself, as in a case-only rename
            // under a case-insensitive comparison; only a different node counts as a conflict.
            CmAssert.AssertIsNull(
                ReferenceEquals(dstWkNode, srcWkNode) ? null : dstWkNode,
                "The destination path is already in use");

            if (!dstName.SequenceEqual(srcName))
                srcWkNode.Name = dstName.ToString();

            // The workspace tree is updated the same way in every case; the branches below differ
            // only in how the changed tree records the move.
            if (!ReferenceEquals(srcParentWkNode, dstParentWkNode))
            {
                srcParentWkNode.RemoveChildByReference(srcWkNode);
                dstParentWkNode.AddChildWithoutChecks(srcWkNode);
            }

            // An added or simply copied item has no original location to keep, so its changed node
            // is just renamed and reparented.
            if (srcChgNode.Added || srcChgNode.SimpleCopied)
            {
                if (!dstName.SequenceEqual(srcName))
                    srcChgNode.Name = dstName.ToString();

                if (ReferenceEquals(srcParentChgNode, dstParentChgNode))
                    return;

                srcParentChgNode.RemoveChildByReference(srcChgNode);
                dstParentChgNode.AddChildWithoutChecks(srcChgNode);
                return;
            }

            // First move of a tracked item: a new MovedSrc node stays under the old parent with
            // the pre-replacement revision and protection, while the existing node becomes
            // MovedDst and travels to the destination, and each one references the other.
            if (!srcChgNode.MovedDst)
            {
                //por si el origen está marcado como checkedout y luego nos lo llevamos a cabo otro sitio
                //hacemos una copia del nodo que marca que no está checkedout
                WorkspaceTreeChangedNode toAddOwNode = new WorkspaceTreeChangedNode(
                    srcChgNode.Name,
                    srcChgNode.Replaced ? srcChgNode.ReplacedRevInfo : srcChgNode.RevInfo,
                    TreeNodeStatus.MovedSrc)
                {
                    ItemFSProtection = srcChgNode.IsReplacedFsProtection ? srcChgNode.ReplacedFsProtection : srcChgNode.ItemFSProtection,
                };

                // This is an alias of srcChgNode, not a copy, so the moved node keeps its checkout
                // flag and children.
                var srcMvChgNode = srcChgNode;
                srcMvChgNode.Status = TreeNodeStatus.MovedDst;
                if (!dstName.SequenceEqual(srcName))
                    srcMvChgNode.Name = dstName.ToString();
                toAddOwNode.SetMoveReference(srcMvChgNode);
                srcMvChgNode.SetMoveReference(toAddOwNode);
                srcParentChgNode.AddChildWithoutChecks(toAddOwNode);

                if (ReferenceEquals(srcParentChgNode, dstParentChgNode))
                    return;

                srcParentChgNode.RemoveChildByReference(srcMvChgNode);
                dstParentChgNode.AddChildWithoutChecks(srcMvChgNode);
                return;
            }

            // The item is already a move destination, and its linked MovedSrc node marks where it
            // originally lived.
            WorkspaceTreeChangedNode moveSrcChgNode =
                (WorkspaceTreeChangedNode)srcChgNode.GetMoveReference();

            // Unless the item returns under its original name into the parent that still holds its
            // MovedSrc node, it is only renamed and reparented, and the existing move link is
            // kept.
            if (!dstName.SequenceEqual(moveSrcChgNode.Name.AsSpan())
                || FindChangedNode.GetChildByReference(dstParentChgNode, moveSrcChgNode) == null)
            {
                //when the same node is moved twice (for example, a rename of the destination in the GUI)
                if (!dstName.SequenceEqual(srcName))
                    srcChgNode.Name = dstName.ToString();

                if (ReferenceEquals(srcParentChgNode, dstParentChgNode))
                    return;

                srcParentChgNode.RemoveChildByReference(srcChgNode);
                dstParentChgNode.AddChildWithoutChecks(srcChgNode);
                return;
            }

            // The move is being undone, so the MovedSrc placeholder is dropped.
            dstParentChgNode.RemoveChild(moveSrcChgNode);

            // With no checkout, children or replacement left, the changed node records nothing and
            // is removed entirely.
            if (!srcChgNode.CheckedOut && !srcChgNode.HasChildren && !srcChgNode.Replaced)
            {
                srcParentChgNode.RemoveChild(srcChgNode);
                return;
            }

            // Otherwise it reverts to Normal, or to Copied when replaced, and loses its move link
            // before being renamed and reparented like the other branches.
            srcChgNode.Status = srcChgNode.Replaced ? TreeNodeStatus.Copied : TreeNodeStatus.Normal;
            srcChgNode.SetMoveReference(null);

            if (!dstName.SequenceEqual(srcName))
                srcChgNode.Name = dstName.ToString();

            if (ReferenceEquals(srcParentChgNode, dstParentChgNode))
                return;

            srcParentChgNode.RemoveChildByReference(srcChgNode);
            dstParentChgNode.AddChildWithoutChecks(srcChgNode);
        }

        /// <summary>
        /// Example: revision 42 checked out onto branch 9 yields a clone with Id -1, ParentId 42,
        /// BranchId 9, Changeset -1 and the given owner; the input revInfo is left unmodified.
        /// </summary>
        internal static RevisionInfo CheckoutRevision(
            RevisionInfo revInfo,
            long coBrId,
            SEID user)
        {
            RevisionInfo result = RevisionInfoCloner.CloneRevision(revInfo);
            result.Id = LocalRevisionId;
            result.ParentId = revInfo.Id;
            result.BranchId = coBrId;
            result.Changeset = LocalChangesetId;
            result.Owner = user;
            return result;
        }

        internal static (TreeNode, WorkspaceTreeChangedNode) GetNodesFromPath(
            ReadOnlySpan<char> path,
            TreeNode wkTree,
            WorkspaceTreeChangedNode chgTree,
            StringComparison stringComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            // The path "/" maps directly to both tree roots.
            if (path.Length == 1 && path[0] == '/')
                return (wkTree, chgTree);

            TreeNode wkNode = wkTree;
            WorkspaceTreeChangedNode chgNode = chgTree;

            foreach (Range range in Codice.Utils.MemoryExtensions.Split(path, '/'))
            {
                // A range ending at index 0 is the empty segment before the leading '/', so it is
                // skipped.
                if (range.End.Value == 0)
                    continue;

                (int offset, int length) = range.GetOffsetAndLength(path.Length);

                (wkNode, chgNode) = GetChildNodesFromName(
                    path.Slice(offset, length),
                    wkNode,
                    chgNode,
                    stringComparison,
                    clonedWkNodes);

                // A missing segment ends the walk with (null, null); changed nodes already created
                // for earlier segments stay in the changed tree.
                if (wkNode == null)
                    return (null, null);
            }

            return (wkNode, chgNode);
        }

        static (TreeNode, WorkspaceTreeChangedNode) GetChildNodesFromName(
            ReadOnlySpan<char> name,
            TreeNode wkNode,
            WorkspaceTreeChangedNode chgNode,
            StringComparison stringComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            // A lookup also fills the changed tree: when no changed child matches, one is built
            // from the workspace child and appended to chgNode.
            TreeNode wkChild = wkNode.GetChildByName(name, stringComparison);

            if (wkChild == null)
                return (null, null);

            // With cloning on, every workspace node returned from a path walk is the clone,
            // already placed in its parent.
            if (clonedWkNodes != null)
                wkChild = GetClonedWorkspaceNode(wkChild, wkNode, clonedWkNodes);

            WorkspaceTreeChangedNode chgChild =
                FindChangedNode.GetChildByName(chgNode, name, stringComparison);

            if (chgChild != null)
                return (wkChild, chgChild);

            chgChild = ConvertToWorkspaceTreeChangedNode.FromTreeNode(wkChild);
            chgNode.AddChildWithoutChecks(chgChild);
            return (wkChild, chgChild);
        }

        static void Delete(
            ReadOnlySpan<char> path,
            WorkspaceTreeChangedNode chgTree,
            TreeNode wkTree,
            StringComparison stringComparison,
            HashSet<TreeNode> clonedWkNodes,
            bool bIsPartialWorkspace)
        {
            ReadOnlySpan<char> parentPath = CmPath.GetParent(path);
            ReadOnlySpan<char> name = CmPath.GetName(path);

            (TreeNode parentWkNode, WorkspaceTreeChangedNode parentChgNode) =
                GetNodesFromPath(parentPath, wkTree, chgTree, stringComparison, clonedWkNodes);

            // A missing parent or item makes the delete do nothing.
            if (parentWkNode == null)
                return;

            (TreeNode wkNode, WorkspaceTreeChangedNode chgNode) =
                GetChildNodesFromName(name, parentWkNode, parentChgNode, stringComparison, null);

            if (wkNode == null)
                return;

            // The item was looked up with cloning off because it is detached from its parent
            // (which may be a clone) right away.
            parentWkNode.RemoveChild(wkNode);

            if(bIsPartialWorkspace)
                SetAsDeletedForPartialWorkspace.SetAsDeleted(wkNode, chgNode, parentChgNode, chgTree);
            else
                WorkspaceChangedNodeDeleter.Delete(chgNode, parentChgNode, chgTree);

            // A parent that is Normal and checked out but left without changed children stops
            // being checked out, and its workspace node takes back the changed node's revision.
            if (!parentChgNode.Normal || !parentChgNode.CheckedOut || parentChgNode.HasChildren)
                return;

            parentChgNode.CheckedOut = false;
            parentWkNode.RevInfo = parentChgNode.RevInfo;
        }

        static (TreeNode, WorkspaceTreeChangedNode) AddMissingDirectories(
            RepId repId,
            ReadOnlySpan<char> path,
            long coBrId,
            SEID user,
            AddedItemIdSequence addedItemIdSequence,
            TreeNode wkTree,
            WorkspaceTreeChangedNode chgTree,
            StringComparison nameComparison,
            HashSet<TreeNode> clonedWkNodes)
        {
            if (path.Length == 1 && path[0] == '/')
                return (wkTree, chgTree);

            TreeNode wkNode = wkTree;
            WorkspaceTreeChangedNode chgNode = chgTree;

            foreach (Range range in Codice.Utils.MemoryExtensions.Split(path, '/'))
            {
                if (range.End.Value == 0)
                    continue;

                (int offset, int length) = range.GetOffsetAndLength(path.Length);

                ReadOnlySpan<char> dirName = path.Slice(offset, length);

                TreeNode child;
                WorkspaceTreeChangedNode chgChild;
                (child, chgChild)
                    = GetChildNodesFromName(dirName, wkNode, chgNode, nameComparison, clonedWkNodes);

                // Existing directories are reused; from the first missing segment on, each later
                // lookup finds nothing under the new node, so every remaining segment is created.
                if (child != null)
                {
                    wkNode = child;
                    chgNode = chgChild;
                    continue;
                }

                (wkNode, chgNode) = AddNode(
                    repId,
                    dirName,
                    EnumRevisionType.enDirectory,
                    NoItemFsProtection,
                    coBrId,
                    user,
                    addedItemIdSequence,
                    wkNode,
                    chgNode);

                // New directories enter clonedWkNodes so later walks treat them as already cloned
                // and do not copy them.
                if (clonedWkNodes != null)
                    clonedWkNodes.Add(wkNode);
            }

            return (wkNode, chgNode);
        }

        /// <summary>
        /// Creates a workspace node and a changed node that share one RevisionInfo instance, marked
        /// Added and checked out, and appends both without duplicate-name checks; each call takes
        /// one item id from the sequence.
        /// </summary>
        static (TreeNode, WorkspaceTreeChangedNode) AddNode(
            RepId repId,
            ReadOnlySpan<char> name,
            EnumRevisionType revType,
            int itemFsProtection,
            long coBrId,
            SEID user,
            AddedItemIdSequence addedItemIdSequence,
            TreeNode parentWkNode,
            WorkspaceTreeChangedNode parentChgNode)
        {
            string nameString = name.ToString();
            RevisionInfo addedRevInfo = new RevisionInfo
            {
                Id = LocalRevisionId,
                BranchId = coBrId,
                Changeset = LocalChangesetId,
                ItemId = addedItemIdSequence.GetNext(),
                Owner = user,
                ParentId = InvalidId,
                Type = revType,
                RepId = repId,
            };

            TreeNode child = new TreeNode(nameString, addedRevInfo, itemFsProtection);
            WorkspaceTreeChangedNode chgChild = new WorkspaceTreeChangedNode
            {
                Name = nameString,
                RevInfo = addedRevInfo,
                Status = TreeNodeStatus.Added,
                ItemFSProtection = itemFsProtection,
                CheckedOut = true
            };

            parentWkNode.AddChildWithoutChecks(child);
            parentChgNode.AddChildWithoutChecks(chgChild);

            return (child, chgChild);
        }
    }
}
