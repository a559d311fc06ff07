/*
 * Defines TreeNode, a node of an item tree with a name, a RevisionInfo, a filesystem protection
 * value and a child list that is created lazily. A null list and an empty list both count as no
 * children. Children whose IsReachable override returns false are ignored by the lookups and by
 * AddChild's unique-name check, which uses FSComparer. Protected static helpers let subclasses
 * share, replace or overwrite another node's child list. TreePrinter writes a whole tree to Trace,
 * one node per line.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class TreeNode
    {
        public TreeNode() { }

        public TreeNode(string name,
                        RevisionInfo revInfo)
        {
            mName = name;
            mRevInfo = revInfo;
        }

        public TreeNode(string name,
                        RevisionInfo revInfo,
                        int itemfsprot)
            : this(name, revInfo)
        {
            ItemFSProtection = itemfsprot;
        }

        public RevisionInfo RevInfo
        {
            get { return mRevInfo; }
            set { mRevInfo = value; }
        }

        public virtual string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public virtual object ItemId
        {
            get
            {
                // Without a RevInfo the item id is a boxed int -1.
                if (RevInfo == null)
                    return -1;

                return RevInfo.ItemId;
            }
        }

        public void UpdateRevisionInfo(RevisionInfo revInfo)
        {
            mRevInfo = revInfo;
        }

        public bool HasChildren
        {
            get
            {
                // A list emptied by removals reports no children, just like a list that was never
                // created.
                if (mChildren == null || mChildren.Count == 0)
                    return false;

                return true;
            }
        }

        public int ChildrenCount
        {
            get
            {
                if (mChildren != null)
                    return mChildren.Count;

                return 0;
            }
        }

        public IEnumerable<TreeNode> Children
        {
            // Can return null when no child was ever added or after ClearChildren, so callers
            // check HasChildren first.
            get { return mChildren; }
        }

        public virtual void AddChild(TreeNode node)
        {
            // The name check runs only for reachable nodes, so a deleted node may share a name
            // with a live sibling. The check runs before the list is created or added to, so a
            // rejected node leaves the children unchanged.
            if (node.IsReachable())
                CheckChildren(node);

            if (mChildren == null)
                mChildren = new List<TreeNode>();

            mChildren.Add(node);
        }

        public virtual void AddChildWithoutChecks(TreeNode node)
        {
            // Skips the duplicate-name check. The caller is responsible for unique names.
            if (mChildren == null)
                mChildren = new List<TreeNode>();

            mChildren.Add(node);
        }

        public TreeNode GetChild(int index)
        {
            // Requires an existing child list and an index in range, or the list access throws.
            return mChildren[index];
        }

        public TreeNode GetChildByName(string name)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                // Returns the first reachable child whose name matches under the filesystem name
                // rules from FSComparer, or null if none matches.
                if (child.IsReachable() &&
                    FSComparer.Get().IsSameName(child.mName, name))
                    return child;
            }

            return null;
        }

        public TreeNode GetChildByName(string name, StringComparison nameComparison)
        {
            return this.GetChildByName(name.AsSpan(), nameComparison);
        }

        public TreeNode GetChildByName(ReadOnlySpan<char> name, StringComparison nameComparison)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                // Uses the caller's comparison instead of FSComparer, for example
                // OrdinalIgnoreCase. Unreachable children are still skipped.
                if (child.IsReachable() &&
                    name.Equals(child.mName.AsSpan(), nameComparison))
                    return child;
            }

            return null;
        }

        public TreeNode GetChildByItemId(object itemId)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                // Compares with object.Equals on boxed values, so a value matches only when its
                // type matches too. A boxed int -1 does not equal a boxed long -1.
                if (child.IsReachable() &&
                    child.ItemId.Equals(itemId))
                    return child;
            }

            return null;
        }

        public virtual void RemoveChildAt(int index)
        {
            // Requires an existing child list.
            mChildren.RemoveAt(index);
        }

        public virtual bool RemoveChild(TreeNode child)
        {
            if (!HasChildren)
                return false;

            // List.Remove uses the overridden Equals, so it removes the first child equal by name
            // and revision, which may not be the instance passed. RemoveChildByReference removes
            // by identity.
            return mChildren.Remove(child);
        }

        public virtual void RemoveChildByReference(TreeNode child)
        {
            if (!HasChildren)
                return;

            // Removes only the first occurrence of this exact instance.
            for (int i = 0; i < mChildren.Count; i++)
            {
                if (ReferenceEquals(mChildren[i], child))
                {
                    mChildren.RemoveAt(i);
                    return;
                }
            }
        }

        // Optimization to avoid frequent List.Capacity modifications
        public void InitChildrenWithKnownSize(int size)
        {
            // Assigning a new list discards any current children.
            mChildren = new List<TreeNode>(size);
        }

        public virtual void ClearChildren()
        {
            // Children returns null after this call.
            mChildren = null;
        }

        /// <summary>
        /// Gives an empty list when there are no children. The copy is shallow.
        /// </summary>
        public List<TreeNode> GetChildrenCopy()
        {
            return mChildren == null ? new List<TreeNode>() : new List<TreeNode>(mChildren);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            TreeNode node = obj as TreeNode;

            if (node == null)
                return false;

            // Compares name, filesystem protection and revision id. Children are not compared.
            if (Name != node.Name)
                return false;

            if (ItemFSProtection != node.ItemFSProtection)
                return false;

            if ((RevInfo == null || node.RevInfo == null))
                return RevInfo == node.RevInfo;

            return node.RevInfo.Id == RevInfo.Id;
        }

        public override int GetHashCode()
        {
            // The revision id is cast to int. Nodes equal under Equals share an id and therefore a
            // hash.
            if (RevInfo != null)
                return (int)RevInfo.Id;

            return -1;
        }

        public virtual bool NodeChanged(TreeNode node)
        {
            // When the revision ids match but the runtime types differ, the other node's override
            // decides. Example: a TreeNode against a checked-out ChangedNode with the same id gets
            // true from ChangedNode.NodeChanged.
            if (RevInfo.Id != node.RevInfo.Id)
                return true;

            if (GetType() != node.GetType())
                return node.NodeChanged(this);

            return false;
        }

        public virtual bool IsDirectory()
        {
            if (RevInfo == null)
                return false;

            return RevInfo.Type == EnumRevisionType.enDirectory;
        }

        public virtual bool IsSymlink()
        {
            if (RevInfo == null)
                return false;
            return RevInfo.Type == EnumRevisionType.enSymLink;
        }

        public int GetChildrenCountRecursive()
        {
            // Counts every descendant but not this node, unreachable ones included. Example: two
            // children, one of which has three children, gives 2 + 3 = 5.
            return GetNodeCountRecursive(this);
        }

        public virtual void CloneWithoutReferencesTo(TreeNode node)
        {
            // The target's Name setter is virtual, so an XlinkTreeNode target also renames its
            // Xlink. RevInfo is shared by reference, and children are not copied.
            node.Name = mName;
            node.RevInfo = mRevInfo;
            node.ItemFSProtection = ItemFSProtection;
        }

        protected virtual bool IsReachable() { return true; }

        protected void CheckChildren(TreeNode node)
        {
            if (mChildren == null)
                return;

            foreach (TreeNode child in mChildren)
            {
                // Throws TREE_CANT_ADD_DUPLICATED_NAME with the new name and this node's name when
                // a reachable sibling has the same name.
                if (child.IsReachable())
                    if (FSComparer.Get().IsSameName(child.mName, node.mName))
                        throw new CmException("TREE_CANT_ADD_DUPLICATED_NAME",
                            new object[] { node.mName, mName });
            }
        }

        protected int GetNodeCountRecursive(TreeNode node)
        {
            // Starts with the direct children, then adds each child's own descendant count.
            int count = node.ChildrenCount;

            if (!node.HasChildren)
                return count;

            foreach (TreeNode n in node.Children)
            {
                count += n.GetChildrenCountRecursive();
            }

            return count;
        }

        protected static void ProtectedSetChildren(
            TreeNode instance,
            TreeNode node,
            bool bCloneList)
        {
            // Without cloning, both nodes share one list instance, so adding to or removing from
            // one changes the other.
            if (!bCloneList)
            {
                instance.mChildren = node.mChildren;
                return;
            }

            // With cloning, the copy is shallow: a new list that holds the same child nodes.
            instance.mChildren = node.mChildren == null ?
                null : new List<TreeNode>(node.mChildren);
        }

        // Optimization: pass child list reference 
        // previously cloned by the caller when needed
        protected static void ProtectedSetChildren(
            TreeNode instance,
            List<TreeNode> children)
        {
            instance.mChildren = children;
        }

        protected static void ProtectedReplaceChildByItemId(
            TreeNode instance,
            TreeNode newNode, 
            object itemId)
        {
            // Replaces every child whose ItemId matches, unreachable children included. Does
            // nothing when there are no children.
            if (!instance.HasChildren)
                return;

            for (int i = 0; i < instance.mChildren.Count; i++)
            {
                TreeNode aChild = instance.mChildren[i];

                if (aChild.ItemId.Equals(itemId))
                    instance.mChildren[i] = newNode;
            }
        }

        protected static void ProtectedReplaceChildByReference(
            TreeNode instance,
            TreeNode newNode,
            TreeNode oldNode)
        {
            if (!instance.HasChildren)
                return;

            // Replaces every slot that holds oldNode itself, not children that are merely equal to
            // it.
            for (int i = 0; i < instance.mChildren.Count; i++)
            {
                if (ReferenceEquals(instance.mChildren[i], oldNode))
                    instance.mChildren[i] = newNode;
            }
        }

        protected static void ProtectedUpdateChild(
            TreeNode instance,
            TreeNode newChild,
            int childIndex)
        {
            // No checks beyond the list's own: the list must exist and the index must be in range.
            instance.mChildren[childIndex] = newChild;
        }

        protected string mName;

        private RevisionInfo mRevInfo;
        protected List<TreeNode> mChildren;

        /// <summary>
        /// Defaults to -1 when no protection value is given.
        /// </summary>
        public int ItemFSProtection = -1;
    }

    public class TreePrinter
    {
        /// <summary>
        /// The root is indented by 2 spaces, and each deeper level adds 4 more.
        /// </summary>
        public static void PrintTree(string name, TreeNode tree)
        {
            System.Diagnostics.Trace.WriteLine(name);
            Print(tree, 2, "/");
        }

        static void Print(TreeNode tree, int level, string path)
        {
            // Collapses the doubled slash from joining. Example: path "/" and name "src" give
            // "//src", which becomes "/src". A child "a" below it then gives "/src/a".
            string newPath = (path + "/" + tree.Name).Replace("//", "/");
            string formatStr;
            // Nodes without a RevInfo are printed as xlinks. Fields are left empty when no Xlink
            // is found.
            if (tree.RevInfo == null)
            {
                Xlink xlink = GetXlink(tree);
                formatStr = "{0}{1} xlink: {2} cset:{3} repname: {4}";
                System.Diagnostics.Trace.WriteLine(string.Format(formatStr,
                    "".PadLeft(level),
                    newPath,
                    xlink == null ? "" : xlink.GUID.ToString(),
                    xlink == null ? "" : xlink.ChangesetGuid.ToString(),
                    xlink == null || xlink.RepSpec == null ? "" : xlink.RepSpec.Name));
            }
            else
            {
                formatStr = "{0}{1} revId: {2} itemId:{3} cset: {4}";
                System.Diagnostics.Trace.WriteLine(string.Format(formatStr,
                    "".PadLeft(level),
                    newPath,
                    tree.RevInfo.Id,
                    tree.RevInfo.ItemId,
                    tree.RevInfo.Changeset));
            }

            if (tree.Children == null)
                return;

            foreach (TreeNode child in tree.Children)
            {
                Print(child, level + 4, newPath);
            }
        }

        static Xlink GetXlink(TreeNode node)
        {
            // Checks XlinkTreeNode first and then ChangedNode.Xlink. Any other node type yields
            // null.
            if (XlinkTreeNode.IsXlinkNode(node))
                return XlinkTreeNode.GetXlink(node);

            ChangedNode changedNode = node as ChangedNode;
            if (changedNode == null)
                return null;

            return changedNode.Xlink;
        }
    }
}
