/*
 * A tree node that carries a change status, plus optional checkin data and an optional xlink, for
 * trees of pending or merged changes. Flags derived from the status hide nodes that are deleted or
 * moved away from name lookups, item-id lookups and add checks. Equality compares status, name and
 * either the xlink GUID or the revision id and repository.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common.Tree
{
    [Serializable]
    public class ChangedNode : TreeNode
    {
        public CheckinItemData CheckinData;

        protected TreeNodeStatus mStatus;

        public Xlink Xlink;

        public bool CheckedOut = false;

        public ChangedNode(
        string name, RevisionInfo revInfo,
        TreeNodeStatus status) : base(name, revInfo)
        {
            mStatus = status;
        }

        /// <summary>
        /// An xlink-only node: empty name, no revision, and a status cast from 0. ItemId then comes
        /// from the xlink GUID.
        /// </summary>
        public ChangedNode(Xlink xlink) : this(string.Empty, null, 0)
        {
            Xlink = xlink;
        }

        /// <summary>
        /// A checked-out node always counts as changed, and so does any comparison against a
        /// directory. A plain file counts as changed only when the revision ids differ. Both nodes
        /// must have revision info.
        /// </summary>
        public override bool NodeChanged(TreeNode node)
        {
            if (CheckedOut)
                return true;
            if (RevInfo.Id != node.RevInfo.Id)
                return true;
            if (node.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the revision type first, then the checkin data type. Having children is the last
        /// fallback.
        /// </summary>
        public override bool IsDirectory()
        {
            if (RevInfo != null)
                return RevInfo.Type == EnumRevisionType.enDirectory;

            if (CheckinData != null)
                return CheckinData.Type == EnumRevisionType.enDirectory;

            return HasChildren; // dirty
        }
    
        /// <summary>
        /// Deleted and moved-source nodes never match a name, so name lookups skip them.
        /// </summary>
        protected override bool AreNamedEqual(string name)
        {
            return !Deleted && !MovedSrc && 
                   FSComparer.Get().IsSameName(Name, name);
        }

        protected override bool HasSameItemId(object itemId)
        {
            return !Deleted && !MovedSrc && ItemId.Equals(itemId);
        }

        protected override bool NeedsCheckAdd()
        {
            if (Deleted || MovedSrc)
                return false;
            return true;
        }

        /// <summary>
        /// For xlinked nodes, after status and name match only the xlink GUID decides. When either
        /// node lacks revision info, the two are equal only if both lack it.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            ChangedNode changed = obj as ChangedNode;

            if (changed == null)
                return false;

            if (Status != changed.Status)
                return false;
            if (Name != changed.Name)
                return false;

            if (Xlinked != changed.Xlinked)
                return false;

            if (Xlinked)
                return Xlink.GUID == changed.Xlink.GUID;

            if (RevInfo == null || changed.RevInfo == null)
                return RevInfo == changed.RevInfo;

            if (RevInfo.Id != changed.RevInfo.Id)
                return false;

            return RevInfo.RepId.Equals(changed.RevInfo.RepId);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public TreeNodeStatus Status
        {
            set { mStatus = value; }
            get { return mStatus; }
        }

        /// <summary>
        /// Prefers the xlink GUID, then the revision's item id, and returns boxed -1 when neither
        /// exists.
        /// </summary>
        public override object ItemId
        {
            get
            {
                if (Xlink != null)
                    return Xlink.GUID;

                if (RevInfo != null)
                    return RevInfo.ItemId;

                return -1;
            }
        }
    
        public bool Moved
        {
            get { return MovedSrc || MovedDst; }
        }

        public bool MovedSrc
        {
            get { return Status == TreeNodeStatus.MovedSrc; }
        }

        public bool MovedDst
        {
            get { return Status == TreeNodeStatus.MovedDst; }
        }

        public bool Deleted
        { 
            get { return Status == TreeNodeStatus.Deleted; }
        }

        public bool Copied
        {
            get { return Status == TreeNodeStatus.Copied; }
        }

        public bool Added
        { 
            get { return Status == TreeNodeStatus.Added; }
        }

        public bool Normal
        {
            get { return Status == TreeNodeStatus.Normal; }
        }

        public bool Xlinked
        {
            get
            {
                return Xlink != null;
            }
        }
    }
}
