/*
 * Answers reachability questions over a changeset graph that it sees only through an
 * IConnectedRevisionsProvider. It checks whether one changeset is an ancestor of another along
 * parent ids alone, or through parent, merge and optionally cherry-pick links, and whether a
 * changeset or an interval has already been subtracted at a destination. The main search,
 * IsChangesetParentOf, is a best-first walk from the candidate parent that always expands the
 * pending node with the smallest depth criterion, pruning nodes deeper than the child plus the
 * provider's confidence range. Each node carries PathConnections flags recording how it was
 * reached. When cherry-picks count, a node reached again with changed flags is re-queued and its
 * visited descendants are discarded so they are expanded again. The interval and subtraction
 * checks are built on that search.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    public class ConnectedRevisions<T, U> where U : MergeLink
    {
        #region public methods

        public ConnectedRevisions(IConnectedRevisionsProvider<T, U> provider)
        {
            mProvider = provider;
        }

        /// <summary>
        /// Follows only ParentId links upward from the child, so merge links do not count. For the
        /// chain 5 &lt;- 6 &lt;- 7, asking (5, 7) steps 7 to 6 to 5 and returns true, while asking
        /// (7, 5) walks 5's ancestors, never meets 7, reaches the null id and returns false.
        /// </summary>
        public bool IsChangesetDirectParentOf(T parentId, T childId)
        {
            if (!mProvider.ExistsCset(parentId))
                return false;

            if (!mProvider.ExistsCset(childId))
                return false;

            if (mProvider.IsSameId(parentId, childId))
                return false;

            T currentCsetId = childId;

            while (!mProvider.IsSameId(parentId, currentCsetId))
            {
                currentCsetId = mProvider.GetParentId(currentCsetId);
                if (mProvider.IsNullId(currentCsetId))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The interval runs from endCsetId back toward initCsetId, excluding initCsetId, and every
        /// changeset in it must reach the child with cherry-picks allowed. When init and end are
        /// the same changeset the interval is empty and the answer is true; when end does not
        /// descend from init along parents the answer is false.
        /// </summary>
        public bool IsIntervalParentOf(
            T initCsetId, T endCsetId, T childId)
        {
            if (!mProvider.ExistsCset(childId))
                return false;

            List<T> intervalChangesets = GetIntervalChangesets(initCsetId, endCsetId);

            if (intervalChangesets == null)
                return false;

            foreach (T csetId in intervalChangesets)
            {
                if (!IsChangesetParentOf(
                        csetId, childId, true))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True only if every changeset of the interval has a subtractive link landing on dstCsetId
        /// or on one of its ancestors; an empty interval (init equal to end) gives true.
        /// </summary>
        public bool IsIntervalAlreadySubtracted(T initCsetId, T endCsetId, T dstCsetId)
        {
            if (!mProvider.ExistsCset(dstCsetId))
                return false;

            List<T> intervalChangesets = GetIntervalChangesets(initCsetId, endCsetId);

            if (intervalChangesets == null)
                return false;

            foreach (T csetId in intervalChangesets)
            {
                if (!IsChangesetAlreadySubtracted(csetId, dstCsetId))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A subtractive link from the removed changeset counts as already subtracted if its
        /// destination equals dstCsetId or reaches dstCsetId through the cherry-pick-aware search.
        /// Links with a null destination are ignored.
        /// </summary>
        public bool IsChangesetAlreadySubtracted(T rmCsetId, T dstCsetId)
        {
            if (!mProvider.ExistsCset(rmCsetId))
                return false;

            if (!mProvider.ExistsCset(dstCsetId))
                return false;

            IList subtractiveLinks =
                mProvider.FindCherryPickingSubtractiveLinksFromChangeset(rmCsetId);

            if (subtractiveLinks == null || subtractiveLinks.Count == 0)
                return false;

            foreach (U subtractiveLink in subtractiveLinks)
            {
                T currentDestination = mProvider.GetLinkDestination(subtractiveLink);

                if (mProvider.IsNullId(currentDestination))
                    continue;

                if (mProvider.IsSameId(currentDestination, dstCsetId))
                    return true;

                if (IsChangesetParentOf(
                        currentDestination, dstCsetId, true))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A changeset is never its own parent here. The loop runs until no pending node is left,
        /// and the answer is whether the child ended up in the visited set, so the whole bounded
        /// region is explored rather than stopping as soon as the child is found.
        /// </summary>
        public bool IsChangesetParentOf(T parentId, T childId, bool bCherrypinking)
        {
            if (!mProvider.ExistsCset(parentId))
                return false;

            if (!mProvider.ExistsCset(childId))
                return false;

            if (mProvider.IsSameId(parentId, childId))
                return false;

            Dictionary<T, ConnectionNode> pendingNodes =
                new Dictionary<T, ConnectionNode>();

            Dictionary<T, ConnectionNode> visitedNodes =
                new Dictionary<T, ConnectionNode>();

            ulong child_depth = mProvider.GetDepthCriterion(childId);
            // Example: for a child at UtcTicks T and a range of one day, nodes later than T plus
            // one day are never queued. An unknown child depth is already ulong.MaxValue, and
            // adding the range to it would wrap around, so it is used as is and nothing is pruned.
            ulong maxDepth;

            // if the child depth is unknown, maxDepth is not increased
            if (child_depth != ulong.MaxValue)
                maxDepth = child_depth + mProvider.GetDepthConfidanceRange();
            else
                maxDepth = child_depth;

            ulong parentDepth = mProvider.GetDepthCriterion(parentId);

            // don't waste time on long searches.
            // If the maxDepth is smaller than the parent depth
            // don't bother looking since it is impossible to
            // find the parent, unless it is the wrong parent...
            if (parentDepth > maxDepth)
                return false;

            // The start node gets no connection flags, so the first flags offered to it by
            // AddPathConnections replace them outright.
            pendingNodes.Add(
                parentId,
                new ConnectionNode(
                    parentId,
                    parentDepth,
                    PathConnections.None));

            // GetShallower returns null only for an empty dictionary, which the loop condition
            // rules out, so each pass moves exactly one node from pending to visited.
            while (pendingNodes.Count > 0)
            {
                ConnectionNode shallowest = GetShallower(pendingNodes);

                if (shallowest != null)
                {
                    pendingNodes.Remove(shallowest.Id);
                    // Uses the indexer rather than Add because a node removed by ResetWrongNode
                    // and re-queued is stored again under the same id.
                    visitedNodes[shallowest.Id] = shallowest;

                    AddDescendant(
                        shallowest,
                        pendingNodes,
                        visitedNodes,
                        bCherrypinking,
                        maxDepth);
                }
            }

            return visitedNodes.ContainsKey(childId);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Walks ParentId from endCsetId until it reaches initCsetId, collecting every id passed
        /// except initCsetId itself; for parents 10 &lt;- 11 &lt;- 12, (10, 12) yields [12, 11].
        /// Reaching the null id before initCsetId means end is not a parent-line descendant of
        /// init, and the result is null.
        /// </summary>
        List<T> GetIntervalChangesets(
            T initCsetId, T endCsetId)
        {
            if (!mProvider.ExistsCset(initCsetId))
                return null;

            if (!mProvider.ExistsCset(endCsetId))
                return null;

            List<T> intervalChangesets = new List<T>();

            T currentCsetId = endCsetId;
            while (!mProvider.IsSameId(currentCsetId, initCsetId))
            {
                intervalChangesets.Add(currentCsetId);

                currentCsetId = mProvider.GetParentId(currentCsetId);
                if (mProvider.IsNullId(currentCsetId))
                    return null;
            }

            return intervalChangesets;
        }

        /// <summary>
        /// Linear scan over all pending nodes; on equal depth the first node enumerated is kept.
        /// </summary>
        ConnectionNode GetShallower(
            Dictionary<T, ConnectionNode> pendings)
        {
            ConnectionNode shallowestNode = null;

            foreach(ConnectionNode node in pendings.Values)
            {
                if (shallowestNode == null)
                {
                    shallowestNode = node;
                    continue;
                }

                if (node.Depth < shallowestNode.Depth)
                    shallowestNode = node;
            }

            return shallowestNode;
        }

        /// <summary>
        /// Queues the node's children along parent edges and the destinations of its merge links,
        /// each with flags computed by GetConnections. Cherry-pick destinations are queued only
        /// when cherry-picks count and the node was not reached with the Parent flag set.
        /// </summary>
        void AddDescendant(
            ConnectionNode node,
            Dictionary<T, ConnectionNode> pendings,
            Dictionary<T, ConnectionNode> visited,
            bool bCherrypinking,
            ulong maxDepth)
        {
            List<T> desc = mProvider.GetChildrenChangesetsOf(node.Id);

            if (desc != null)
            {
                PathConnections connections = GetConnections(
                    node.Connections,
                    PathConnections.Parent,
                    bCherrypinking);

                foreach(T descId in desc)
                {
                    AddPendingNode(
                        pendings,
                        visited,
                        descId,
                        connections,
                        maxDepth);
                }
            }

            List<U> mergelinks = mProvider.FindMergeLinksFromChangeset(node.Id);

            if (mergelinks != null)
            {
                PathConnections connections = GetConnections(
                    node.Connections,
                    PathConnections.Merge,
                    bCherrypinking);

                foreach (U mergelink in mergelinks)
                {
                    AddPendingNode(
                        pendings,
                        visited,
                        mProvider.GetLinkDestination(mergelink),
                        connections,
                        maxDepth);
                }
            }

            if (!bCherrypinking)
                return;

            if ((node.Connections&PathConnections.Parent)==PathConnections.Parent)
                return;

            IList cherrypicks = mProvider.FindCherryPickingLinksFromChangeset(node.Id);

            if (cherrypicks == null)
                return;

            PathConnections connectionsCherrypicks = GetConnections(
                node.Connections, PathConnections.CherryPick, bCherrypinking);

            foreach(U cherrypick in cherrypicks)
            {
                AddPendingNode(
                    pendings,
                    visited,
                    mProvider.GetLinkDestination(cherrypick),
                    connectionsCherrypicks,
                    maxDepth);
            }
        }

        /// <summary>
        /// Computes the flags a neighbour inherits from the current node's flags and the kind of
        /// edge used. Without cherry-picks every node gets None. Otherwise a cherry-pick edge
        /// yields just CherryPick, a parent edge swaps Merge for Parent, and a merge edge swaps
        /// Parent for Merge, keeping any CherryPick bit; a node holding CherryPick followed along a
        /// parent edge gives CherryPick|Parent.
        /// </summary>
        PathConnections GetConnections(
            PathConnections currentNode,
            PathConnections connection,
            bool bCherrypinking)
        {
            if (!bCherrypinking)
                return PathConnections.None;

            // To increase much the efficiency of the algorithm i assume this:
            //   if the given connection is a cherrypicking one, the new
            // attribute will not only be a cherrycking one. It would be
            // very strange that the new cherrypicking dynamically
            // disappear in the nexts iterations.
            //   it doesn't matter if currentNode is a cherrypick, parent or merge arc
            // the behaviour will be the same for all of them
            if ((connection & PathConnections.CherryPick) == PathConnections.CherryPick)
                return PathConnections.CherryPick;

            PathConnections ret = currentNode;

            // but otherwise, checks the parent and merge attributes...
            if ((connection & PathConnections.Parent) == PathConnections.Parent)
            {
                ret &= (~PathConnections.Merge);
                ret |= PathConnections.Parent;
                return ret;
            }

            ret &= (~PathConnections.Parent);
            ret |= PathConnections.Merge;
            return ret;
        }

        /// <summary>
        /// Nodes the provider does not know are skipped. A visited node goes back to pending only
        /// if AddPathConnections changes its flags, and then it and its visited descendants are
        /// reset first. When cherry-picks do not count every connection is None, so any visited
        /// node returns at the first check and is expanded at most once.
        /// </summary>
        void AddPendingNode(
            Dictionary<T, ConnectionNode> pendings,
            Dictionary<T, ConnectionNode> visited,
            T id,
            PathConnections connection,
            ulong maxDepth)
        {
            if (!mProvider.ExistsCset(id))
                return;

            if (visited.ContainsKey(id))
            {
                ConnectionNode node = visited[id];
                PathConnections currentNodeConnections = node.Connections;

                if ((node.Connections & connection) == connection)
                    return;

                node.AddPathConnections(connection);

                if (node.Connections == currentNodeConnections)
                    return;

                // remove wrong connection path descendants
                ResetWrongNode(id, pendings, visited);

                // add it to pendings
                pendings[id] = node;
                return;
            }

            // now checks it's in pendings, in the same way above
            if (pendings.ContainsKey(id))
            {
                // A pending node only merges the new flags; it has not been expanded yet, so it
                // has no descendants to reset.
                ConnectionNode node = pendings[id];
                node.AddPathConnections(connection);
                return;
            }

            // Depth is fetched only for new nodes, which are then pruned against maxDepth; nodes
            // already known are not checked against it again.
            ulong depth = mProvider.GetDepthCriterion(id);

            // don't waste time on long searches.
            // If the maxDepth is smaller than the provided node depth
            // don't bother looking since it is more likely a wrong node
            if (depth > maxDepth)
                return;

            // it is a new node...
            // add it as pending
            pendings.Add(id, new ConnectionNode(id, depth, connection));
        }

        /// <summary>
        /// Removes the node from the visited set and then, recursively, every visited node
        /// reachable from it through children, merge links and cherry-pick links, regardless of the
        /// cherry-pick setting. Each branch stops at a node not in the visited set, which also ends
        /// cycles. Pending nodes are left in place with their current flags.
        /// </summary>
        void ResetWrongNode(
            T id,
            Dictionary<T, ConnectionNode> pendings,
            Dictionary<T, ConnectionNode> visited)
        {
            if (!visited.ContainsKey(id))
                return;

            visited.Remove(id);

            List<T> desc = mProvider.GetChildrenChangesetsOf(id);

            if (desc != null)
            {
                foreach (T descId in desc)
                {
                    ResetWrongNode(descId, pendings, visited);
                }
            }

            List<U> mergelinks = mProvider.FindMergeLinksFromChangeset(id);

            if (mergelinks != null)
            {
                foreach (U mergelink in mergelinks)
                {
                    ResetWrongNode(
                        mProvider.GetLinkDestination(mergelink),
                        pendings,
                        visited);
                }
            }

            IList cherrypicks = mProvider.FindCherryPickingLinksFromChangeset(id);

            if (cherrypicks == null)
                return;

            foreach (U cherrypick in cherrypicks)
            {
                ResetWrongNode(
                    mProvider.GetLinkDestination(cherrypick),
                    pendings,
                    visited);
            }
        }

        #endregion

        #region internal classes

        /// <summary>
        /// Bit flags describing how a node was reached; a node may hold several at once, such as
        /// CherryPick together with Parent or Merge.
        /// </summary>
        [Flags]
        enum PathConnections : byte
        {
            None = 0,
            Parent = (1 << 0),
            Merge = (1 << 1),
            CherryPick = (1 << 2)
        }

        protected IConnectedRevisionsProvider<T, U> mProvider;

        /// <summary>
        /// Search node holding an id, a fixed depth criterion used only for ordering, and mutable
        /// connection flags that AddPathConnections combines.
        /// </summary>
        class ConnectionNode
        {
            internal ConnectionNode(T id, ulong depth, PathConnections connections)
            {
                mId = id;
                mDepth = depth;
                mConnections = connections;
            }

            internal T Id { get { return mId; } }
            internal ulong Depth { get { return mDepth; } }
            internal PathConnections Connections { get { return mConnections; } }

            /// <summary>
            /// Combines newly offered flags with the current ones. Equal flags change nothing, and
            /// a current None takes the new value. A path without CherryPick wins over one with it,
            /// whichever arrives first. Two values without CherryPick collapse to Parent, so Merge
            /// meeting Parent gives Parent. Two CherryPick values keep the current one if it holds
            /// Parent, otherwise take the new one.
            /// </summary>
            internal void AddPathConnections(PathConnections connections)
            {
                if (mConnections == connections)
                    return;

                if (mConnections == PathConnections.None)
                {
                    mConnections = connections;
                    return;
                }

                bool bIsCurrentCherrypick =
                    (mConnections & PathConnections.CherryPick) == PathConnections.CherryPick;

                bool bIsNewCherrypick =
                    (connections & PathConnections.CherryPick) == PathConnections.CherryPick;

                // a normal path that is already a cherrypicking overrides
                // an interval subtraction
                if (!bIsCurrentCherrypick && bIsNewCherrypick)
                    return;

                // be it a cherrypick or a interval subtraction, normally overrides
                if (bIsCurrentCherrypick && !bIsNewCherrypick)
                {
                    mConnections = connections;
                    return;
                }

                // when neither of them is a cherrypick, we just say it is parent.
                if (!bIsCurrentCherrypick && !bIsNewCherrypick)
                {
                    mConnections = PathConnections.Parent;
                    return;
                }

                // we can say like this because we assume that the connection
                // will never change from cherrypick to parent or merge while
                // iterating over the tree

                if ((mConnections & PathConnections.Parent) == PathConnections.Parent)
                    return;

                mConnections = connections;
            }

            T mId;
            PathConnections mConnections;
            ulong mDepth;
        }

        #endregion
    }
}
