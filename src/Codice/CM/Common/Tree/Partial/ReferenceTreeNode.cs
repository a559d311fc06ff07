/*
 * Tree node carrying a revision id and revision type, with static helpers that test a TreeNode for
 * this kind and read those values.
 */
namespace Codice.CM.Common.Tree.Partial
{
    /// <summary>
    /// Represents a node in the partial tree that references another revision.
    /// </summary>
    [System.Serializable]
    public class ReferenceTreeNode : TreeNode
    {
        public long RevId { get { return mRevId; } }
        public EnumRevisionType RevType { get { return mType; } }

        public ReferenceTreeNode(
            string name,
            long revId,
            int itemFsProt,
            EnumRevisionType type)
            : base(name, null, itemFsProt)
        {
            mRevId = revId;
            mType = type;
        }

        /// <summary>
        /// Uses -1 as the item protection value.
        /// </summary>
        public ReferenceTreeNode(
            string name,
            long revId,
            EnumRevisionType type)
            : this(name, revId, -1, type)
        { }

        public static bool IsReference(TreeNode node)
        {
            return node is ReferenceTreeNode;
        }

        /// <summary>
        /// Callers must check IsReference first: for any other node the as-cast gives null and
        /// reading RevId throws NullReferenceException; GetRevisionType behaves the same.
        /// </summary>
        public static long GetRevisionId(TreeNode node)
        {
            ReferenceTreeNode treeNode = node as ReferenceTreeNode;
            return treeNode.RevId;
        }

        public static EnumRevisionType GetRevisionType(TreeNode node)
        {
            ReferenceTreeNode treeNode = node as ReferenceTreeNode;
            return treeNode.RevType;
        }

        /// <summary>
        /// Decided only by the stored revision type, with enDirectory giving true.
        /// </summary>
        public override bool IsDirectory()
        {
            return mType == EnumRevisionType.enDirectory;
        }

        long mRevId; // The target revision id this reference points to
        EnumRevisionType mType; // The revision type
    }
}
