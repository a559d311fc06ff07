/*
 * Builds WorkspaceTreeChangedNode-derived nodes from plain tree nodes. BuildTreeChangedNode copies
 * the name, revision, protection, xlink and children into a Normal node whose checkin data is
 * seeded from the revision. ConvertToChanged does the same and also swaps the new node into the
 * parent in place of the original. BuildMovedNodes creates a linked MovedSrc and MovedDst pair for
 * a move.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.TreeOperations
{
    /// <summary>
    /// Converts a <see cref="TreeNode"/> into <see cref="WorkspaceTreeChangedNode"/>.
    /// </summary>
    public static class WorkspaceChangedNodeConverter<T> where T : WorkspaceTreeChangedNode, new()
    {
        /// <summary>
        /// Converts a <see cref="TreeNode"/> into <see cref="WorkspaceTreeChangedNode"/>.
        /// Also, detaches the old instance from the parent, if there is one.
        /// </summary>
        public static T ConvertToChanged(T parent, TreeNode node)
        {
            T result = BuildTreeChangedNode(node);

            if (parent == null)
                return result;

            // The original is removed before the converted node is added, so the parent never
            // holds two children with the same name at once.
            parent.RemoveChild(node);
            parent.AddChildWithoutChecks(result);

            return result;
        }

        public static T BuildTreeChangedNode(TreeNode node)
        {
            T result = new T();

            result.Name = node.Name;
            result.RevInfo = node.RevInfo;
            result.Status = TreeNodeStatus.Normal;
            result.ItemFSProtection = node.ItemFSProtection;

            if (XlinkTreeNode.IsXlinkNode(node))
                result.Xlink = XlinkTreeNode.GetXlink(node);

            // The checkin data starts as a copy of the current revision's hash, size and type, so
            // an untouched node compares equal to its revision.
            result.CheckinData = BuildCheckinData(node.RevInfo);

            NodeChildrenCopier.CopyChildren(node, result);

            return result;
        }

        public static void BuildMovedNodes(
            T srcNode, string dstName, out T srcMvNode, out T dstMvNode)
        {
            srcMvNode = new T();
            srcMvNode.Name = srcNode.Name;
            srcMvNode.RevInfo = srcNode.RevInfo;
            // The source node keeps only its name, revision and status; checkout, replacement
            // data, checkin data and children all go to the destination node.
            srcMvNode.Status = TreeNodeStatus.MovedSrc;

            dstMvNode = new T();
            dstMvNode.Name = dstName;
            dstMvNode.RevInfo = srcMvNode.RevInfo;
            dstMvNode.Status = TreeNodeStatus.MovedDst;

            // Each node references the other, which MoveNode later reads through GetMoveReference
            // to detect and undo moves.
            srcMvNode.SetMoveReference(dstMvNode);
            dstMvNode.SetMoveReference(srcMvNode);

            if (srcNode.CheckedOut)
                dstMvNode.CheckedOut = true;

            if (srcNode.Replaced)
                dstMvNode.SetAsReplaced(srcNode.ReplacedRevInfo);

            dstMvNode.CheckinData = srcNode.CheckinData;

            NodeChildrenCopier.CopyChildren(srcNode, dstMvNode);
        }

        private static CheckinItemData BuildCheckinData(RevisionInfo revInfo)
        {
            CheckinItemData result = new CheckinItemData();

            // With no revision, the checkin data keeps its defaults and does not get the -1
            // protection marker.
            if (revInfo == null)
                return result;

            result.Hash = revInfo.Hash;
            result.Size = revInfo.Size;
            result.Type = revInfo.Type;
            // Initial value only 
            result.ItemFSProtection = -1;

            return result;
        }
    }
}
