/*
 * Gives server code access to TreeNode's protected static child-list operations. Each public
 * static method forwards to the matching Protected member, which is reachable because this class
 * derives from TreeNode.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;


namespace Codice.CM.Server
{
  public class TreeNodeServer : TreeNode
  {
    /// <summary>
    /// Private, so the class only serves as an access point and is never instantiated outside
    /// itself.
    /// </summary>
    private TreeNodeServer(string name, RevisionInfo revInfo) : base(name, revInfo)
    {
    }

    public static void SetChildren(TreeNode instance, TreeNode node, bool bCloneList)
    {
      ProtectedSetChildren(instance, node, bCloneList);
    }

    public static void SetChildren(TreeNode node, List<TreeNode> children)
    {
      ProtectedSetChildren(node, children);
    }

    public static void ReplaceChildByItemId(TreeNode instance, TreeNode newNode, object itemId)
    {
      ProtectedReplaceChildByItemId(instance, newNode, itemId);
    }

    public static void ReplaceChildByReference(TreeNode instance, TreeNode newChild, TreeNode oldChild)
    {
      ProtectedReplaceChildByReference(instance, newChild, oldChild);
    }

    /// <summary>
    /// Uses an as-cast, so the result is null when Children is not a List&lt;TreeNode&gt;. Changes
    /// made to the returned list change the node's own children.
    /// </summary>
    public static List<TreeNode> GetRawChildrenList(TreeNode node) { return node.Children as List<TreeNode>; }

    public static void UpdateChild(TreeNode instance, TreeNode newChild, int childIndex)
    {
      ProtectedUpdateChild(instance, newChild, childIndex);
    }
  }
}
