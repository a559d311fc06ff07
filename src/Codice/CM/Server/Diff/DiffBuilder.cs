/*
 * Turns tree nodes with their paths into diff entries for moves, renames, modifications,
 * additions, deletions and file-system protection changes. Each builder chooses between a plain
 * revision diff and an xlink diff by whether a node has RevInfo. A node without RevInfo is read as
 * an xlink, taken from a ChangedNode's Xlink or from XlinkTreeNode. When an xlink diff is needed
 * but no xlink is found, the builder returns null, so callers must skip null results. Moving or
 * renaming an xlink throws NotSupportedException.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using static Codice.CM.Common.Merge.Difference;

namespace Codice.CM.Server.Diff
{
    internal static class DiffBuilder
    {
        internal static DiffMoved BuildMove(TreeNodeWithPath deleted, TreeNodeWithPath added)
        {
            if (deleted.Node.RevInfo == null)
                throw new System.NotSupportedException("Moved xlink is not supported");

            return new DiffMoved(
                deleted.Node.RevInfo, added.Node.RevInfo, added.Node.ItemFSProtection,
                deleted.Path, deleted.ParentItemId,
                added.Path, added.ParentItemId);
        }

        /// <summary>
        /// Unlike BuildMove, the source path is not the deleted node's own path. It is derived by
        /// MergePathOperations.RenameItem from the destination path and the deleted item's name.
        /// Both ends also get the added node's parent id, so the rename is recorded as a move
        /// within one parent.
        /// </summary>
        internal static DiffMoved BuildRename(TreeNodeWithPath deleted, TreeNodeWithPath added)
        {
            if (deleted.Node.RevInfo == null)
                throw new System.NotSupportedException("Renamed xlink is not supported");

            string dstPath = added.Path;
            string srcPath = MergePathOperations.RenameItem(dstPath, MergePathOperations.GetName(deleted.Path));

            return new DiffMoved(
                deleted.Node.RevInfo, added.Node.RevInfo, added.Node.ItemFSProtection,
                srcPath, added.ParentItemId,
                dstPath, added.ParentItemId);
        }

        internal static DiffChanged BuildModified(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            // Here the source node decides the kind: with RevInfo on the source, a revision change
            // carries both revisions and both protections; otherwise both sides are read as
            // xlinks.
            if (src.Node.RevInfo != null)
            {
                return new DiffChanged(
                    dst.Node.RevInfo, dst.Node.ItemFSProtection, dst.Path, dst.ParentItemId,
                    DiffNodeStatus.Changed,
                    src.Node.RevInfo, src.Node.ItemFSProtection);
            }

            Xlink srcXlink = GetXlink(src);
            // Returns null only when the source has no xlink; a missing destination xlink is
            // passed on as null.
            if (srcXlink == null)
                return null;

            Xlink dstXlink = GetXlink(dst);

            return new DiffXlinkChanged(
                dstXlink, dst.Node.ItemFSProtection, dst.Path, dst.ParentItemId,
                DiffNodeStatus.Changed, srcXlink, src.Node.ItemFSProtection);
        }

        internal static DiffChanged BuildAdded(TreeNodeWithPath node)
        {
            if (node.Node.RevInfo != null)
            {
                return new DiffChanged(
                    node.Node.RevInfo, node.Node.ItemFSProtection, node.Path, node.ParentItemId,
                    DiffNodeStatus.Added);
            }

            return BuildDiffXlinkChanged(node, DiffNodeStatus.Added);
        }

        internal static DiffChanged BuildDeleted(TreeNodeWithPath node)
        {
            if (node.Node.RevInfo != null)
            {
                return new DiffChanged(
                    node.Node.RevInfo, node.Node.ItemFSProtection, node.Path, node.ParentItemId,
                    DiffNodeStatus.Deleted);
            }

            return BuildDiffXlinkChanged(node, DiffNodeStatus.Deleted);
        }

        internal static DiffChanged BuildFsProtectionChanged(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            // Here the destination decides the kind, and the old revision is passed as null, so
            // the entry records only the source protection as the previous value.
            if (dst.Node.RevInfo != null)
            {
                return new DiffChanged(
                   dst.Node.RevInfo, dst.Node.ItemFSProtection, dst.Path, dst.ParentItemId,
                   DiffNodeStatus.Changed,
                   null, src.Node.ItemFSProtection);
            }

            Xlink dstXlink = GetXlink(dst);
            if (dstXlink == null)
                return null;

            return new DiffXlinkChanged(
                dstXlink, dst.Node.ItemFSProtection, dst.Path, dst.ParentItemId,
                DiffNodeStatus.Changed, null, src.Node.ItemFSProtection);
        }

        /// <summary>
        /// A ChangedNode stores its xlink directly, so it is read from there; any other node is
        /// resolved through XlinkTreeNode.
        /// </summary>
        internal static Xlink GetXlink(TreeNodeWithPath node)
        {
            if (node.Node is ChangedNode)
                return ((ChangedNode)node.Node).Xlink;

            return XlinkTreeNode.GetXlink(node.Node);
        }

        static DiffXlinkChanged BuildDiffXlinkChanged(
            TreeNodeWithPath node, DiffNodeStatus status)
        {
            Xlink xlink = GetXlink(node);
            if (xlink == null)
                return null;

            return new DiffXlinkChanged(
                xlink, node.Node.ItemFSProtection, node.Path, node.ParentItemId, status);
        }
    }
}
