/*
 * Extends ChangedNode so a node remembers the revision and filesystem protection it had before
 * being replaced, and Reset can put them back. The sentinel -2 marks "no saved protection", which
 * keeps it apart from the -1 default. A saved revision does not count as replaced on xlinked
 * nodes. The clone overloads all lead to the most specific one, which copies the saved values and
 * then the ChangedNode fields.
 */
namespace Codice.CM.Common.Tree
{
    public class WorkspaceTreeChangedNode : ChangedNode
    {
        public WorkspaceTreeChangedNode() { }

        public WorkspaceTreeChangedNode(string name,
                                        RevisionInfo revInfo,
                                        TreeNodeStatus status)
             : base(name, revInfo, status) { }

        public WorkspaceTreeChangedNode(Xlink xlink)
            : base(xlink) { }

        public RevisionInfo ReplacedRevInfo
        {
            get { return mReplacedRevInfo; }
        }

        public int ReplacedFsProtection
        {
            get { return mReplacedItemFsProtection; }
        }

        public bool Replaced
        {
            // A saved revision is ignored while the node is xlinked.
            get { return mReplacedRevInfo != null && !Xlinked; }
        }

        public bool ReplaceCopied
        {
            get { return (Status == TreeNodeStatus.Copied) && Replaced; }
        }

        public bool SimpleCopied
        {
            get { return (Status == TreeNodeStatus.Copied) && !Replaced; }
        }

        public bool IsReplacedFsProtection
        {
            // object.Equals boxes both ints and compares their values. Any saved value other than
            // -2, -1 included, counts as set.
            get { return !Equals(mReplacedItemFsProtection, NULL_ITEM_FS_PROTECTION); }
        }

        public void SetAsReplaced(RevisionInfo prevRevInfo)
        {
            // Only records the earlier revision. The node's current RevInfo is not changed here.
            mReplacedRevInfo = prevRevInfo;
        }

        public void SetAsReplacedFsProtection(int prevItemFsProtection)
        {
            mReplacedItemFsProtection = prevItemFsProtection;
        }

        public void CleanReplacedFsProtection()
        {
            mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;
        }

        public override void CloneWithoutReferencesTo(TreeNode node)
        {
            // Redirects to the most specific overload so the saved values are copied too.
            if (node is WorkspaceTreeChangedNode)
            {
                this.CloneWithoutReferencesTo((WorkspaceTreeChangedNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        public override void CloneWithoutReferencesTo(ChangedNode node)
        {
            // Same redirect for callers that hold the target typed as ChangedNode.
            if (node is WorkspaceTreeChangedNode)
            {
                this.CloneWithoutReferencesTo((WorkspaceTreeChangedNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        public virtual void CloneWithoutReferencesTo(WorkspaceTreeChangedNode node)
        {
            // Both saved values are copied before the ChangedNode and TreeNode fields.
            node.mReplacedRevInfo = mReplacedRevInfo;
            node.mReplacedItemFsProtection = mReplacedItemFsProtection;
            base.CloneWithoutReferencesTo((ChangedNode)node);
        }

        public override void Reset()
        {
            // Restores the saved protection first and resets the sentinel, so a second Reset
            // restores nothing.
            if (IsReplacedFsProtection)
            {
                this.ItemFSProtection = mReplacedItemFsProtection;
                mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;
            }

            // An xlinked node keeps its saved revision here, because Replaced is false for it.
            if (Replaced)
            {
                UpdateRevisionInfo(mReplacedRevInfo);
                mReplacedRevInfo = null;
            }

            base.Reset();
        }

        /// <summary>
        /// Differenciate a NULL VALUE inside the XML structure that calls this class and
        /// a NoItem value for the FsProtection
        /// </summary>
        public const int NULL_ITEM_FS_PROTECTION = -2;
        protected RevisionInfo mReplacedRevInfo = null;
        /// <summary>
        /// Starts at the sentinel, so a new node reports no saved protection.
        /// </summary>
        int mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;
    }
}
