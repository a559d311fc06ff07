/*
 * Builds a changed-tree node from a plain tree node, copying its name, revision info and
 * file-system protection and marking it Normal; children are not copied.
 */
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree
{
    public static class ConvertToWorkspaceTreeChangedNode
    {
        public static WorkspaceTreeChangedNode FromTreeNode(TreeNode node)
        {
            return new WorkspaceTreeChangedNode
            {
                Name = node.Name,
                RevInfo = node.RevInfo,
                Status = TreeNodeStatus.Normal,
                ItemFSProtection = node.ItemFSProtection,
            };
        }
    }
}
