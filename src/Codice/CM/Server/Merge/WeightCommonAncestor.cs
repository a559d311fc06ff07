/*
 * Finds one lowest common ancestor of two changesets in a history graph of parent edges and merge
 * links, read through ICommonAncestorProvider. GetCommonAncestor walks up from both changesets
 * together, level by level from the largest depth value down, each side keeping a frontier of
 * nodes to expand and a set of expanded ones. A node expanded by both sides becomes a candidate
 * scored by the sum of its two weights, a node's weight being its heaviest weighted path back to
 * its start. The lightest candidate whose weight no other shares wins, with the root as fallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;


namespace Codice.CM.Server.Merge
{
    public class WeightCommonAncestor<T> : ICommonAncestor<T>
    {
        public WeightCommonAncestor(ICommonAncestorProvider<T> provider)
        {
            mProvider = provider;
        }

        /// <summary>
        /// The list is empty when no ancestor is found and never holds more than one entry.
        /// </summary>
        public List<T> GetCommonAncestors(T srcCsetId, T dstCsetId)
        {
            T lca = GetCommonAncestor(srcCsetId, dstCsetId);

            if (mProvider.IsNullId(lca))
                return new List<T>();

            List<T> result = new List<T>(1);
            result.Add(lca);
            return result;
        }

        /// <summary>
        /// An unknown changeset gives the null id without asking the provider for a parent.
        /// </summary>
        public T GetParent(T srcCsetId)
        {
            if (!mProvider.ExistsCset(srcCsetId))
                return mProvider.GetNullId();

            return mProvider.GetParentId(srcCsetId);
        }

        public T GetCommonAncestor(T srcCsetId, T dstCsetId)
        {
            if (!mProvider.ExistsCset(srcCsetId) || !mProvider.ExistsCset(dstCsetId))
                return mProvider.GetNullId();

            Dictionary<T, GraphNode<T>> srcVisited = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, GraphNode<T>> srcParents = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, GraphNode<T>> dstVisited = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, GraphNode<T>> dstParents = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, double> lcaWeightCandidates = new Dictionary<T, double>();

            // Each walk starts from its own changeset at weight 0; the two sides keep separate
            // dictionaries, so a node reached by both has one GraphNode per side.
            dstParents.Add(dstCsetId, new GraphNode<T>(dstCsetId, mProvider.GetDepthCriterion(dstCsetId)));
            srcParents.Add(srcCsetId, new GraphNode<T>(srcCsetId, mProvider.GetDepthCriterion(srcCsetId)));

            ulong deepest = GetDeepestValue(srcParents, dstParents);

            IList<T> lvlLca = new List<T>();

            // Each outer pass is one level: the inner loop keeps expanding both frontiers while
            // expansion still uncovers nodes at depth deepest or more, so the whole level is
            // expanded before its candidates are scored. The source side runs first in each round.
            while (ContinueSearching(srcParents, dstParents, lcaWeightCandidates))
            {
                ulong newDeepest;

                do
                {
                    CrossParentsNodes(deepest, srcParents, srcVisited, dstVisited, lvlLca);
                    CrossParentsNodes(deepest, dstParents, dstVisited, srcVisited, lvlLca);

                    newDeepest = GetDeepestValue(srcParents, dstParents);
                }
                while (newDeepest >= deepest && (srcParents.Count > 0 || dstParents.Count > 0));

                AddLvlCandidates(lvlLca, lcaWeightCandidates, srcVisited, dstVisited);
                deepest = newDeepest;
            }

            T result = GetLeastCommonAncestor(lcaWeightCandidates);

            // When ties leave no candidate, the root is used if it exists and both walks reached
            // it.
            if (mProvider.IsNullId(result) && IsRootValidCandidate(srcVisited, dstVisited))
                return mProvider.GetRootId();

            return result;
        }

        /// <summary>
        /// Scores each candidate of the level by adding its source and destination weights, then
        /// empties the list for the next level. Example: weights 0.9 and 1.9 give 2.8.
        /// </summary>
        void AddLvlCandidates(
            IList<T> lvlLca,
            Dictionary<T, double> lcaCandidatesWeight,
            Dictionary<T, GraphNode<T>> srcVisited,
            Dictionary<T, GraphNode<T>> dstVisited)
        {
            if (lvlLca.Count == 0)
                return;

            foreach (T csetLca in lvlLca)
            {
                GraphNode<T> srcNode = srcVisited[csetLca];
                GraphNode<T> dstNode = dstVisited[csetLca];
                double lcaWeight = srcNode.Weight + dstNode.Weight;
                lcaCandidatesWeight[csetLca] = lcaWeight;
            }

            lvlLca.Clear();
        }

        bool IsRootValidCandidate(
            Dictionary<T, GraphNode<T>> srcVisited,
            Dictionary<T, GraphNode<T>> dstVisited)
        {
            T rootId = mProvider.GetRootId();
            if (!mProvider.ExistsCset(rootId))
                return false;

            return srcVisited.ContainsKey(rootId) && dstVisited.ContainsKey(rootId);
        }

        ulong GetDeepestValue(Dictionary<T, GraphNode<T>> srcParents,
            Dictionary<T, GraphNode<T>> dstParents)
        {
            ulong deepestSrc = GetDeepestValue(srcParents);
            ulong deepestDst = GetDeepestValue(dstParents);

            return Math.Max(deepestSrc, deepestDst);
        }

        ulong GetDeepestValue(Dictionary<T, GraphNode<T>> parents)
        {
            ulong result = 0;

            foreach (GraphNode<T> node in parents.Values)
            {
                result = Math.Max(result, node.Depth);
            }

            return result;
        }

        /// <summary>
        /// Checked in order: no frontier left ends the search; no candidate, or only tied ones,
        /// keeps it going; a single shared frontier node on both sides ends it; otherwise it ends
        /// once the best candidate is lighter than the lightest source frontier node plus the
        /// lightest destination one. Example: best 2.8 against minima 1.9 and 1.0 (sum 2.9) stops.
        /// </summary>
        bool ContinueSearching(Dictionary<T, GraphNode<T>> srcParents,
            Dictionary<T, GraphNode<T>> dstParents,
            Dictionary<T, double> lcaCandidatesWeight)
        {
            if (srcParents.Count == 0 && dstParents.Count == 0)
                return false;

            if (lcaCandidatesWeight.Count == 0)
                return true;

            T lca = GetLeastCommonAncestor(lcaCandidatesWeight);

            if (mProvider.IsNullId(lca))
                return true;

            if (IsSamePath(srcParents, dstParents))
                return false;

            if (IsBestLca(lcaCandidatesWeight[lca], srcParents, dstParents))
                return false;

            return true;
        }

        bool IsBestLca(double lcaWeight,
            Dictionary<T, GraphNode<T>> srcParents,
            Dictionary<T, GraphNode<T>> dstParents)
        {
            double minWeight = GetMinWeight(srcParents) + GetMinWeight(dstParents);
            return lcaWeight < minWeight;
        }

        /// <summary>
        /// An empty frontier gives double.MaxValue, so IsBestLca then holds for any finite
        /// candidate weight.
        /// </summary>
        double GetMinWeight(Dictionary<T, GraphNode<T>> parents)
        {
            double result = double.MaxValue;

            foreach (GraphNode<T> node in parents.Values)
            {
                result = Math.Min(result, node.Weight);
            }
            return result;
        }

        bool IsSamePath(Dictionary<T, GraphNode<T>> srcParents, Dictionary<T, GraphNode<T>> dstParents)
        {
            if (srcParents.Count != 1 || dstParents.Count != 1)
                return false;

            GraphNode<T> srcGraphNode = GetFirst(srcParents.Values);
            GraphNode<T> dstGraphNode = GetFirst(dstParents.Values);

            return mProvider.IsSameId(srcGraphNode.ChangesetId, dstGraphNode.ChangesetId);
        }

        U GetFirst<U>(ICollection<U> collection)
        {
            foreach (U element in collection)
                return element;

            return default(U);
        }

        /// <summary>
        /// The lowest weight wins. Candidates sharing a weight cancel out: that weight's slot
        /// becomes the null id and the next heavier weight is tried. Example: X 2.8, Y 2.8, Z 3.0
        /// returns Z; X 2.8 and Y 2.8 alone give the null id.
        /// </summary>
        T GetLeastCommonAncestor(Dictionary<T, double> lcaCandidatesWeight)
        {
            if (lcaCandidatesWeight.Count == 0)
                return mProvider.GetNullId();

            if (lcaCandidatesWeight.Count == 1)
                return GetFirst(lcaCandidatesWeight.Keys);

            SortedList lcaSortedByWeight = new SortedList(lcaCandidatesWeight.Count);

            foreach (KeyValuePair<T, double> pair in lcaCandidatesWeight)
            {
                double weight = pair.Value;

                if (!lcaSortedByWeight.ContainsKey(weight))
                {
                    lcaSortedByWeight.Add(weight, pair.Key);
                    continue;
                }

                lcaSortedByWeight[weight] = mProvider.GetNullId();
            }

            // leave the loop at first non null candidate
            for (int i = 0; i < lcaSortedByWeight.Count; ++i)
            {
                T candidate = (T)lcaSortedByWeight.GetByIndex(i);

                if(!mProvider.IsNullId(candidate))
                    return candidate;
            }

            return mProvider.GetNullId();
        }

        /// <summary>
        /// Iterates a copy because the frontier changes inside the loop, and parents added here are
        /// not seen by this pass, which is why the caller repeats it. Nodes below minDepthAllowed
        /// wait for a later level; each other node moves to visited, adds its parents and becomes a
        /// level candidate if the other side has visited it.
        /// </summary>
        void CrossParentsNodes(ulong minDepthAllowed,
            Dictionary<T, GraphNode<T>> parents,
            Dictionary<T, GraphNode<T>> visited,
            Dictionary<T, GraphNode<T>> visitedToSearch,
            IList<T> lvlLca)
        {
            Dictionary<T, GraphNode<T>> selectedParents =
                new Dictionary<T, GraphNode<T>>(parents);

            foreach (KeyValuePair<T, GraphNode<T>> pair in selectedParents)
            {
                T changesetId = pair.Key;
                GraphNode<T> node = pair.Value;

                if (node.Depth < minDepthAllowed)
                    continue;

                parents.Remove(changesetId);
                visited.Add(changesetId, node);

                AddParents(node, parents, visited);
                IsCommonAncestor(visitedToSearch, changesetId, lvlLca);
            }
        }

        /// <summary>
        /// A merge link adds its source at MERGE_WEIGHT, skipping a source that is already the
        /// parent or doesn't exist.
        /// </summary>
        void AddParents(GraphNode<T> node,
            Dictionary<T, GraphNode<T>> parents,
            Dictionary<T, GraphNode<T>> visited)
        {
            T parentCset = mProvider.GetParentId(node.ChangesetId);

            if (mProvider.ExistsCset(parentCset))
            {
                double relativeWeight = 0;

                // We reward ancestors on the same branch, since that's much better when
                // resolving conflicts.
                if (mProvider.IsSameBranch(node.ChangesetId, parentCset))
                    relativeWeight = PARENT_SAME_BR_WEIGHT;
                else
                    relativeWeight = PARENT_WEIGHT;

                AddAncestor(node, relativeWeight, parentCset, parents, visited);
            }

            IList mergeLinks = mProvider.FindMergeLinksToChangeset(node.ChangesetId);

            if (mergeLinks == null)
                return;

            foreach (MergeLink mergeLink in mergeLinks)
            {
                T mergeLinkParent = mProvider.GetLinkSource(mergeLink);

                if (parentCset.Equals(mergeLinkParent))
                    continue;

                if (!mProvider.ExistsCset(mergeLinkParent))
                    continue;

                AddAncestor(node, MERGE_WEIGHT, mergeLinkParent, parents, visited);
            }
        }

        /// <summary>
        /// An ancestor already in the frontier or visited gains this child as another path, which
        /// may raise its weight; otherwise a new frontier node starts at the child's weight plus
        /// the edge. The child always records the ancestor so later weight rises flow upward.
        /// </summary>
        void AddAncestor(GraphNode<T> child,
            double relationWeight, T csetId,
            Dictionary<T, GraphNode<T>> parents,
            Dictionary<T, GraphNode<T>> visited)
        {
            GraphNode<T> newParent = null;

            if (parents.ContainsKey(csetId))
            {
                newParent = parents[csetId];
                newParent.AddChild(child, relationWeight);
            }
            else if (visited.ContainsKey(csetId))
            {
                newParent = visited[csetId];
                newParent.AddChild(child, relationWeight);
            }
            else
            {
                newParent = new GraphNode<T>(
                    csetId, mProvider.GetDepthCriterion(csetId), child, relationWeight);

                parents.Add(csetId, newParent);
            }

            child.AddAncestor(newParent);
        }

        /// <summary>
        /// Records csetId once per level when the opposite walk has already visited it.
        /// </summary>
        void IsCommonAncestor(Dictionary<T, GraphNode<T>> visitedToSearch, T csetId, IList<T> lvlLca)
        {
            if (lvlLca.Contains(csetId))
                return;

            if (!visitedToSearch.ContainsKey(csetId))
                return;

            lvlLca.Add(csetId);
        }

        /// <summary>
        /// Weight is the largest child weight plus that child's edge. Start nodes use the
        /// two-argument constructor, keep mChildren null, ignore AddChild and stay at weight 0.
        /// </summary>
        class GraphNode<U>
        {
            public GraphNode(U csetId, ulong depth)
            {
                mChangesetId = csetId;
                mDepth = depth;
                mWeight = 0;
                mAncestors = new List<GraphNode<U>>();
            }

            public GraphNode(U csetId, ulong depth,
                GraphNode<U> child, double relationWeight)
            : this(csetId, depth)
            {
                // Relative weight to parent of each children must be added
                // to the final weight of current node
                mWeight = child.Weight + relationWeight;
                mChildren = new Dictionary<GraphNode<U>, double>();
                mChildren.Add(child, relationWeight);
            }

            public double Weight
            {
                get { return mWeight; }
            }

            public U ChangesetId
            {
                get { return mChangesetId; }
            }

            public ulong Depth
            {
                get { return mDepth; }
            }

            public void AddAncestor(GraphNode<U> ancestor)
            {
                mAncestors.Add(ancestor);
            }

            /// <summary>
            /// A repeated child is ignored. Example: a node at 1.0 gaining a child of weight 0.9
            /// through a 0.9 edge rises to 1.8 and passes the rise to its ancestors.
            /// </summary>
            public void AddChild(GraphNode<U> child, double relationWeight)
            {
                if (mChildren == null || mChildren.ContainsKey(child))
                    return;

                mChildren.Add(child, relationWeight);

                // Relative weight to parent of each children must be added
                // to the final weight of current node
                double relativeWeight = child.Weight + relationWeight;

                if (mWeight < relativeWeight)
                {
                    mWeight = relativeWeight;
                    PropagateNewWeight();
                }
            }

            void PropagateNewWeight()
            {
                if (mAncestors == null)
                    return;

                foreach (GraphNode<U> ancestor in mAncestors)
                {
                    ancestor.AdjustWeight(this);
                }
            }

            /// <summary>
            /// Recomputes only through the edge to this child; a child missing from mChildren
            /// counts with an edge of 0.
            /// </summary>
            void AdjustWeight(GraphNode<U> child)
            {
                if (mChildren == null)
                    return;

                double relationWeight;
                mChildren.TryGetValue(child, out relationWeight);

                double relativeWeight = child.Weight + relationWeight;

                if (mWeight < relativeWeight)
                {
                    mWeight = relativeWeight;
                    PropagateNewWeight();
                }
            }

            double mWeight;
            List<GraphNode<U>> mAncestors;
            Dictionary<GraphNode<U>, double> mChildren;
            U mChangesetId;
            ulong mDepth;
        }

        /// <summary>
        /// For paths of equal length, the one with more same-branch steps scores lower and is
        /// preferred. Example: two same-branch steps give 1.8, two other steps 2.0.
        /// </summary>
        private const double PARENT_WEIGHT = 1.0;
        private const double PARENT_SAME_BR_WEIGHT = 0.9;
        private const double MERGE_WEIGHT = 1.0;
        protected ICommonAncestorProvider<T> mProvider;
    }
}
