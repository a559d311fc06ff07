/*
 * Serializable node of a named revision tree, holding a name, an optional RevisionInfo and a child
 * list that is created lazily. AddChild rejects a new child whose name matches an existing one
 * under the shared FSComparer, while AddChildWithoutChecks, and subclasses that override
 * NeedsCheckAdd, skip that test. Lookups, equality and change detection go through virtual
 * members, so subclasses can redefine names, item ids and comparison. Protected static helpers let
 * subclasses share or copy another node's child list and replace children in place.
 */
namespace PlasticPipe5.Codice.CM.Common.Tree
{
	using System;
	using System.Collections;

	[Serializable]
	public class TreeNode
	{
		public TreeNode(string name, RevisionInfo revInfo)
		{
			mName = name;
			mRevInfo = revInfo;
		}

		public TreeNode(string name,
						RevisionInfo revInfo,
						int itemfsprot)
			: this (name, revInfo)
		{
			ItemFSProtection = itemfsprot;
		}

		public RevisionInfo RevInfo
		{
			get { return mRevInfo; }
			set{ mRevInfo = value; }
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
				if (mRevInfo == null)
					return -1;
				else
					return mRevInfo.ItemId;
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
				if (mChildren == null || mChildren.Count == 0)
					return false;
				return true;
			}
		}

		/// <summary>
		/// -1 is kept when no protection is given, and Equals compares this value.
		/// </summary>
		public int ItemFSProtection = -1;

		public int ChildrenCount
		{
			get
			{
				return mChildren==null?0:mChildren.Count;
			}
		}

		public IEnumerable Children
		{
			get
			{
				return mChildren;
			}
		}

		public void AddChild(TreeNode node)
		{
			if (node.NeedsCheckAdd())
				CheckChildren(node);

			// The list is only created on the first add; HasChildren and ChildrenCount treat null
			// and empty alike, but Children returns null for a node that never had a child.
			if (mChildren == null)
				mChildren = new ArrayList();
			mChildren.Add(node);
		}

		public void AddChildWithoutChecks(TreeNode node)
		{
			if (mChildren == null)
				mChildren = new ArrayList();
			mChildren.Add(node);
		}

		public TreeNode GetChild(int index)
		{
			return mChildren[index] as TreeNode;
		}

		public TreeNode GetChildByName(string name)
		{
			if (!HasChildren)
				return null;
			foreach(TreeNode child in Children)
			{
				if (child.AreNamedEqual(name))
					return child;
			}
			return null;
		}

		public TreeNode GetChildByItemId(object itemId)
		{
			if (!HasChildren)
				return null;
			foreach(TreeNode child in Children)
			{
				if (child.HasSameItemId(itemId))
					return child;
			}
			return null;
		}

		public void RemoveChildAt(int index)
		{
			mChildren.RemoveAt(index);
		}

		public void RemoveChild(TreeNode child)
		{
			if (!HasChildren)
				return;
			mChildren.Remove(child);
		}

		public virtual void ClearChildren()
		{
			// Drops the reference instead of emptying the list, so a list shared through
			// ProtectedSetChildren stays intact for the other node.
			mChildren = null;
		}

		public ArrayList GetChildrenCopy()
		{
			// Shallow copy: the new list can be changed freely, but it holds the same node
			// objects.
			return mChildren == null ? new ArrayList() : new ArrayList(mChildren);
		}

		public override bool Equals(Object obj)
		{
			if (this == obj)
				return true;

			TreeNode tree = obj as TreeNode;
			if (tree == null)
				return false;

			if (Name != tree.Name)
				// Don't compare case-insentitive names,it's not necessary
				return false;

			if (!(ItemFSProtection == tree.ItemFSProtection))
				return false;

			// If either revision is null, the nodes are equal only when both are null; otherwise
			// only revision ids are compared, never item ids or children.
			if (RevInfo == null || tree.RevInfo == null)
				return (RevInfo == tree.RevInfo);

			return (RevInfo.Id == tree.RevInfo.Id);
		}

