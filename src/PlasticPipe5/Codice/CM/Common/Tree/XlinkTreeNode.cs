/*
 * A tree node standing for an xlink. It takes its revision, protection and children from a wrapped
 * node and its name from the xlink, and keeps the node name and the xlink name in step.
 */
namespace PlasticPipe5.Codice.CM.Common.Tree
{
    [System.Serializable]
    public class XlinkTreeNode : TreeNode
    {
        /// <summary>
        /// The name comes from the xlink, not from the wrapped node. The node's children are taken
        /// over through ProtectedSetChildren.
        /// </summary>
        public XlinkTreeNode(TreeNode node, Xlink xlink) :
            base(xlink.Name, node.RevInfo, node.ItemFSProtection)
        {
            TreeNode.ProtectedSetChildren(this, node, false);
            mXlink = xlink;
        }

        public Xlink Xlink { get { return mXlink; } }

        public override object ItemId
        {
            get
            {
                return mXlink.GUID;
            }
        }

        public override string Name
        {
            get
            {
                return base.Name;
            }
            // Renaming the node renames the held xlink too.
            set
            {
                base.Name = value;
                mXlink.Name = value;
            }
        }

        /// <summary>
        /// Always false, even though the node holds children.
        /// </summary>
        public override bool IsDirectory()
        {
            return false;
        }

        /// <summary>
        /// mXlink is assigned first, so the Name setter writes to the new xlink rather than the old
        /// one.
        /// </summary>
        public void UpdateXlink(Xlink xlink)
        {
            mXlink = xlink;
            Name = xlink.Name;
        }

        public static bool IsXlinkNode(TreeNode node)
        {
            return node is XlinkTreeNode;
        }

        public static Xlink GetXlink(TreeNode node)
        {
            XlinkTreeNode xlinkNode = node as XlinkTreeNode;
            if (xlinkNode == null)
                return null;

            return xlinkNode.Xlink;
        }

        Xlink mXlink;
    }
}
