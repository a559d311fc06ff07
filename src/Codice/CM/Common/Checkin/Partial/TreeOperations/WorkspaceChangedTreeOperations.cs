/*
 * Applies path-based edits to a workspace changes tree: add, copy, delete, move, change and
 * replace. Plain tree nodes are converted into changed nodes lazily as paths are walked. Each
 * operation resolves its path from the root one name at a time through ProcessNodeToModify and
 * ProcessChildToModify. These throw when a name is missing and replace any non-T node on the way
 * with a converted one. Operations that alter a directory's contents mark that parent checked out.
 * New or relocated nodes are reported to the finder updater, so item lookups stay in step with the
 * tree.
 */
using System;

using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.CM.Common.Checkin.Partial.TreeOperations
{
    /// <summary>
    /// Provides the tree operations to modify a <see cref="WorkspaceTreeChangedNode"/> instance, as required to build
    /// the workspace changes, whichs are also an instance of <see cref="WorkspaceTreeChangedNode"/>.
    /// </summary>
    public class WorkspaceChangedTreeOperations<T> where T : WorkspaceTreeChangedNode, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkspaceChangedTreeOperations{T}"/> class.
        /// </summary>
        /// <param name="headChgTree">The <see cref="WorkspaceTreeChangedNode" /> to modify.</param>
        /// <param name="finderUpdater">An instance that knows how to update mount item to node information.</param>
        /// <param name="pathComparison">Path comparison mode to use.</param>
        public WorkspaceChangedTreeOperations(
            T headChgTree,
            IHeadNodeFinderUpdater finderUpdater,
            StringComparison pathComparison)
        {
            mChgTree = headChgTree;
            mFinderUpdater = finderUpdater;
            mPathComparison = pathComparison;
        }

        public void AddNode(string cmPath, RevisionInfo revInfo, Xlink xlink)
        {
            T parent = GetParentForStructureChange(cmPath);
            T child = new T();
            child.Name = CmPath.GetNameStr(cmPath.AsSpan());
            child.RevInfo = revInfo;
            child.Status = TreeNodeStatus.Added;
            // Added nodes are created checked out and attached with AddChildWithoutChecks, unlike
            // copied nodes.
            child.CheckedOut = true;
            child.Xlink = xlink;

            parent.AddChildWithoutChecks(child);

            // parent.ItemId is the mount id, all the rest node ids.
            mFinderUpdater.UpdateItem(
                parent.ItemId, child.ItemId, child);
        }

        public void CopyNode(string cmPath, RevisionInfo revInfo)
        {
            T parent = GetParentForStructureChange(cmPath);
            T child = new T();
            child.Name = CmPath.GetNameStr(cmPath.AsSpan());
            child.RevInfo = revInfo;
            child.Status = TreeNodeStatus.Copied;

            // Copies go through AddChild and are not marked checked out here.
            parent.AddChild(child);

            // parent.ItemId is the mount id, all the rest node ids.
            mFinderUpdater.UpdateItem(
                parent.ItemId, child.ItemId, child);
        }

        public void DeleteNode(string cmPath)
        {
            T parent = GetParentForStructureChange(cmPath);
            // The target must already exist, since a missing name throws; a plain node is
            // converted before it is deleted.
            T toDelete = ProcessChildToModify(cmPath.AsSpan(), parent,
                CmPath.GetName(cmPath.AsSpan()));

            // The finder entry is dropped before the node is detached from the tree.
            mFinderUpdater.RemoveItem(toDelete.ItemId);
            WorkspaceChangedNodeDeleter.Delete(toDelete, parent, mChgTree);
        }

        public void MoveNode(string srcCmPath, string dstCmPath)
        {
            // The source parent is resolved directly rather than through
            // GetParentForStructureChange, so it is marked checked out explicitly a few lines
            // below.
            T srcParent = ProcessNodeToModify(CmPath.GetParent(srcCmPath.AsSpan()));
            T srcNode = ProcessChildToModify(
                srcCmPath.AsSpan(), srcParent, CmPath.GetName(srcCmPath.AsSpan()));

            T dstParent = GetParentForStructureChange(dstCmPath);
            string newName = CmPath.GetNameStr(dstCmPath.AsSpan());

            srcParent.CheckedOut = true;

            // An existing node that is not already a move destination, copy or addition is turned
            // into a MovedSrc/MovedDst pair. For example, moving /a/f to /b/g leaves a MovedSrc f
            // under a and a MovedDst g, carrying f's data, under b.
            if (!srcNode.MovedDst && !srcNode.Copied && !srcNode.Added)
            {
                T srcMvNode;
                T dstMvNode;

                // changed to move scenario
                WorkspaceChangedNodeConverter<T>.BuildMovedNodes(
                    srcNode, newName, out srcMvNode, out dstMvNode);

                srcParent.RemoveChild(srcNode);
                srcParent.AddChild(srcMvNode);

                dstParent.AddChild(dstMvNode);

                mFinderUpdater.UpdateItem(
                    dstParent.ItemId, dstMvNode.ItemId, dstMvNode);

                return;
            }

            // Moving a move destination back to its source marker's parent under the marker's name
            // cancels the move. The destination node becomes normal again and takes the marker's
            // place.
            if (srcNode.MovedDst && IsUndoMove(srcNode, dstParent, newName))
            {
                // undo move scenario
                T mvDstNode = srcNode;
                T mvSrcNode = (T)mvDstNode.GetMoveReference();

                SetWorkspaceChangedNodeToNormal.Set(mvDstNode);

                mvDstNode.Name = newName;

                srcParent.RemoveChild(mvDstNode);

                dstParent.RemoveChild(mvSrcNode);
                dstParent.AddChild(mvDstNode);

                mFinderUpdater.UpdateItem(
                    dstParent.ItemId, mvDstNode.ItemId, mvDstNode);

                return;
            }

            // normal move scenario
            if (srcParent != dstParent)
            {
                srcParent.RemoveChild(srcNode);
                dstParent.AddChild(srcNode);

                mFinderUpdater.UpdateItem(
                    dstParent.ItemId, srcNode.ItemId, srcNode);
            }

            srcNode.Name = newName;
        }

        public T ChangeNode(string cmPath)
        {
            // Only the node itself is marked checked out, not its ancestors.
            T changedNode = ProcessNodeToModify(cmPath.AsSpan());
            changedNode.CheckedOut = true;
            return changedNode;
        }

        public void ReplaceNode(string cmPath, RevisionInfo newRevision)
        {
            T node = ProcessNodeToModify(cmPath.AsSpan());
            // A Normal node becomes Copied when it is replaced, and other statuses are kept. The
            // old revision is stored as the replaced one before the new revision is set.
            if (node.Status == TreeNodeStatus.Normal)
                node.Status = TreeNodeStatus.Copied;

            node.SetAsReplaced(node.RevInfo);
            node.RevInfo = newRevision;
        }

        public T GetXlinkSubTree(string cmPath, string localXlinkCmPath)
        {
            T node = ProcessNodeToModify(cmPath.AsSpan());

            if (!node.Xlinked)
                throw new NotSupportedException(string.Format(
                    "The path {0} is not an xlink", cmPath));

            // An xlink is accepted if it has children or a revision; one with neither is treated
            // as unresolved and raises a CmException naming the local xlink path.
            if (node.HasChildren)
                return node;

            if (node.RevInfo != null)
                return node;

            throw new CmException(
                "GAMEUI_CI_INSIDE_UNRESOLVED_XLINK_NOT_ALLOWED", localXlinkCmPath);
        }

        /// <summary>
        /// Resolving the path throws on a missing node and converts plain nodes along the way,
        /// without changing any status.
        /// </summary>
        public void CreateStructureNode(string cmPath)
        {
            // Simply check that the path exists
            ProcessNodeToModify(cmPath.AsSpan());
        }

        private T GetParentForStructureChange(string cmPath)
        {
            T parent = ProcessNodeToModify(CmPath.GetParent(cmPath.AsSpan()));

            //A structure change implies modifying the working dir
            if (!parent.CheckedOut)
                parent.CheckedOut = true;

            return parent;
        }

        private T ProcessNodeToModify(ReadOnlySpan<char> cmPath)
        {
            // The root path "/" maps to the tree itself; other paths are split on '/'.
            if ((cmPath.Length == 1) && (cmPath[0] == '/'))
                return mChgTree;

            T parent = mChgTree;

            foreach (Range range in Codice.Utils.MemoryExtensions.Split(cmPath, '/'))
            {
                // For "/a/b", the first range is the empty segment before the leading slash, which
                // ends at 0 and is skipped, leaving a and then b.
                if (range.End.Value == 0)
                    continue; // skip the default values

                parent = ProcessChildToModify(cmPath,
                    parent, cmPath[range]);

                if (parent == null)
                    return null;
            }

            return parent;
        }

        private T ProcessChildToModify(ReadOnlySpan<char> cmPath, T parent, ReadOnlySpan<char> name)
        {
            TreeNode child = parent.GetChildByName(
                name, mPathComparison);

            // The message reports the whole path rather than just the missing name.
            if (child == null)
                throw new Exception(string.Format(
                    "The node {0} was not found", new string(cmPath)));

            T typedChild = child as T;
            if (typedChild != null)
                return typedChild;

            // Plain nodes are converted and swapped into the parent, and the finder is then
            // updated with the converted node under the same item id.
            typedChild = WorkspaceChangedNodeConverter<T>.ConvertToChanged(
                parent, child);

            mFinderUpdater.UpdateItem(
                child.ItemId, typedChild);

            return typedChild;
        }

        private bool IsUndoMove(T mvDstNode, T dstParent, string dstName)
        {
            T mvSrcNode = (T)mvDstNode.GetMoveReference();

            // An undo needs both the original name and the source marker still being a child of
            // the destination parent.
            if (mvSrcNode.Name != dstName)
                return false;

            return FindChangedNode.GetChildByReference(dstParent, mvSrcNode) != null;
        }

        readonly T mChgTree;
        readonly IHeadNodeFinderUpdater mFinderUpdater;
        readonly StringComparison mPathComparison;
    }
}
