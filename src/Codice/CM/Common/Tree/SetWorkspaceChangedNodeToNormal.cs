/*
 * Clears a workspace node's change status. A moved node that was replaced becomes Copied instead
 * of Normal, and every moved node loses its move reference.
 */
namespace Codice.CM.Common.Tree
{
    public static class SetWorkspaceChangedNodeToNormal
    {
        public static void Set(WorkspaceTreeChangedNode node)
        {
            if (!node.Moved)
            {
                node.Status = TreeNodeStatus.Normal;
                return;
            }

            node.Status = node.Replaced ?
                TreeNodeStatus.Copied : TreeNodeStatus.Normal;
            node.SetMoveReference(null);
        }
    }
}
