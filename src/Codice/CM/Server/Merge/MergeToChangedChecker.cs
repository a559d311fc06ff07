using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Tells which items the changed tree of a server-side merge really adds, replaces, moves or
    /// deletes, so only those get revision merges. Nodes that are only checked out because a
    /// child changed count as unchanged.
    /// </summary>
    internal class MergeToChangedChecker
    {
        internal static MergeToChangedChecker Build(ChangedNode chgTree)
        {
            MergeToChangedChecker result = new MergeToChangedChecker();

            if (chgTree == null)
                return result;

            Stack<TreeNode> pending = new Stack<TreeNode>();
            pending.Push(chgTree);

            while (pending.Count > 0)
            {
                TreeNode node = pending.Pop();

                ChangedNode changedNode = node as ChangedNode;
                if (changedNode != null)
                    result.Add(changedNode);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    pending.Push(child);
            }

            return result;
        }

        /// <summary>
        /// The item is in the result with a revision of its own: added, copied or replaced.
        /// </summary>
        internal bool IsAdded(object itemId)
        {
            return mAdded.Contains(itemId);
        }

        internal bool IsReplaced(object itemId)
        {
            return mReplaced.Contains(itemId);
        }

        internal bool IsMoved(object itemId)
        {
            return mMoved.Contains(itemId);
        }

        internal bool IsDeleted(object itemId)
        {
            return mDeleted.Contains(itemId);
        }

        void Add(ChangedNode node)
        {
            object itemId = node.ItemId;

            switch (node.Status)
            {
                case TreeNodeStatus.Added:
                    mAdded.Add(itemId);
                    return;
                case TreeNodeStatus.Copied:
                    // A copied node is either a new item or an existing one whose revision was
                    // replaced; both are looked up by the kind of operation that produced them.
                    mAdded.Add(itemId);
                    mReplaced.Add(itemId);
                    return;
                case TreeNodeStatus.MovedDst:
                    mMoved.Add(itemId);
                    if (IsFileCheckedOut(node))
                        mReplaced.Add(itemId);
                    return;
                case TreeNodeStatus.Deleted:
                    mDeleted.Add(itemId);
                    return;
                case TreeNodeStatus.Normal:
                    if (IsFileCheckedOut(node))
                        mReplaced.Add(itemId);
                    return;
            }
        }

        static bool IsFileCheckedOut(ChangedNode node)
        {
            return node.CheckedOut &&
                node.RevInfo != null &&
                node.RevInfo.Type != EnumRevisionType.enDirectory;
        }

        readonly HashSet<object> mAdded = new HashSet<object>();
        readonly HashSet<object> mReplaced = new HashSet<object>();
        readonly HashSet<object> mMoved = new HashSet<object>();
        readonly HashSet<object> mDeleted = new HashSet<object>();
    }
}
