/*
 * Defines XlinkTreeNode, a tree node that stands for an xlink. Its item id is the Xlink GUID, it
 * never reports itself as a directory, and setting its name also renames the held Xlink object.
 * The node can wrap an existing node's revision, protection and children. The static helpers test
 * for an xlink node or fetch its Xlink without casting.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class XlinkTreeNode : TreeNode
    {
        public XlinkTreeNode() { }

        public XlinkTreeNode(Xlink xlink, RevisionInfo revInfo, int itemfsprot)
            : base(xlink.Name, revInfo, itemfsprot)
        {
            mXlink = xlink;
        }

        public XlinkTreeNode(TreeNode node, Xlink xlink)
            : base(xlink.Name, node.RevInfo, node.ItemFSProtection)
        {
            // The child list is shared with the wrapped node, not copied, so changes show in both.
            ProtectedSetChildren(this, node, false);
            mXlink = xlink;
        }

        public Xlink Xlink
        {
            get { return mXlink; }
        }

        public override object ItemId
        {
            // Requires an Xlink. The parameterless constructor leaves it null.
            get { return mXlink.GUID; }
        }

        public override string Name
        {
            get { return base.Name; }

            set
            {
                base.Name = value;
                // Keeps the node name and the Xlink name equal. Other holders of the same Xlink
                // object see the rename.
                mXlink.Name = value;
            }
        }
           
        public override bool IsDirectory()
        {
            return false;
        }

        public void UpdateXlink(Xlink xlink)
        {
            // The field is assigned first so that the Name setter writes into the new Xlink.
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

        public override void CloneWithoutReferencesTo(TreeNode node)
        {
            if (node is XlinkTreeNode)
            {
                this.CloneWithoutReferencesTo((XlinkTreeNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        public void CloneWithoutReferencesTo(XlinkTreeNode node)
        {
            // The clone shares the same Xlink instance.
            node.mXlink = mXlink;
            base.CloneWithoutReferencesTo(node);
        }

        Xlink mXlink;
    }
}
