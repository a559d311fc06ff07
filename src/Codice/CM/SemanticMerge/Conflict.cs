using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// A declaration both contributors changed in ways that can't be put together. Any node is
    /// null where that contributor doesn't hold the declaration.
    /// </summary>
    public class Conflict
    {
        public enum ConflictType
        {
            ChangeChange,
            DeleteChange,
            ChangeDelete,
            AddAdd,
            MoveMove
        }

        public ConflictType Type { get; private set; }
        public TreeNode BaseNode { get; private set; }
        public TreeNode SrcNode { get; private set; }
        public TreeNode DstNode { get; private set; }

        public Conflict(ConflictType type, TreeNode baseNode, TreeNode srcNode, TreeNode dstNode)
        {
            Type = type;
            BaseNode = baseNode;
            SrcNode = srcNode;
            DstNode = dstNode;
        }

        public override string ToString()
        {
            TreeNode node = DstNode ?? SrcNode ?? BaseNode;
            return string.Format("{0} conflict on {1}", Type, node);
        }
    }
}
