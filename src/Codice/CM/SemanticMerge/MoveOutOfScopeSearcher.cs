/*
 * Looks for declarations that left their parent: a node the diff holds as deleted under one parent
 * is paired with an added node under another and recorded as a move. A first pass compares the
 * cache's top-level added and deleted nodes. If leftovers remain, every deleted node is expanded
 * with all its descendants. Unmatched added nodes are then replaced level by level with their
 * children until one side runs out. Each matched pair is diffed, its new added and deleted nodes
 * are fed back into the search, and the pair leaves the cache's lists. Finally, added nodes that
 * stay unmatched get their descendants registered in the cache.
 */
using System.Collections.Generic;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class MoveOutOfScopeSearcher
    {
        DiffNode mDiffNode;
        DifferenceNodesCache mDifferencesCache;

        /// <summary>
        /// Both maps hold nodes still waiting for a partner, keyed to their parent node.
        /// mExpandedDeleted stays null during the first pass, which is how ExpandAdded and
        /// AddToExpandedDeleted tell the two phases apart.
        /// </summary>
        Dictionary<TreeNode, TreeNode> mExpandedAdded;
        Dictionary<TreeNode, TreeNode> mExpandedDeleted;

        ManualMatches mManualMatches;

        internal MoveOutOfScopeSearcher(
            DiffNode diffNode,
            DifferenceNodesCache diffCache,
            ManualMatches manualMatches)
        {
            mDiffNode = diffNode;
            mDifferencesCache = diffCache;
            mManualMatches = manualMatches;
        }

        internal void FindMovesOutOfScope(
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // With no deleted nodes no move is possible. All added nodes then just have their
            // descendants registered in the cache as added.
            if (!mDifferencesCache.HasDeleted)
            {
                ExpandAddedNodesOnCache(new List<TreeNode>
                    (mDifferencesCache.GetAdded()));
                return;
            }

            DoFindMovesOutOfScope(textSettings, formatter);

            ExpandPendingAddedNodes();

            mDifferencesCache.CleanAddedAndDeletedNodesMovedOutOfScope();
        }

        void DoFindMovesOutOfScope(
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            FindMovesOutOfScope(
                mDifferencesCache.GetAdded(),
                mDifferencesCache.GetDeleted(),
                textSettings, formatter);

            // The first pass may have used up every deleted node, or matched every added one. In
            // either case there is nothing deeper to search.
            if (!mDifferencesCache.HasDeleted)
                return;

            if (mExpandedAdded == null || mExpandedAdded.Count == 0)
                return;

            ExpandDeletedList();
            // Each round matches what it can and swaps every unmatched added node for its direct
            // children, so the added side goes one level deeper per round and empties once leaves
            // are reached. Example: an added class A holds m1 and m2, and m1 was deleted
            // elsewhere. If A finds no candidate, round one replaces A with m1 and m2. Round two
            // can pair m1, and m2, which has no children, drops out.
            while (mExpandedAdded.Count != 0 && mExpandedDeleted.Count != 0)
            {
                FindMovesOutOfScope(
                    mExpandedAdded.Keys,
                    mExpandedDeleted.Keys,
                    textSettings, formatter);
            }
        }

        void FindMovesOutOfScope(
            ICollection<TreeNode> addedCollection,
            ICollection<TreeNode> deletedList,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Copied because AddMoved and ExpandAdded change mExpandedAdded while this loop runs,
            // and addedCollection may be that dictionary's own key collection.
            List<TreeNode> addedList = new List<TreeNode>(addedCollection);
            ICollection<TreeNode> addedToBeExpanded = new List<TreeNode>();

            foreach (TreeNode added in addedList)
            {
                List<TreeNode> possibleNodes = GetDeletedCandidates(added, deletedList);

                if (possibleNodes.Count == 0)
                {
                    addedToBeExpanded.Add(added);
                    continue;
                }

                // mDiffNode chooses among the candidates, with the other added nodes passed in as
                // well. A null result sends the added node on to expansion.
                TreeNode deleted = mDiffNode.GetMatchingNode(
                    added, possibleNodes, addedList, textSettings, formatter);

                if (deleted == null)
                {
                    addedToBeExpanded.Add(added);
                    continue;
                }

                AddMoved(deleted, added, textSettings, formatter);
            }

            ExpandAdded(addedToBeExpanded);
        }

        void SaveMovedNodeDifferences(
            TreeNode deletedNode,
            TreeNode addedNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // KeepNewDiffs and ClearNewDiffs bracket the diff, so GetNewAdded and GetNewDeleted
            // return only the nodes found while diffing this pair. Those nodes join the expanded
            // sets and can be matched in later rounds.
            mDifferencesCache.KeepNewDiffs();

            SaveModifiedNodeDifferences(
                deletedNode, addedNode, textSettings, formatter);

            AddToExpandedAdded(mDifferencesCache.GetNewAdded());

            AddToExpandedDeleted(mDifferencesCache.GetNewDeleted());

            mDifferencesCache.ClearNewDiffs();
        }

        void SaveModifiedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mDiffNode.Diff(srcNode, dstNode, textSettings, formatter);

            // Indentation and empty-line changes are ignored here, so a moved node that was only
            // re-indented is not reported as modified.
            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter,
                    CompareOptions.IgnoreIndent|CompareOptions.IgnoreEmptyLines))
            {
                mDifferencesCache.AddModified(dstNode,
                    mDifferencesCache.GetAddedParentNode(dstNode), srcNode);
            }
        }

        List<TreeNode> GetDeletedCandidates(TreeNode added, ICollection<TreeNode> deletedList)
        {
            List<TreeNode> candidates = new List<TreeNode>();

            TreeNode addedParent = mDifferencesCache.GetAddedParentNode(added);

            // An added node whose parent the cache does not know gets no candidates and goes on to
            // expansion.
            if (addedParent == null)
                return candidates;

            foreach (TreeNode deleted in deletedList)
            {
                if (mManualMatches.IsManualUnmatchedNode(deleted, added))
                    continue;

                // A deleted node whose parent has the same Id as the added node's parent is
                // skipped, so only pairs under different parents are considered.
                if (GetDeletedParentNode(deleted).Declaration.Id ==
                    addedParent.Declaration.Id)
                    continue;

                if (!DeclarationComparer.EqualsType(
                        deleted.Declaration,
                        added.Declaration))
                    continue;

                if (!MovedCandidateChecker.CanBeMoved(
                        deleted, added))
                    continue;

                candidates.Add(deleted);
            }

            return candidates;
        }

        void ExpandDeletedList()
        {
            mExpandedDeleted = new Dictionary<TreeNode, TreeNode>();
            AddToExpandedDeleted(mDifferencesCache.GetDeleted());
        }

        /// <summary>
        /// Registers every descendant with its direct parent. Dictionary.Add throws on a key that
        /// is already present, so a node may enter the expanded map only once.
        /// </summary>
        void ExpandDeleted(TreeNode deleted)
        {
            if (!deleted.HasChildren)
                return;

            foreach (TreeNode child in deleted.Children)
            {
                mExpandedDeleted.Add(child, deleted);
                ExpandDeleted(child);
            }
        }

        /// <summary>
        /// Before the deleted side is expanded, unmatched added nodes are kept as they are.
        /// Afterwards, each one is replaced by its children.
        /// </summary>
        void ExpandAdded(ICollection<TreeNode> addedToBeExpanded)
        {
            if (mExpandedDeleted != null)
            {
                ExpandFirstLevelChildren(addedToBeExpanded);
                return;
            }

            AddToExpandedAdded(addedToBeExpanded);
        }

        void ExpandFirstLevelChildren(ICollection<TreeNode> addedList)
        {
            if (addedList == null || addedList.Count == 0)
                return;

            if (mExpandedAdded == null)
                mExpandedAdded = new Dictionary<TreeNode, TreeNode>();

            foreach (TreeNode added in addedList)
            {
                mExpandedAdded.Remove(added);
                ExpandFirstLevelChildren(added);
            }
        }

        /// <summary>
        /// Children enter both the local map and the cache as added under this node, so
        /// GetAddedParentNode can find their parent in the next round.
        /// </summary>
        void ExpandFirstLevelChildren(TreeNode added)
        {
            if (!added.HasChildren)
                return;

            foreach (TreeNode child in added.Children)
            {
                mExpandedAdded.Add(child, added);
            }

            mDifferencesCache.AddAddedNodes(added.Children, added);
        }

        void AddToExpandedAdded(ICollection<TreeNode> addedList)
        {
            if (mExpandedAdded == null)
                mExpandedAdded = new Dictionary<TreeNode, TreeNode>();

            foreach (TreeNode added in addedList)
            {
                mExpandedAdded.Add(added,
                    mDifferencesCache.GetAddedParentNode(added));
            }
        }

        void AddToExpandedDeleted(ICollection<TreeNode> deletedList)
        {
            if (mExpandedDeleted == null)
                return;

            foreach (TreeNode deleted in deletedList)
            {
                mExpandedDeleted.Add(deleted,
                    mDifferencesCache.GetDeletedParentNode(deleted));
                ExpandDeleted(deleted);
            }
        }

        void AddMoved(
            TreeNode deletedNode,
            TreeNode addedNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // The added node takes the deleted node's Id, which ties the two ends of the move
            // together.
            addedNode.Declaration.Id = deletedNode.Declaration.Id;

            // Both parents are read before RemoveDeletedFromExpanded. Once mExpandedDeleted
            // exists, GetDeletedParentNode reads it and would return null for a node already
            // removed.
            TreeNode deletedParentNode = GetDeletedParentNode(deletedNode);

            TreeNode addedParentNode = mDifferencesCache.GetAddedParentNode(
                addedNode);

            mDifferencesCache.AddMoved(
                GetMovedType(deletedNode, addedNode),
                addedNode, addedParentNode,
                deletedNode, deletedParentNode);

            RemoveAddedFromExpanded(addedNode);
            RemoveDeletedFromExpanded(deletedNode);

            SaveMovedNodeDifferences(deletedNode, addedNode, textSettings, formatter);

            mDifferencesCache.RemoveAdded(addedNode);
            mDifferencesCache.RemoveDeleted(deletedNode);

        }

        /// <summary>
        /// ParentChanged is always set. Renamed is OR-ed in when the name also changed, so a move
        /// combined with a rename carries both flags.
        /// </summary>
        MovedType GetMovedType(
            TreeNode deletedNode,
            TreeNode addedNode)
        {
            MovedType type = MovedType.ParentChanged;

            if (!TreeNodeComparer.Renames(deletedNode, addedNode))
                return type;

            type |= MovedType.Renamed;
            return type;
        }

        void RemoveAddedFromExpanded(TreeNode addedNode)
        {
            if (mExpandedAdded == null)
                return;

            mExpandedAdded.Remove(addedNode);
        }

        /// <summary>
        /// Removes the node and, recursively, all its descendants from the deleted map.
        /// </summary>
        void RemoveDeletedFromExpanded(TreeNode deletedNode)
        {
            if (mExpandedDeleted == null)
                return;

            mExpandedDeleted.Remove(deletedNode);

            if (!deletedNode.HasChildren)
                return;

            foreach (TreeNode child in deletedNode.Children)
            {
                RemoveDeletedFromExpanded(child);
            }
        }

        /// <summary>
        /// During the first pass the parent comes from the cache. After expansion it comes from the
        /// expanded map, which also holds the parents of expanded descendants.
        /// </summary>
        TreeNode GetDeletedParentNode(TreeNode deletedNode)
        {
            if (mExpandedDeleted == null)
                return mDifferencesCache.GetDeletedParentNode(deletedNode);

            TreeNode parent = null;
            mExpandedDeleted.TryGetValue(deletedNode, out parent);
            return parent;
        }

        /// <summary>
        /// Added nodes still unmatched after the search get their whole subtrees registered in the
        /// cache, and then the map is cleared.
        /// </summary>
        void ExpandPendingAddedNodes()
        {
            if (mExpandedAdded == null || mExpandedAdded.Count == 0)
                return;

            ExpandAddedNodesOnCache(new List<TreeNode>(mExpandedAdded.Keys));

            mExpandedAdded.Clear();
        }

        void ExpandAddedNodesOnCache(ICollection<TreeNode> nodes)
        {
            if (nodes == null || nodes.Count == 0)
                return;

            foreach (TreeNode node in nodes)
            {
                mDifferencesCache.AddAddedNodes(node.Children, node);
                ExpandAddedNodesOnCache(node.Children);
            }
        }
    }
}
