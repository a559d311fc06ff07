/*
 * Turns a base tree and an ordered list of differences into a changed-node tree that carries
 * checkin data. Build converts the root to a ChangedNode and sends each difference, by status, to
 * an Apply method. Each Apply method finds its target by walking the path with GetNodeToModify,
 * which replaces every plain node it passes with a ChangedNode in its parent, so later differences
 * see the edits made by earlier ones. Added and content-changed non-directory items are appended
 * to the caller's sourceFiles list. One SimpleCopiedItems instance is shared by all deletions in a
 * Build call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using tree = Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.CloudWorkspace
{
    /// <summary>
    /// Builds a changed node tree from a set of differences. Includes checkin data (for applying from cloud).
    /// Does not support XLinks.
    /// </summary>
    internal static class BuildChangedTreeFromDiffs
    {
        /// <summary>
        /// Differences are applied in list order against the tree as modified so far, so a path
        /// must already exist when its difference comes up; for example, adding "a/b" before "a" is
        /// added throws ITEM_NOT_FOUND. If baseTree is already a ChangedNode, that same instance is
        /// modified and returned.
        /// </summary>
        internal static tree.ChangedNode Build(
            tree.TreeNode baseTree,
            List<Difference> sortedDiffs,
            List<SourceFileData> sourceFiles)
        {
            tree.ChangedNode result = ConvertToChangedNode(baseTree);
            SimpleCopiedItems dictCopiedItems = new SimpleCopiedItems();

            foreach (Difference diff in sortedDiffs)
            {
                // The first xlink difference stops the whole build, before its status is looked
                // at.
                if (diff is DiffXlinkChanged)
                    throw new NotSupportedException("Xlinks are not supported.");

                switch(diff.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        ApplyAdded(result, diff, sourceFiles);
                        break;
                    case Difference.DiffNodeStatus.Changed:
                        ApplyChanged(result, diff, sourceFiles);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        ApplyDeleted(result, diff, dictCopiedItems);
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        // A Moved status is assumed to come with a DiffMoved; any other type fails
                        // the cast with InvalidCastException.
                        ApplyMoved(result, (DiffMoved)diff);
                        break;
                    default:
                        throw new NotImplementedException("Unexpected difference status: " + diff.Status.ToString());
                };
            }

            // Runs once over the finished tree, after every difference has been applied.
            ChangedTreeOperations.CutNodesFromTree(result);

            return result;
        }

        /// <summary>
        /// The parent must already exist and is marked checked out because its child list changes.
        /// The new node has no RevInfo; its data lives only in CheckinData. The content-changed
        /// flag is always true, so every added file is queued in sourceFiles.
        /// </summary>
        static void ApplyAdded(
            tree.ChangedNode chgTree,
            Difference diff,
            List<SourceFileData> sourceFiles)
        {
            ReadOnlySpan<char> path = diff.Path.AsSpan();
            tree.ChangedNode parent = GetNodeToModify(CmPath.GetParent(path), chgTree);

            parent.CheckedOut = true;
            tree.ChangedNode changedNode = new tree.ChangedNode(CmPath.GetName(path).ToString(), null, tree.TreeNodeStatus.Added);
            changedNode.CheckedOut = true;
            changedNode.CheckinData = BuildCheckinData(
                diff.RevInfo,
                diff.ItemFSProtection,
                true,
                sourceFiles);

            parent.AddChild(changedNode);
        }

        static void ApplyChanged(
            tree.ChangedNode chgTree,
            Difference diff,
            List<SourceFileData> sourceFiles)
        {
            tree.ChangedNode node = GetNodeToModify(diff.Path.AsSpan(), chgTree);

            node.CheckedOut = true;
            node.CheckinData = BuildCheckinData(
                diff.RevInfo,
                diff.ItemFSProtection,
                diff.IsContentChanged,
                sourceFiles);
        }

        /// <summary>
        /// The parent is checked out before the child is resolved, and the deleter gets the
        /// copied-items record shared across this build. Checkin data is cleared only after
        /// deletion, since it depends on the Deleted flag the deleter sets.
        /// </summary>
        static void ApplyDeleted(
            tree.ChangedNode chgTree,
            Difference diff,
            SimpleCopiedItems simpleCopied)
        {
            ReadOnlySpan<char> path = diff.Path.AsSpan();
            tree.ChangedNode parent = GetNodeToModify(CmPath.GetParent(path), chgTree);

            parent.CheckedOut = true;

            tree.ChangedNode node = GetChildToModify(parent, CmPath.GetName(path), path);
            ChangedNodeDeleter.Delete(node, chgTree, simpleCopied);
            ClearCheckinDataOnDeleted(node);
        }

        /// <summary>
        /// Recursion stops at the first node not marked Deleted, so descendants under a kept node
        /// keep their data. Children that are plain TreeNodes are skipped.
        /// </summary>
        static void ClearCheckinDataOnDeleted(tree.ChangedNode node)
        {
            if (!node.Deleted)
                return;

            node.CheckinData = null;

            if (!node.HasChildren)
                return;

            foreach (tree.TreeNode trgNode in node.Children)
            {
                tree.ChangedNode cloudNode = trgNode as tree.ChangedNode;

                if (cloudNode == null)
                    continue;

                ClearCheckinDataOnDeleted(cloudNode);
            }
        }

        /// <summary>
        /// There are three cases. A node that is already a move destination and is going back to
        /// its placeholder is restored. A move destination going anywhere else is renamed or
        /// reparented. Any other node is replaced by a MovedSrc and MovedDst pair. Example: moving
        /// a/x to b/x makes the pair; moving b/x back to a/x then finds the placeholder x under a
        /// and undoes the move.
        /// </summary>
        static void ApplyMoved(tree.ChangedNode chgTree, DiffMoved diff)
        {
            ReadOnlySpan<char> srcPath = diff.SrcPath.AsSpan();
            ReadOnlySpan<char> dstPath = diff.DstPath.AsSpan();
            tree.ChangedNode srcParent = GetNodeToModify(CmPath.GetParent(srcPath), chgTree);

            srcParent.CheckedOut = true;

            tree.ChangedNode node = GetChildToModify(srcParent, CmPath.GetName(srcPath), srcPath);
            tree.ChangedNode dstParent = GetNodeToModify(CmPath.GetParent(dstPath), chgTree);

            dstParent.CheckedOut = true;

            ReadOnlySpan<char> dstName = CmPath.GetName(dstPath);

            if (node.MovedDst)
            {
                tree.ChangedNode movedSrcNode = node.GetMoveReference();

                if (IsBackToItsOrigin(movedSrcNode, dstParent, dstName))
                {
                    UndoMove(srcParent, dstParent, node, movedSrcNode);
                    return;
                }

                Relocate(srcParent, dstParent, node, dstName);
                return;
            }

            srcParent.RemoveChild(node);

            BuildMovedNodes(node, dstName.ToString(),
                out tree.ChangedNode movedSrc, out tree.ChangedNode movedDst);

            srcParent.AddChild(movedSrc);
            dstParent.AddChild(movedDst);
        }

        /// <summary>
        /// True only if the name matches ordinally and the placeholder is a direct child of
        /// dstParent, compared by reference.
        /// </summary>
        static bool IsBackToItsOrigin(
            tree.ChangedNode movedSrcNode,
            tree.ChangedNode dstParent,
            ReadOnlySpan<char> dstName)
        {
            if (!dstName.SequenceEqual(movedSrcNode.Name.AsSpan()))
                return false;

            if (!dstParent.HasChildren)
                return false;

            foreach (tree.TreeNode child in dstParent.Children)
            {
                if (child == movedSrcNode)
                    return true;
            }

            return false;
        }

        static void UndoMove(
            tree.ChangedNode currentParent,
            tree.ChangedNode originParent,
            tree.ChangedNode node,
            tree.ChangedNode movedSrcNode)
        {
            // Both the placeholder and the moved node are removed. A plain node with the moved
            // node's revision, protection and children goes back under the original parent, so the
            // pair disappears from the tree.
            originParent.RemoveChild(movedSrcNode);
            currentParent.RemoveChild(node);

            tree.TreeNode normalNode = new tree.TreeNode(movedSrcNode.Name, node.RevInfo, node.ItemFSProtection);

            if (node.HasChildren)
                TreeNodeServer.SetChildren(normalNode, node, true);

            originParent.AddChild(normalNode);
        }

        static void Relocate(
            tree.ChangedNode srcParent,
            tree.ChangedNode dstParent,
            tree.ChangedNode node,
            ReadOnlySpan<char> dstName)
        {
            // The node is renamed only when the name differs. When both parents are the same
            // object the move is a rename in place and is not reparented.
            if (!dstName.SequenceEqual(node.Name.AsSpan()))
                node.Name = dstName.ToString();

            if (srcParent == dstParent)
                return;

            srcParent.RemoveChild(node);
            dstParent.AddChild(node);
        }

        /// <summary>
        /// Directories get only type and protection. Files also get hash and size, and they are
        /// queued in sourceFiles under revInfo.Id only when their content changed.
        /// </summary>
        static tree.CheckinItemData BuildCheckinData(
            RevisionInfo revInfo,
            int itemFSProtection,
            bool bIsContentChanged,
            List<SourceFileData> sourceFiles)
        {
            tree.CheckinItemData cidata = new tree.CheckinItemData();
            cidata.Type = revInfo.Type;
            cidata.ItemFSProtection = itemFSProtection;

            if (revInfo.Type == EnumRevisionType.enDirectory)
                return cidata;

            cidata.Hash = revInfo.Hash;
            cidata.Size = revInfo.Size;

            if (!bIsContentChanged)
                return cidata;

            sourceFiles.Add(new SourceFileData(revInfo.Id, cidata));
            return cidata;
        }

        /// <summary>
        /// Empty segments are skipped, so a leading slash or "//" is ignored. An empty path or "/"
        /// returns the root. Every child on the way is converted and stored back in its parent.
        /// Errors report the full cmPath, not just the segment that failed.
        /// </summary>
        static tree.ChangedNode GetNodeToModify(ReadOnlySpan<char> cmPath, tree.ChangedNode tree)
        {
            ReadOnlySpan<char> remainingPath = cmPath;
            tree::ChangedNode currentNode = tree;

            while (!remainingPath.IsEmpty)
            {
                ReadOnlySpan<char> name = NextName(ref remainingPath);
                if (name.IsEmpty)
                    continue;

                currentNode = GetChildToModify(currentNode, name, cmPath);
            }

            return currentNode;
        }

        static tree.ChangedNode GetChildToModify(
            tree.ChangedNode parent,
            ReadOnlySpan<char> name,
            ReadOnlySpan<char> cmPath)
        {
            // Names are matched with ordinal, case-sensitive comparison.
            tree.TreeNode child = parent.GetChildByName(name, StringComparison.Ordinal);

            if (child == null)
                throw new CmException("ITEM_NOT_FOUND", cmPath.ToString());

            tree.ChangedNode result = ConvertToChangedNode(child);

            // The converted node is put in place only when a new node was created, so later
            // lookups find the same ChangedNode and not a fresh copy.
            if (result != child)
                TreeNodeServer.ReplaceChildByReference(parent, result, child);

            return result;
        }

        /// <summary>
        /// Returns the text before the first '/' and moves remainingPath past it. With no '/', it
        /// returns the whole remainder and empties it. For example, "a/b" gives "a" and leaves "b";
        /// "/a" gives "" and leaves "a".
        /// </summary>
        static ReadOnlySpan<char> NextName(ref ReadOnlySpan<char> remainingPath)
        {
            int separatorIdx = remainingPath.IndexOf('/');

            if (separatorIdx < 0)
            {
                ReadOnlySpan<char> name = remainingPath;
                remainingPath = ReadOnlySpan<char>.Empty;
                return name;
            }

            ReadOnlySpan<char> result = remainingPath.Slice(0, separatorIdx);
            remainingPath = remainingPath.Slice(separatorIdx + 1, remainingPath.Length - (separatorIdx + 1));
            return result;
        }

        /// <summary>
        /// The two new nodes reference each other. The source keeps the old name and gets no
        /// children. The destination takes dstName together with the original node's checkout flag,
        /// protection, checkin data and children.
        /// </summary>
        static void BuildMovedNodes(
            tree.ChangedNode node,
            string dstName,
            out tree.ChangedNode movedSrc,
            out tree.ChangedNode movedDst)
        {
            movedSrc = new tree.ChangedNode(node.Name, node.RevInfo, tree.TreeNodeStatus.MovedSrc);
            movedDst = new tree.ChangedNode(dstName, node.RevInfo, tree.TreeNodeStatus.MovedDst);

            movedSrc.SetMoveReference(movedDst);
            movedDst.SetMoveReference(movedSrc);

            movedDst.CheckedOut = node.CheckedOut;
            movedDst.ItemFSProtection = node.ItemFSProtection;
            movedDst.CheckinData = node.CheckinData;

            if (node.HasChildren)
                TreeNodeServer.SetChildren(movedDst, node, true);
        }

        /// <summary>
        /// An existing ChangedNode is returned as it is. Otherwise a Normal node is built whose
        /// CheckinData holds only type and protection, with the children copied from the original
        /// node.
        /// </summary>
        static tree.ChangedNode ConvertToChangedNode(tree.TreeNode node)
        {
            tree.ChangedNode result = node as tree.ChangedNode;

            if (result != null)
                return result;

            result = new tree.ChangedNode(node.Name, node.RevInfo, tree.TreeNodeStatus.Normal);
            result.ItemFSProtection = node.ItemFSProtection;

            result.CheckinData = new tree.CheckinItemData();
            result.CheckinData.Type = node.RevInfo.Type;
            result.CheckinData.ItemFSProtection = node.ItemFSProtection;

            if (node.HasChildren)
                TreeNodeServer.SetChildren(result, node, true);

            return result;
        }
    }
}