		public override int GetHashCode()
		{
			// Every node without a revision hashes to -1; the id is cast to int, which still
			// agrees with Equals because equal ids give equal hashes.
			return RevInfo == null ? -1 : (int)RevInfo.Id;
		}

		public virtual bool NodeChanged(TreeNode node)
		{
			// Reads RevInfo on both nodes with no null check, so both must have a revision.
			if (RevInfo.Id != node.RevInfo.Id)
				return true;

			// With equal ids but different runtime types, the other node's override makes the
			// decision.
			if (GetType() != node.GetType())
				return node.NodeChanged(this);

			return false;
		}

		public virtual bool IsDirectory()
		{
			return ( RevInfo != null && RevInfo.Type == EnumRevisionType.enDirectory);
		}

		protected virtual bool AreNamedEqual(string name)
		{
			return FSComparer.Get().IsSameName(Name, name);
		}

		protected virtual bool HasSameItemId(object itemId)
		{
			return ItemId.Equals(itemId);
		}

		protected virtual bool NeedsCheckAdd()
		{
			return true;
		}

		protected void CheckChildren(TreeNode node)
		{
			if (mChildren == null)
				return;
			foreach (TreeNode tree in mChildren)
			{
				// One full pass over the children for each add, so adding n children costs about
				// n*n/2 name comparisons.
				if (tree.AreNamedEqual(node.Name))
					throw new CmException("TREE_CANT_ADD_DUPLICATED_NAME", node.Name, Name);
			}
		}

		public int GetChildrenCountRecursive()
		{
			return GetNodeCountRecursive(this);
		}

		protected int GetNodeCountRecursive(TreeNode node)
		{
			// Counts descendants but not this node; e.g. a root with two children, one of which
			// has three children, gives 2 + 3 = 5.
			int totalNodes = node.ChildrenCount;

	    	if (node.ChildrenCount > 0)
	    	{
		    	foreach (TreeNode childTree in node.Children)
					totalNodes = totalNodes + childTree.GetChildrenCountRecursive();
			}

			return totalNodes;
		}

		protected static void ProtectedSetChildren(
			TreeNode instance,
			TreeNode node,
			bool bCloneList)
		{
			if (bCloneList)
			{
				// With bCloneList the list is copied shallowly, so later adds and removes stay
				// separate; without it both nodes share one list, and a change shows up in both.
				instance.mChildren = node.mChildren == null ?
					null : node.mChildren.Clone() as ArrayList;
				return;
			}
			instance.mChildren = node.mChildren;
		}

		protected static void ProtectedReplaceChildByItemId(
			TreeNode instance, TreeNode newNode, object itemId)
		{
			if (!instance.HasChildren)
				return;

			int i = 0;
			// Every child with a matching item id is replaced, not only the first one.
			while (i < instance.mChildren.Count)
			{
				TreeNode currentChild=instance.mChildren[i] as TreeNode;

				// Uses ItemId.Equals directly rather than HasSameItemId, so a subclass override of
				// HasSameItemId does not apply here.
				if (!currentChild.ItemId.Equals(itemId))
				{
					i++;
					continue;
				}
				instance.mChildren[i] = newNode;
				i++;
			}
		}

		protected static void ProtectedReplaceChildByReference(
			TreeNode instance, TreeNode newNode, TreeNode oldNode)
		{
			if (!instance.HasChildren)
				return;

			// As with the item-id version, every occurrence of oldNode is replaced, and matching
			// is by reference.
			int i = 0;
			while (i < instance.mChildren.Count)
			{
				if (instance.mChildren[i] != oldNode)
				{
					i++;
					continue;
				}
				instance.mChildren[i] = newNode;
				i++;
			}
		}

		protected string mName;
		RevisionInfo mRevInfo;
		protected ArrayList mChildren;
	}
}
