/*
 * Answers which node contains a given node of a changed tree, using three ItemId-keyed parent
 * indexes that are built lazily on the first GetParent call. The node's kind picks the index:
 * deleted nodes, move sources and all other nodes are kept apart, so a node of one kind can share
 * an ItemId with a node of another kind without a key clash. UpdateParent and RemoveParent keep
 * the indexes in step with later edits, but only once the indexes exist. Before that, the first
 * lookup scans the tree as it stands at that moment.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class ChangedParentFinder
    {
        internal ChangedParentFinder(ChangedNode tree)
        {
            mTree = tree;
        }

        /// <summary>
        /// Deleted is checked before MovedSrc, so a node flagged as both is looked up as deleted.
        /// Each lookup throws if the ItemId is missing from the chosen index.
        /// </summary>
        internal ChangedNode GetParent(ChangedNode chg)
        {
            if (!IsInitialized())
                Initialize();

            if (chg.Deleted)
                return GetDeletedParent(chg.ItemId);

            if (chg.MovedSrc)
                return GetSourceParent(chg.ItemId);

            return GetParent(chg.ItemId);
        }

        internal void UpdateParent(
            ChangedNode node,
            ChangedNode parent)
        {
            // Before initialization there is nothing to update, because Initialize will later read
            // the parent straight from the tree.
            if (!IsInitialized())
                return;

            if (node.Deleted)
            {
                mDelParentsByItemId[node.ItemId] = parent;
                return;
            }

            if (node.MovedSrc)
            {
                mSrcParentsByItemId[node.ItemId] = parent;
                return;
            }

            mParentsByItemId[node.ItemId] = parent;
        }

        internal void RemoveParent(ChangedNode node)
        {
            if (!IsInitialized())
                return;

            if (node.Deleted)
            {
                mDelParentsByItemId.Remove(node.ItemId);
                return;
            }

            if (node.MovedSrc)
            {
                mSrcParentsByItemId.Remove(node.ItemId);
                return;
            }

            mParentsByItemId.Remove(node.ItemId);
        }

        ChangedNode GetSourceParent(object itemId)
        {
            ChangedNode srcParent;
            if (mSrcParentsByItemId.TryGetValue(itemId, out srcParent))
                return srcParent;

            throw new Exception(string.Format(
                "The parent node for src {0} has not been found", itemId));
        }

        ChangedNode GetDeletedParent(object itemId)
        {
            ChangedNode srcParent;
            if (mDelParentsByItemId.TryGetValue(itemId, out srcParent))
                return srcParent;

            throw new Exception(string.Format(
                "The parent node for deleted {0} has not been found", itemId));
        }

        ChangedNode GetParent(object itemId)
        {
            ChangedNode srcParent;
            if (mParentsByItemId.TryGetValue(itemId, out srcParent))
                return srcParent;

            throw new Exception(string.Format(
                "The parent node for {0} has not been found", itemId));
        }

        /// <summary>
        /// mParentsByItemId doubles as the initialized flag, since Initialize assigns it first.
        /// </summary>
        bool IsInitialized()
        {
            return mParentsByItemId != null;
        }

        void Initialize()
        {
            mParentsByItemId = new Dictionary<object, ChangedNode>();
            mSrcParentsByItemId = new Dictionary<object, ChangedNode>();
            mDelParentsByItemId = new Dictionary<object, ChangedNode>();

            // The root is indexed with a null parent, so GetParent on the root returns null
            // instead of throwing.
            mParentsByItemId.Add(mTree.ItemId, null);

            if (!mTree.HasChildren)
                return;

            // The walk is breadth-first. Dictionary.Add throws if an ItemId appears twice within
            // the same index.
            Queue<ChangedNode> nodes = new Queue<ChangedNode>();
            nodes.Enqueue(mTree);

            while (nodes.Count > 0)
            {
                ChangedNode parentNode = nodes.Dequeue();

                foreach (TreeNode child in parentNode.Children)
                {
                    // Children that are not ChangedNode instances are skipped, and so is
                    // everything below them.
                    ChangedNode chg = child as ChangedNode;
                    if (chg == null)
                        continue;

                    // Move sources are indexed but never enqueued, so nodes below a move source
                    // get no entry in any index.
                    if (chg.MovedSrc)
                    {
                        mSrcParentsByItemId.Add(chg.ItemId, parentNode);
                        continue;
                    }

                    // Deleted directories are still enqueued, so their descendants are indexed by
                    // kind like any others.
                    if (chg.HasChildren)
                        nodes.Enqueue(chg);

                    if (chg.Deleted)
                    {
                        mDelParentsByItemId.Add(chg.ItemId, parentNode);
                        continue;
                    }

                    mParentsByItemId.Add(chg.ItemId, parentNode);
                }
            }
        }

        ChangedNode mTree;
        Dictionary<object, ChangedNode> mParentsByItemId;
        Dictionary<object, ChangedNode> mSrcParentsByItemId;
        Dictionary<object, ChangedNode> mDelParentsByItemId;
    }
}
