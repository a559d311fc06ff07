/*
 * Subclasses TreeNode only to expose its protected static child-manipulation helpers to the import
 * code. The constructor is private, so the two static forwarders are the only members used from
 * outside.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    internal class TreeFastImportNode : TreeNode
    {
        TreeFastImportNode(string name, RevisionInfo revInfo) :
            base(name, revInfo)
        { }

        internal static void SetChildren(TreeNode instance, TreeNode node, bool bCloneList)
        {
            TreeNode.ProtectedSetChildren(instance, node, bCloneList);
        }

        public static void ReplaceChildByItemId(TreeNode instance, TreeNode newNode, object itemId)
        {
            TreeNode.ProtectedReplaceChildByItemId(instance, newNode, itemId);
        }
    }
}
