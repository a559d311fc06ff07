/*
 * Defines ChangedNode, a tree node that records how an item changed: a status, a checkout flag,
 * optional checkin data and an optional Xlink. The status feeds IsReachable, so deleted nodes and
 * move sources are skipped by TreeNode's name and item-id lookups and by its duplicate-name check.
 * NodeChanged decides whether a node's revision must be checked in. CloneWithoutReferencesTo
 * copies this state down the type chain but leaves children and the move reference behind.
 * CheckinItemData and CheckinException carry per-item checkin values and failures.
 */
using System;
using System.Diagnostics;

namespace Codice.CM.Common.Tree
{
    [DebuggerDisplay("Name={Name}, Status={Status}, CO={CheckedOut}, ItemId={ItemId}")]
    [Serializable]
    public class ChangedNode : TreeNode
    {
        public ChangedNode() { }

        public ChangedNode(string name,
                           RevisionInfo revInfo,
                           TreeNodeStatus status)
            : base(name, revInfo)
        {
            mStatus = status;
        }

       /// <summary>
       /// An xlink node has an empty name and no RevInfo, so ItemId returns the Xlink GUID and
       /// Equals compares GUIDs.
       /// </summary>
       public ChangedNode(Xlink xlink)
            : this(string.Empty, null, TreeNodeStatus.Normal)
        {
            Xlink = xlink;
        }

        // Returns true if the tree (this) has a modification that candidates the revision of node to checkin.
        // "CheckedOut" signals that the revision associated with node needs to be updated.
        public override bool NodeChanged(TreeNode node)
        {
            // The checks run in order: checked out, then differing revision ids, then a revision
            // of type enNone on the other node. Both nodes need a RevInfo. Example: ids 5 and 5,
            // not checked out, other type enFile: every test fails and the result is false.
            if (CheckedOut)
                return true;

            if (RevInfo.Id != node.RevInfo.Id)
                return true;

            if (node.RevInfo.Type == EnumRevisionType.enNone)
                return true;

            return false;
        }

        public override bool IsDirectory()
        {
            // Falls back from RevInfo to CheckinData and then to the presence of children. A node
            // with neither but with children counts as a directory.
            if (RevInfo != null)
                return RevInfo.Type == EnumRevisionType.enDirectory;

            if (CheckinData != null)
                return CheckinData.Type == EnumRevisionType.enDirectory;

            return HasChildren;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            ChangedNode node = obj as ChangedNode;

            if (node == null)
                return false;

            // Status and Name are compared first. Xlinked nodes are then compared only by GUID.
            // Other nodes must have matching item id, revision id and repository id.
            if (Status != node.Status)
                return false;

            if (Name != node.Name)
                return false;

            if (Xlinked != node.Xlinked)
                return false;

            if (Xlinked)
                return Xlink.GUID == node.Xlink.GUID;

            // If either node lacks a RevInfo, the nodes are equal only when both lack one.
            if ((RevInfo == null || node.RevInfo == null))
                return RevInfo == node.RevInfo;

            if (RevInfo.ItemId != node.RevInfo.ItemId)
                return false;

            if (RevInfo.Id != node.RevInfo.Id)
                return false;

            return RevInfo.RepId.Equals(node.RevInfo.RepId);
        }

        public override int GetHashCode()
        {
            // Uses the base hash: the revision id, or -1 when there is no RevInfo.
            return base.GetHashCode();
        }

        public TreeNodeStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }

        public override object ItemId
        {
            get
            {
                // The Xlink GUID takes priority over the revision item id. The result is a boxed
                // -1 when neither exists.
                if (Xlink != null)
                    return Xlink.GUID;

                if (RevInfo != null)
                    return RevInfo.ItemId;

                return -1;
            }
        }

        public bool Moved
        {
            // True for either end of a move.
            get { return this.MovedSrc || this.MovedDst; }
        }

        public bool MovedSrc
        {
            get { return this.Status == TreeNodeStatus.MovedSrc; }
        }

        public bool MovedDst
        {
            get { return this.Status == TreeNodeStatus.MovedDst; }
        }

        public bool Deleted
        {
            get { return this.Status == TreeNodeStatus.Deleted; }
        }

        public bool Copied
        {
            get { return this.Status == TreeNodeStatus.Copied; }
        }

        public bool Added
        {
            get { return this.Status == TreeNodeStatus.Added; }
        }

        public bool Normal
        {
            get { return this.Status == TreeNodeStatus.Normal; }
        }

        public bool Xlinked
        {
            get { return this.Xlink != null; }
        }

        public override void CloneWithoutReferencesTo(TreeNode node)
        {
            // Routes to the ChangedNode overload when the target can hold the extra fields.
            // Otherwise only the base fields are copied.
            if (node is ChangedNode)
            {
                this.CloneWithoutReferencesTo((ChangedNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        public virtual void CloneWithoutReferencesTo(ChangedNode node)
        {
            // CheckinData and Xlink are assigned as references, so the clone shares those objects.
            // The move reference and the children are not copied.
            node.CheckinData = CheckinData;
            node.CheckedOut = CheckedOut;
            node.Xlink = this.Xlink;
            node.Status = mStatus;
            base.CloneWithoutReferencesTo(node);
        }

        public ChangedNode GetMoveReference()
        {
            // The move reference is stored as given, is not copied by the clone methods, and is
            // cleared by Reset.
            return mMoveReference;
        }

        public void SetMoveReference(ChangedNode reference)
        {
            mMoveReference = reference;
        }

        public virtual void Reset()
        {
            // Restores Normal status and clears checkout and the move reference. RevInfo, Xlink
            // and CheckinData are kept.
            mStatus = TreeNodeStatus.Normal;
            CheckedOut = false;
            mMoveReference = null;
        }

        protected override bool IsReachable()
        {
            // Deleted nodes and move-source nodes are hidden from lookups and from duplicate-name
            // checks.
            return (mStatus != TreeNodeStatus.Deleted &&
                    mStatus != TreeNodeStatus.MovedSrc);
        }

        /// <summary>
        /// Read by IsDirectory when RevInfo is null.
        /// </summary>
        public CheckinItemData CheckinData;
        public bool CheckedOut;
        public Xlink Xlink;

        protected TreeNodeStatus mStatus;
        protected ChangedNode mMoveReference;
    }

    [Serializable]
    public class CheckinItemData
    {
        public CheckinItemData() { }

        /// <summary>
        /// Defaults: Hash starts as HashInfo.Empty, and ItemFSProtection and NewId start at -1.
        /// </summary>
        public long Size;
        public EnumRevisionType Type;
        public HashInfo Hash = HashInfo.Empty;
        public int ItemFSProtection = -1;
        public long NewId = -1L;
    }

    [Serializable]
    public class CheckinException
    {
        /// <summary>
        /// Pairs the item id of a failed item with the exception raised for it.
        /// </summary>
        public CheckinException(
            object itemId,
            CmException ex)
        {
            ItemId = itemId;
            Exception = ex;
        }

        public object ItemId;
        public CmException Exception;
    }
}
