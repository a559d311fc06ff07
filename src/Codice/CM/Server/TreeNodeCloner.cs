using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
  /// <summary>
  /// Clones a node together with its chain of ancestors, so the clone can be edited while the
  /// original tree stays untouched. Clones are cached by ItemId, so each item is cloned at most
  /// once.
  /// </summary>
  public class TreeNodeCloner
  {
    public TreeNodeCloner(Dictionary<object, TreeNode> originalParentsByItemId)
    {
      mOriginalParentsByItemId = originalParentsByItemId;
    }

    public TreeNode GetClonedNode(TreeNode node)
    {
      TreeNode clonedNode;
      if (mClonedNodesByItem.TryGetValue(node.ItemId, out clonedNode))
        return clonedNode;

      TreeNode clonedParent = GetClonedParent(node);

      return ReplaceNodeWithCloned(node, clonedParent);
    }

    public bool IsClonedNode(TreeNode node)
    {
      return mClonedNodesByItem.ContainsKey(node.ItemId);
    }

    TreeNode GetClonedParent(TreeNode node)
    {
      TreeNode currentNode = node;
      TreeNode clonedParent = null;

      Stack<TreeNode> parentsToBeCloned = new Stack<TreeNode>();

      // Walk from the original node to it's parents
      // until we find a cloned parent. We store what parents have to be
      // cloned to have the full path we want. 
      while (mOriginalParentsByItemId.TryGetValue(currentNode.ItemId, out TreeNode parent))
      {
        if (parent != null
           && !mClonedNodesByItem.TryGetValue(parent.ItemId, out clonedParent))
        {
          parentsToBeCloned.Push(parent);
          currentNode = parent;
          continue;
        }

        break;
      }

      // Now go from the farthest parent to the one that has to be cloned
      // and actually do the cloning.
      while (parentsToBeCloned.Count > 0)
      {
        currentNode = parentsToBeCloned.Pop();

        // The farthest ancestor is cloned first. With a null clonedParent it becomes a detached
        // root, and each later pop hangs off the previous clone.
        clonedParent = ReplaceNodeWithCloned(currentNode, clonedParent);
      }

      return clonedParent;
    }

    TreeNode ReplaceNodeWithCloned(TreeNode node, TreeNode clonedParent)
    {
      TreeNode clonedNode = CloneNode(node);

      // Cached before attaching, so repeated requests for the same item return this instance.
      mClonedNodesByItem[node.ItemId] = clonedNode;

      if (clonedParent == null)
        return clonedNode;

      // clonedParent was built from node's original parent, so its child list is expected to still
      // hold node itself. That entry is swapped for the clone.
      TreeNodeServer.ReplaceChildByReference(clonedParent, clonedNode, node);

      return clonedNode;
    }

    static TreeNode CloneNode(TreeNode node)
    {
      // The xlink wrapper is kept on the clone. Children are set with the list cloned, so
      // replacing a child on the clone leaves the original's list intact.
      TreeNode cloned = new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);
      if (XlinkTreeNode.IsXlinkNode(node))
        cloned = new XlinkTreeNode(cloned, XlinkTreeNode.GetXlink(node));

      if (node.HasChildren)
        TreeNodeServer.SetChildren(cloned, node, true);

      return cloned;
    }

    readonly Dictionary<object, TreeNode> mOriginalParentsByItemId;
    readonly Dictionary<object, TreeNode> mClonedNodesByItem = new Dictionary<object, TreeNode>();
  }
}
