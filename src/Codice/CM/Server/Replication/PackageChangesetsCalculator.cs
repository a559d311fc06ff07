/*
 * Compares source and destination changeset sets by GUID for replication. Each static entry point
 * builds a throwaway instance, and null merge-link arrays become empty ones. Initialize fills the
 * two GUID-keyed caches once, and later steps look changesets up there. The missing-changeset
 * calculation builds a tree from the source changesets, walks it to find the deepest node below
 * which all missing changesets hang, and then gathers what the destination lacks breadth-first
 * from that node. The push check instead builds connection graphs and heads, and throws when the
 * source has several heads or when no destination head relates to the source head.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class PackageChangesetsCalculator
    {
        /// <summary>
        /// No merge links are passed, so only changeset GUIDs and the source tree decide the
        /// result.
        /// </summary>
        public static MissingReplicationChangesets CalculateMissingChangesets(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets)
        {
            PackageChangesetsCalculator calculator =
                new PackageChangesetsCalculator(srcCsets, dstCsets, null, null);
            return calculator.CalculateMissingChangesets();
        }

        /// <summary>
        /// Destination merge links are passed as null, so in this path the destination graph is
        /// built without merge links.
        /// </summary>
        public static void CheckPushRestrictions(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets,
            MergeLink[] srcMergeLinks,
            string brName,
            long brHeadId)
        {
            PackageChangesetsCalculator calculator =
                new PackageChangesetsCalculator(srcCsets, dstCsets, srcMergeLinks, null);
            calculator.CheckPushRestrictions(brName, brHeadId);
        }

        public static PendingChangesets CalculatePendingChangesets(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets)
        {
            PackageChangesetsCalculator calculator =
                new PackageChangesetsCalculator(srcCsets, dstCsets, null, null);
            return calculator.CalculatePendingChangesets();
        }

        internal PackageChangesetsCalculator(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets,
            MergeLink[] srcMergeLinks,
            MergeLink[] dstMergeLinks)
        {
            mSourceMergeLinks = srcMergeLinks;
            if (mSourceMergeLinks == null)
            {
                mSourceMergeLinks = new MergeLink[0];
            }

            mDestinationMergeLinks = dstMergeLinks;
            if (mDestinationMergeLinks == null)
            {
                mDestinationMergeLinks = new MergeLink[0];
            }

            mSourceCsets = srcCsets;
            mDestinationCsets = dstCsets;
        }

        /// <summary>
        /// Throws when the source graph has more than one head. Also throws when the single source
        /// head neither equals a destination head nor satisfies IsChangesetParentOf with one.
        /// Returns silently when the source has no heads.
        /// </summary>
        internal void CheckPushRestrictions(string brName, long brHeadId)
        {
            Initialize();

            ReplicationConnectionsData srcConnections = ReplicationConnectionsData.Build(
                mSourceCsets, mSourceMergeLinks);

            ChangesetInfo srcHead = CheckMultipleHeadOnSourceBranch(
                srcConnections, brName, brHeadId);

            if (srcHead == null)
            {
                return;
            }

            CheckConflictOnDestinationBranch(srcHead.GUID, srcConnections);
        }

        internal MissingReplicationChangesets CalculateMissingChangesets()
        {
            int ini = Environment.TickCount;

            MissingReplicationChangesets result = new MissingReplicationChangesets();

            // An empty source means nothing to send. An empty destination means every source
            // changeset is missing, listed in source order, with no common changeset reported.
            if (mSourceCsets == null || mSourceCsets.Length == 0)
            {
                result.MissingChangesets = new long[0];
                return result;
            }

            if (mDestinationCsets == null || mDestinationCsets.Length == 0)
            {
                result.MissingChangesets = BuildChangesetIdArray(mSourceCsets);
                return result;
            }

            Initialize();

            ChangesetTreeNode tree = BuildChangesetTree(mSourceCsets);

            // Seeds the field with a node for the last source changeset. If the walk finds every
            // source changeset on the destination, it never overwrites this seed, and the last
            // changeset becomes the initial common one.
            mLastCommonChangeset = new ChangesetTreeNode(
                mSourceCsets[mSourceCsets.Length - 1]);

            WalkTreeForDetectingLastCommon(tree);

            // Null can only come from a missing node whose Parent is null. In that case there is
            // no common starting point, so the whole tree is scanned.
            if (mLastCommonChangeset == null)
            {
                result.MissingChangesets = GetMissingChangesets(tree);
                return result;
            }

            result.InitialCommonChangeset = mSourceCsetsCache[mLastCommonChangeset.GUID];
            result.MissingChangesets = GetMissingChangesets(mLastCommonChangeset);

            mLog.DebugFormat("CalculateMissingChangesets {0} ms",
                Environment.TickCount - ini);

            // The field is only scratch space for the walk and is cleared once the result holds
            // what it needed.
            mLastCommonChangeset = null;

            return result;
        }

        internal PendingChangesets CalculatePendingChangesets()
        {
            PendingChangesets result = new PendingChangesets();

            // When either side is empty, no comparison is made: all destination changesets are
            // incoming and all source changesets are outgoing, in their given order.
            if (mSourceCsets == null || mSourceCsets.Length == 0 ||
                mDestinationCsets == null || mDestinationCsets.Length == 0)
            {
                result.Incoming = mDestinationCsets != null
                    ? mDestinationCsets
                    : new ReplicatedChangesetInfo[0];
                result.Outgoing = mSourceCsets != null
                    ? mSourceCsets
                    : new ReplicatedChangesetInfo[0];
                return result;
            }

            if (!mbInitialized)
            {
                mSourceCsetsCache = BuildChangesetCache(mSourceCsets);
                mDestinationCsetsCache = BuildChangesetCache(mDestinationCsets);
            }

            List<ReplicatedChangesetInfo> incoming = new List<ReplicatedChangesetInfo>();
            List<ReplicatedChangesetInfo> outgoing = new List<ReplicatedChangesetInfo>();

            // Outgoing is source minus destination and incoming is destination minus source, both
            // compared by GUID. For example, source {a, b, c} and destination {b, d} give outgoing
            // {a, c} and incoming {d}.
            foreach (Guid guid in mSourceCsetsCache.Keys)
            {
                if (!mDestinationCsetsCache.ContainsKey(guid))
                {
                    outgoing.Add(mSourceCsetsCache[guid]);
                }
            }

            foreach (Guid guid in mDestinationCsetsCache.Keys)
            {
                if (!mSourceCsetsCache.ContainsKey(guid))
                {
                    incoming.Add(mDestinationCsetsCache[guid]);
                }
            }

            // Sorted oldest first by UtcTimeStamp, so dictionary enumeration order does not decide
            // the result order.
            outgoing.Sort(new ChangesetComparer());
            incoming.Sort(new ChangesetComparer());

            result.Incoming = incoming.ToArray();
            result.Outgoing = outgoing.ToArray();

            return result;
        }

        long[] BuildChangesetIdArray(ICollection<ReplicatedChangesetInfo> changesets)
        {
            List<long> result = new List<long>();

            foreach (ReplicatedChangesetInfo changeset in changesets)
            {
                result.Add(changeset.ChangesetId);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Runs breadth-first from missingTree, keeping the GUID and id of every node absent from
        /// the destination, and the dictionary drops nodes reached twice. Nodes that do exist are
        /// still expanded, so missing changesets below them are found too.
        /// </summary>
        long[] GetMissingChangesets(ChangesetTreeNode missingTree)
        {
            if (missingTree == null)
            {
                return new long[0];
            }

            Dictionary<Guid, long> missingChangesets = new Dictionary<Guid, long>();
            Queue<ChangesetTreeNode> pendingNodes = new Queue<ChangesetTreeNode>();

            pendingNodes.Enqueue(missingTree);

            while (pendingNodes.Count > 0)
            {
                ChangesetTreeNode node = pendingNodes.Dequeue();

                DetectMissing(node, missingChangesets);

                if (node.Children == null)
                {
                    continue;
                }

                foreach (ChangesetTreeNode child in node.Children)
                {
                    pendingNodes.Enqueue(child);
                }
            }

            return new List<long>(missingChangesets.Values).ToArray();
        }

        ChangesetTreeNode BuildChangesetTree(ReplicatedChangesetInfo[] csets)
        {
            ChangesetTreeBuilder builder = new ChangesetTreeBuilder(csets);
            return builder.BuildTree();
        }

        IList<Guid> GetDestinationHeads(ReplicationConnectionsData dstConnections)
        {
            HeadSearcher searcher = new HeadSearcher(dstConnections);
            return searcher.GetHeads();
        }

        /// <summary>
        /// Builds both GUID caches once per instance. Dictionary.Add in BuildChangesetCache throws
        /// on a duplicate GUID.
        /// </summary>
        void Initialize()
        {
            if (mbInitialized)
            {
                return;
            }

            mSourceCsetsCache = BuildChangesetCache(mSourceCsets);
            mDestinationCsetsCache = BuildChangesetCache(mDestinationCsets);

            mbInitialized = true;
        }

        /// <summary>
        /// Heads come from the source graph, including merge links. With two heads, the message
        /// names heads[1] when the branch head is heads[0], and heads[0] otherwise. With more
        /// heads, every head except the branch head is listed.
        /// </summary>
        ChangesetInfo CheckMultipleHeadOnSourceBranch(
            ReplicationConnectionsData srcConnections,
            string brName,
            long brHeadId)
        {
            HeadSearcher searcher = new HeadSearcher(srcConnections);
            IList<Guid> heads = searcher.GetHeads();

            if (heads == null || heads.Count == 0)
            {
                return null;
            }

            if (heads.Count == 1)
            {
                return mSourceCsetsCache[heads[0]];
            }

            Guid branchHead = GetBranchHeadGuid(brHeadId, mSourceCsetsCache.Values);

            if (heads.Count == 2)
            {
                throw new Exception(string.Format(
                    "The source branch has two heads. Merge from cs:{0} to br:{1} to unify the heads.",
                    branchHead == heads[0] ? heads[1] : heads[0],
                    brName));
            }

            StringBuilder message = new StringBuilder();
            message.Append("The source branch has ").Append(heads.Count);
            message.Append(" heads. Merge from the following changesets to br:");
            message.Append(brName).AppendLine(" to unify the heads:");

            foreach (Guid head in heads)
            {
                if (head == branchHead)
                {
                    continue;
                }

                message.Append("cs:").Append(head).AppendLine();
            }

            throw new Exception(message.ToString());
        }

        /// <summary>
        /// Returns Guid.Empty when brHeadId is -1 or when no source changeset has that id.
        /// </summary>
        static Guid GetBranchHeadGuid(
            long brHeadId,
            ICollection<ReplicatedChangesetInfo> sourceCsets)
        {
            if (brHeadId == -1L)
            {
                return Guid.Empty;
            }

            foreach (ReplicatedChangesetInfo changeset in sourceCsets)
            {
                if (changeset.ChangesetId == brHeadId)
                {
                    return changeset.GUID;
                }
            }

            return Guid.Empty;
        }

        void CheckConflictOnDestinationBranch(
            Guid srcHead,
            ReplicationConnectionsData srcConnections)
        {
            if (mDestinationCsets == null || mDestinationCsets.Length == 0)
            {
                return;
            }

            ReplicationConnectionsData dstConnections = ReplicationConnectionsData.Build(
                mDestinationCsets, mDestinationMergeLinks);

            // Destination heads are taken before Combine merges the source connections in, so they
            // reflect only the destination graph, while the parent test below runs on the combined
            // graph.
            IList<Guid> dstHeads = GetDestinationHeads(dstConnections);

            dstConnections.Combine(srcConnections);

            ConnectedRevisions<Guid, ReplicatedMergeLink> connectedRevisions =
                new ConnectedRevisions<Guid, ReplicatedMergeLink>(
                    new ConnectedRevisionsReplicationProvider(dstConnections));

            // The push is accepted as soon as one destination head is the source head itself or
            // passes IsChangesetParentOf with it. With no destination heads, the exception is
            // always thrown.
            foreach (Guid dstHead in dstHeads)
            {
                if (srcHead.Equals(dstHead))
                {
                    return;
                }

                if (connectedRevisions.IsChangesetParentOf(dstHead, srcHead, false))
                {
                    return;
                }
            }

            throw new Exception("There will be conflicts on destination");
        }

        /// <summary>
        /// Returns true when every changeset in the subtree exists on the destination. Runs of
        /// single children are followed in the loop rather than by recursion. The first missing
        /// node on a path sets mLastCommonChangeset to that node's parent. A node with more than
        /// one missing child branch then overrides this with itself, because the missing changesets
        /// fork there.
        /// </summary>
        bool WalkTreeForDetectingLastCommon(ChangesetTreeNode node)
        {
            while (true)
            {
                if (!ExistsInDestination(node))
                {
                    mLastCommonChangeset = node.Parent;
                    return false;
                }

                if (node.Children == null || node.Children.Count == 0)
                {
                    return true;
                }

                if (!NodeHasOnlyOneChild(node))
                {
                    break;
                }

                node = node.Children[0] as ChangesetTreeNode;
            }

            int missingBranches = 0;

            foreach (ChangesetTreeNode child in node.Children)
            {
                if (!WalkTreeForDetectingLastCommon(child))
                {
                    missingBranches++;
                }
            }

            // Example: R has children A and B, and their only children A1 and B1 are both missing.
            // The walks set the field to A and then to B, and two missing branches make R the last
            // common changeset. If only A1 were missing, the field would stay at A.
            if (missingBranches > 1)
            {
                mLastCommonChangeset = node;
            }

            return missingBranches == 0;
        }

        bool ExistsInDestination(ChangesetTreeNode node)
        {
            return mDestinationCsetsCache.ContainsKey(node.GUID);
        }

        bool NodeHasOnlyOneChild(ChangesetTreeNode node)
        {
            return node.Children != null && node.Children.Count == 1;
        }

        void DetectMissing(
            ChangesetTreeNode node,
            Dictionary<Guid, long> missingChangesetsGuidIdMap)
        {
            if (mDestinationCsetsCache.ContainsKey(node.GUID))
            {
                return;
            }

            if (missingChangesetsGuidIdMap.ContainsKey(node.GUID))
            {
                return;
            }

            missingChangesetsGuidIdMap.Add(node.GUID, node.ChangesetId);
        }

        Dictionary<Guid, ReplicatedChangesetInfo> BuildChangesetCache(
            ReplicatedChangesetInfo[] changesets)
        {
            Dictionary<Guid, ReplicatedChangesetInfo> result =
                new Dictionary<Guid, ReplicatedChangesetInfo>();

            if (changesets == null)
            {
                return result;
            }

            foreach (ReplicatedChangesetInfo changeset in changesets)
            {
                result.Add(changeset.GUID, changeset);
            }

            return result;
        }

        /// <summary>
        /// Orders by UtcTimeStamp ascending. List.Sort is not stable, so changesets with equal
        /// timestamps may come out in any order.
        /// </summary>
        class ChangesetComparer : IComparer<ReplicatedChangesetInfo>
        {
            public int Compare(ReplicatedChangesetInfo x, ReplicatedChangesetInfo y)
            {
                return DateTime.Compare(x.UtcTimeStamp, y.UtcTimeStamp);
            }
        }

        MergeLink[] mSourceMergeLinks;
        MergeLink[] mDestinationMergeLinks;

        ReplicatedChangesetInfo[] mSourceCsets;
        ReplicatedChangesetInfo[] mDestinationCsets;

        Dictionary<Guid, ReplicatedChangesetInfo> mSourceCsetsCache;
        Dictionary<Guid, ReplicatedChangesetInfo> mDestinationCsetsCache;

        /// <summary>
        /// Scratch result of WalkTreeForDetectingLastCommon, which CalculateMissingChangesets reads
        /// right after the walk.
        /// </summary>
        ChangesetTreeNode mLastCommonChangeset;
        bool mbInitialized;

        protected static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
