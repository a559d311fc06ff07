/*
 * Tree node that stands for a revision by id and revision type, passing null as the base's second
 * argument. The static helpers test or read these values through a plain TreeNode.
 */
using System;
using PlasticPipe5.Codice.CM.Common.Repositories;

namespace PlasticPipe5.Codice.CM.Common.Tree.Partial
{
    [Serializable]
    public class ReferenceTreeNode : TreeNode
    {
        public long RevId { get { return mRevId; } }
        public EnumRevisionType RevType { get { return mType; } }

        /// <summary>
        /// Directory status comes only from the stored revision type.
        /// </summary>
        public override bool IsDirectory()
        {
            return mType == EnumRevisionType.enDirectory;
        }

        public ReferenceTreeNode(
            string name, long revId,
            int itemFsProt, EnumRevisionType type)
            : base(name, null, itemFsProt)
        {
            mRevId = revId;
            mType = type;
        }

        /// <summary>
        /// Passes -1 as the item file-system protection value.
        /// </summary>
        public ReferenceTreeNode(
            string name, long revId, EnumRevisionType type)
            : this(name, revId, -1, type)
        {
        }

        public static bool IsReference(TreeNode node)
        {
            return node is ReferenceTreeNode;
        }

        public static long GetRevisionId(TreeNode node)
        {
            // Uses as, so a node that is not a ReferenceTreeNode becomes null and reading RevId
            // throws NullReferenceException; call IsReference first. GetRevisionType behaves the
            // same way.
            return (node as ReferenceTreeNode).RevId;
        }

        public static EnumRevisionType GetRevisionType(TreeNode node)
        {
            return (node as ReferenceTreeNode).RevType;
        }

        long mRevId;
        EnumRevisionType mType;
    }
}
