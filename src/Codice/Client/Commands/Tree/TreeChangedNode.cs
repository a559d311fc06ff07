/*
 * Tree node that adds a parent link to the base tree, so each node can rebuild its own path. The
 * add, remove and clear overrides keep each TreeChangedNode child's mParent in step, while
 * children of other node types get no link. GetCmPath and GetClientPath climb that chain to the
 * root, joining names with '/' or with the platform separator. The parent link is excluded from
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Codice.Client.Commands.Xlinks;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Tree
{
    [Serializable]
    [DebuggerDisplay("{Name}: {mStatus}")]
    public class TreeChangedNode : WorkspaceTreeChangedNode
    {
        public TreeChangedNode()
        {
        }

        public TreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base(name, revInfo, status)
        {
        }

        public TreeChangedNode(
            ClientXlink xlink)
            : base(xlink)
        {
        }

        public ClientXlink ClientXLink
        {
            get { return Xlink as ClientXlink; }
        }

        /// <summary>
        /// True when a replaced revision is recorded, which SetAsCheckedInXlink does, and the node
        /// is also Xlinked.
        /// </summary>
        public bool IsCheckedInXlink
        {
            get { return mReplacedRevInfo != null && Xlinked; }
        }

        /// <summary>
        /// Records the current RevInfo as the replaced one; if RevInfo is null, IsCheckedInXlink
        /// stays false.
        /// </summary>
        public void SetAsCheckedInXlink()
        {
            mReplacedRevInfo = RevInfo;
        }

        public TreeChangedNode Parent { get { return mParent; } }

        /// <summary>
        /// The base add runs first; a child that is not a TreeChangedNode is still added, but gets
        /// no parent link.
        /// </summary>
        public override void AddChild(TreeNode node)
        {
            base.AddChild(node);

            TreeChangedNode childNode = node as TreeChangedNode;

            if (childNode == null)
                return;

            childNode.mParent = this;
        }

        public override void AddChildWithoutChecks(TreeNode node)
        {
            base.AddChildWithoutChecks(node);

            TreeChangedNode childNode = node as TreeChangedNode;

            if (childNode == null)
                return;

            childNode.mParent = this;
        }

        public override bool RemoveChild(TreeNode child)
        {
            bool wasRemoved = base.RemoveChild(child);

            TreeChangedNode changedChild = child as TreeChangedNode;

            if (changedChild != null)
                changedChild.mParent = null;

            return wasRemoved;
        }

        /// <summary>
        /// Matches by reference rather than equality, removes only the first match, and does
        /// nothing when the child is absent.
        /// </summary>
        public override void RemoveChildByReference(TreeNode child)
        {
            if (!HasChildren)
                return;

            for (int i = 0; i < mChildren.Count; i++)
            {
                if (!object.ReferenceEquals(mChildren[i], child))
                    continue;

                mChildren.RemoveAt(i);

                TreeChangedNode changedChild = child as TreeChangedNode;

                if (changedChild != null)
                    changedChild.mParent = null;

                return;
            }
        }

        /// <summary>
        /// Detaches every TreeChangedNode child before dropping the list; afterwards HasChildren is
        /// false because mChildren is null.
        /// </summary>
        public override void ClearChildren()
        {
            if (mChildren == null)
                return;

            foreach (TreeNode child in mChildren)
            {
                TreeChangedNode changedChild = child as TreeChangedNode;

                if (changedChild != null)
                    changedChild.mParent = null;
            }

            mChildren = null;
        }

        /// <summary>
        /// Builds the path by prefixing each ancestor's name plus '/'. Example: a root named ""
        /// with child "src" and grandchild "a.cs" gives "/src/a.cs"; a lone root named "" gives
        /// "/".
        /// </summary>
        public string GetCmPath()
        {
            TreeChangedNode curNode = this;
            CmAssert.AssertIsNotNull(curNode);

            string result = curNode.Name;

            for (TreeChangedNode parent = curNode.Parent;
                parent != null; parent = parent.Parent)
            {
                result = CombineCmPath(parent.Name, result);
            }

            if (result == string.Empty)
                result = "/";

            return result;
        }

        /// <summary>
        /// Unlike GetCmPath, ancestors with empty names are skipped, so no leading separator
        /// appears; a rooted second argument would make Path.Combine ignore wkPath. Example with
        /// '\' as separator: wkPath C:\wk and the chain "" &gt; "src" &gt; "a.cs" give
        /// C:\wk\src\a.cs.
        /// </summary>
        public string GetClientPath(string wkPath)
        {
            TreeChangedNode curNode = this;
            CmAssert.AssertIsNotNull(curNode);

            string result = curNode.Name;

            for (TreeChangedNode parent = curNode.Parent;
                 parent != null; parent = parent.Parent)
            {
                if (parent.Name.Length == 0)
                    continue;

                result = CombineClientPath(parent.Name, result);
            }

            result = Path.Combine(wkPath, result);
            return result;
        }

        /// <summary>
        /// Returns null both when there are no children and when the child at index is not a
        /// TreeChangedNode.
        /// </summary>
        public TreeChangedNode GetChildAt(int index)
        {
            if (!HasChildren)
                return null;

            return mChildren[index] as TreeChangedNode;
        }

        /// <summary>
        /// Unlike ClearChildren, this keeps the list object and leaves each removed child's mParent
        /// as it was.
        /// </summary>
        protected void CleanChildren()
        {
            if (!HasChildren)
                return;

            mChildren.Clear();
        }

        static string CombineCmPath(string path1, string path2)
        {
            // WARNING!! cross-platform: on UNIX systems CM path will be:
            // .. /folder/fileName
            return path1 + "/" + path2;
        }

        /// <summary>
        /// Copies the children into a new list sized to ChildrenCount, so the copy can be walked
        /// apart from later changes to the node's children.
        /// </summary>
        public static List<TreeNode> GetChildrenToContinueWalking(TreeNode node)
        {
            List<TreeNode> children = new List<TreeNode>(node.ChildrenCount);

            foreach (TreeNode child in node.Children)
                children.Add(child);

            return children;
        }

        static string CombineClientPath(string path1, string path2)
        {
            return path1 + Path.DirectorySeparatorChar + path2;
        }

        /// <summary>
        /// Not serialized, so it is rebuilt only as children are added again through the overrides.
        /// </summary>
        [NonSerialized]
        protected TreeChangedNode mParent;
    }
}
