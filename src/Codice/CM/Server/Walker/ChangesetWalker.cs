/*
 * Finds the changesets reachable from the heads but not from the base changesets, following both
 * parent links and merge links. NewMergePathsFilter first removes from connections the merge paths
 * whose source was not mapped when their destination was. CommonChangesetsWalker then marks in a
 * WalkedCache everything reachable from the base changesets. Next ChangesetWalker walks back from
 * each head, and from the source of each merge met on the way, stopping at marked ids.
 * WalkedChangesets collects the ids, a parent-to-children map and the changesets whose parent is
 * missing. A missing parent either throws or, when skipping is allowed, drops that changeset and
 * everything reached from it, with a warning.
 */
using System.Collections.Generic;
using System.Collections;
using System.Text;

using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.CM.Server.Walker
{
    public static class ChangesetWalker
    {
        /// <summary>
        /// Holds the walked changeset ids together with the merge links that connections reports
        /// for them.
        /// </summary>
        public class WalkResult
        {
            public List<long> ChangesetIds;
            public List<MergeLink> Merges;
        }
    
        /// <summary>
        /// With an empty already-mapped list, the merge-path filter removes nothing.
        /// bSkipMissingCsets decides whether a missing parent throws or only drops the affected
        /// changesets.
        /// </summary>
        public static IList<long> Find(
            IList allCsets, IList merges,
            IList<long> baseCsets,
            IList<long> heads,
            bool bSkipMissingCsets)
        {
            ChangesetConnections connections = ChangesetConnections.Build(allCsets, merges);

            ChangesetWalkOptions options = new ChangesetWalkOptions();
            options.AlreadyMappedCsetIds = new List<long>();
            options.SkipUnlinkedCsets = bSkipMissingCsets;

            return Find(baseCsets, heads, options, connections);
        }

        public static WalkResult Find(
            IList allCsets, IList merges,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options)
        {
            ChangesetConnections connections = ChangesetConnections.Build(allCsets, merges);

            WalkResult result = new WalkResult();
            result.ChangesetIds = Find(baseCsets, heads, options, connections);
            result.Merges = connections.GetMergeLinksForChangesets(result.ChangesetIds);
            return result;
        }

        /// <summary>
        /// True when at least one head is outside baseCsets; an empty heads list gives false.
        /// Example: with base {5, 8}, heads {8} gives false and heads {8, 9} gives true.
        /// </summary>
        internal static bool AreThereNewHeads(
            IList<long> baseCsets,
            IList<long> heads)
        {
            foreach(long head in heads)
            {
                if (!baseCsets.Contains(head))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The merge-path filter runs first and removes changesets from connections, so both later
        /// walks see the trimmed graph.
        /// </summary>
        static List<long> Find(
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options,
            ChangesetConnections connections)
        {
            List<long> result = new List<long>();

            // No head is new, so nothing is walked and the list is empty.
            if (!AreThereNewHeads(baseCsets, heads))
                return result;

            List<long> unmappedMergeDestCsets = NewMergePathsFilter.Filter(
                options.AlreadyMappedCsetIds, connections);

            // Marks everything reachable from the base changesets through parents and merge
            // sources. The head walks below stop on these ids and add their own ids to the same
            // cache.
            WalkedCache walkedCsets = CommonChangesetsWalker.GetCommonCsets(
                baseCsets, connections);

            WalkedChangesets changesets = new WalkedChangesets(
                options.ForcedBranchIds);

            // Heads are walked first. Merges met along the way are queued and handled afterwards,
            // and each such walk may queue more merges until none remain.
            foreach (long head in heads)
            {
                WalkParents(head, changesets, walkedCsets, connections);
            }

            while (changesets.PendinMergesToWalk.Count > 0)
            {
                MergeLink link = changesets.PendinMergesToWalk.Dequeue();

                // The merge source is recorded as a parent of the destination. RemoveUnlinkedPaths
                // then also follows merge edges when dropping changesets below a missing parent.
                changesets.RegisterChild(link.SrcCsetId, link.DstCsetId);

                WalkParents(link.SrcCsetId, changesets, walkedCsets, connections);
            }

            if (changesets.UnlinkedChangesets.Count == 0)
                return changesets.Changesets;

            // Without skipping, any missing parent is an error. A single one uses the singular
            // message key and several use the plural one.
            if (!options.SkipUnlinkedCsets)
            {
                if (changesets.UnlinkedChangesets.Count == 1)
                    throw new CmException("SYNC_MISSING_PARENT_CHANGESET",
                        WalkedChangesets.GetChangesetListString(changesets.UnlinkedChangesets));

                throw new CmException("SYNC_MISSING_PARENT_CHANGESETS",
                    WalkedChangesets.GetChangesetListString(changesets.UnlinkedChangesets));
            }

            // Each unlinked changeset is removed together with everything reached from it, and
            // connections is told which ids were ignored.
            foreach (long unlinkedCset in changesets.UnlinkedChangesets)
            {
                List<long> removedItems = changesets.RemoveUnlinkedPaths(unlinkedCset);
                connections.RegisterIgnoredChangesets(unlinkedCset, removedItems);

                long parentId = connections.GetChangeset(unlinkedCset).ParentId;

                string message = string.Empty;
                // If the missing parent is one the merge-path filter removed, the warning blames
                // the late merge link; otherwise it reports an unreplicated parent.
                if (unmappedMergeDestCsets.Contains(parentId))
                {
                    // The parent changeset was truncated by the replicator because a new merge link was added after mapping it while replicating against the real server
                    // In the true server the sha is different (because new merge link) and it's too late for recalculating the whole repo so the best idea is to ignore it completely 
                    message = GetIgnoredByMergeMessage(unlinkedCset, parentId);
                }
                else
                    message = GetIgnoredByMissingReplicaMessage(unlinkedCset);

                mLog.WarnFormat(message);

                if (removedItems.Count > 0)
                    mLog.WarnFormat(GetIgnoredChildrenMessage(removedItems));
            }

            return changesets.Changesets;
        }

        /// <summary>
        /// Follows the parent chain from cset, recording each changeset and queuing merges whose
        /// destination it is. It stops at an id already in the shared cache, whether common to the
        /// base or visited earlier in this run. It also stops at id 0, which is never recorded.
        /// When the parent is missing, the last changeset is registered as unlinked.
        /// </summary>
        static void WalkParents(
            long cset,
            WalkedChangesets walkedChangesets,
            WalkedCache commonCsets,
            ChangesetConnections connections)
        {
            MergeChangeset changeset = connections.GetChangeset(cset);

            while (changeset != null)
            {
                if (commonCsets.IsAlreadyWalked(changeset.CsetId))
                    return;

                if (changeset.CsetId == 0)
                    return;

                // Registering here avoids dead locks in the recursive processing
                // of merges with srcCsetId being a descendant of dstCsetId

                commonCsets.Add(changeset.CsetId);

                walkedChangesets.Add(changeset);

                if (connections.IsMergeDestination(changeset.CsetId))
                {
                    foreach (MergeLink mergeLink in
                        connections.GetMergesByDstCsetId(changeset.CsetId))
                    {
                        walkedChangesets.PendinMergesToWalk.Enqueue(mergeLink);
                    }
                }

                MergeChangeset parent = connections.GetChangeset(changeset.ParentId);

                if (parent == null)
                {
                    walkedChangesets.RegisterUnlinkedChangeset(changeset);
                    return;
                }

                changeset = parent;
            }
        }

        static string GetIgnoredByMissingReplicaMessage(long startCset)
        {
            return string.Format(
                "The parent of the cs:{0} is not replicated, " +
                "so the changeset will be ignored. Please, replicate the missing parent to fix this issue.",
                startCset);
        }

        /// <summary>
        /// The placeholders take parent first and then cset, so the message names the ignored
        /// parent before its child.
        /// </summary>
        static string GetIgnoredByMergeMessage(long cset, long parent)
        {
            return string.Format(
                "The cs:{0} was ignored (new merge link after mapping - review previous log entries for more info), so its child cs:{1} will be ignored too.",
                parent,
                cset);
        }

        static string GetIgnoredChildrenMessage(List<long> children)
        {
            return string.Format(
                "All its children changesets (or merge destinations) will be recursively ignored too: {0}",
                WalkedChangesets.GetChangesetListString(children));
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }

    /// <summary>
    /// Marks every changeset reachable from the base ids. Unlike the head walk, it records no
    /// result list or unlinked changesets, and a missing parent simply ends the chain.
    /// </summary>
    internal static class CommonChangesetsWalker
    {
        internal static WalkedCache GetCommonCsets(
            IList<long> commonCsets,
            ChangesetConnections changesets)
        {
            WalkedCache result = new WalkedCache();

            foreach (long commonCset in commonCsets)
            {
                WalkCommonChangesets(commonCset, result, changesets);
            }

            return result;
        }

        /// <summary>
        /// Walks the base's parent chain, then the chain of each queued merge source, until the
        /// queue is empty. The cache keeps any changeset from being walked twice, so cycles through
        /// merges end.
        /// </summary>
        static void WalkCommonChangesets(
            long baseCset,
            WalkedCache result,
            ChangesetConnections changesets)
        {
            Queue<MergeLink> mergesToWalk = new Queue<MergeLink>();

            WalkParents(baseCset, mergesToWalk, result, changesets);

            while(mergesToWalk.Count > 0)
            {
                MergeLink mergeParent = mergesToWalk.Dequeue();
                WalkParents(mergeParent.SrcCsetId, mergesToWalk, result, changesets);
            }
        }

        static void WalkParents(
            long cset,
            Queue<MergeLink> mergesToWalk,
            WalkedCache result,
            ChangesetConnections connections)
        {
            MergeChangeset changeset = connections.GetChangeset(cset);

            while (changeset != null)
            {
                if (changeset.CsetId == 0 || result.IsAlreadyWalked(changeset.CsetId))
                    break;

                result.Add(changeset.CsetId);

                if (connections.IsMergeDestination(changeset.CsetId))
                {
                    foreach (MergeLink mergeLink in
                        connections.GetMergesByDstCsetId(changeset.CsetId))
                    {
                        mergesToWalk.Enqueue(mergeLink);
                    }
                }

                changeset = connections.GetChangeset(changeset.ParentId);
            }
        }
    }

    /// <summary>
    /// Set of changeset ids. Add uses Dictionary.Add, so adding an id already present throws.
    /// </summary>
    internal class WalkedCache
    {
        internal void Add(long csetId)
        {
            mValidChangesets.Add(csetId, null);
        }

        internal bool IsAlreadyWalked(long csetId)
        {
            return mValidChangesets.ContainsKey(csetId);
        }

        Dictionary<long, object> mValidChangesets = new Dictionary<long, object>();
    }

    /// <summary>
    /// For each mapped changeset that is a merge destination, drops the merge links whose source is
    /// not mapped. It also removes that source and its unmapped ancestors from connections, and
    /// returns every removed id.
    /// </summary>
    internal static class NewMergePathsFilter
    {
        internal static List<long> Filter(
            IList<long> alreadyMappedCsets,
            ChangesetConnections connections)
        {
            WalkedCache alreadyMappedCache = new WalkedCache();
            foreach (long id in alreadyMappedCsets)
            {
                alreadyMappedCache.Add(id);
            }

            List<long> removedChildren = new List<long>();
            foreach(long changesetlId in alreadyMappedCsets)
            {
                if (!connections.IsMergeDestination(changesetlId))
                    continue;

                List<MergeLink> mergeLInks = connections.GetMergesByDstCsetId(changesetlId);

                // Iterates backwards so that RemoveAt does not skip the link after a removed one.
                for (int i = mergeLInks.Count - 1; i >= 0; i--)
                {
                    MergeLink mergeLink = mergeLInks[i];

                    if (alreadyMappedCache.IsAlreadyWalked(mergeLink.SrcCsetId))
                        continue;

                    mergeLInks.RemoveAt(i);

                    List<long> ignoredCsets = FilterMergePath(
                        mergeLink, alreadyMappedCache, connections);
                    removedChildren.AddRange(ignoredCsets);
                }
            }

            return removedChildren;
        }

        /// <summary>
        /// Removes the source's parent chain first, then breadth first the chains of sources merged
        /// into any removed changeset.
        /// </summary>
        static List<long> FilterMergePath(
            MergeLink merge,
            WalkedCache walkedCache,
            ChangesetConnections changesets)
        {
            Queue<MergeLink> mergedToInvalidate = new Queue<MergeLink>();
            List<long> ignoredCsets = new List<long>();

            FilterParentPath(merge.SrcCsetId, mergedToInvalidate, walkedCache, changesets, ignoredCsets);

            while (mergedToInvalidate.Count > 0)
            {
                MergeLink mergeParent = mergedToInvalidate.Dequeue();
                FilterParentPath(mergeParent.SrcCsetId, mergedToInvalidate, walkedCache, changesets, ignoredCsets);
            }

            LogInvalidatedMerge(merge, ignoredCsets);

            return ignoredCsets;
        }

        /// <summary>
        /// Stops at the first mapped changeset or when GetChangeset returns null. Every changeset
        /// passed before that is removed from connections and recorded.
        /// </summary>
        static void FilterParentPath(
            long csetId,
            Queue<MergeLink> mergesToInvalidate,
            WalkedCache walkedCache,
            ChangesetConnections connections,
            List<long> ignoredCsets)
        {
            MergeChangeset changeset = connections.GetChangeset(csetId);

            while (changeset != null)
            {
                if (walkedCache.IsAlreadyWalked(changeset.CsetId))
                    return;

                if (connections.IsMergeDestination(changeset.CsetId))
                {
                    foreach (MergeLink mergeLink in
                        connections.GetMergesByDstCsetId(changeset.CsetId))
                    {
                        mergesToInvalidate.Enqueue(mergeLink);
                    }
                }

                // Merge links into this changeset were queued above, before it is removed from
                // connections.
                connections.RemoveChangeset(changeset.CsetId);
                ignoredCsets.Add(changeset.CsetId);

                changeset = connections.GetChangeset(changeset.ParentId);
            }
        }

        static void LogInvalidatedMerge(MergeLink merge, List<long> ignoredCsets)
        {
            long srcCset = merge.SrcCsetId;

            mLog.WarnFormat(
                "The merge link cs:{0} -> cs:{1} is ignored because the sha of the cs:{1} was calculated before the merge source was replicated to plastic. ",
                srcCset,
                merge.DstCsetId);

            // An empty list means GetChangeset found no changeset for the source, because mapped
            // sources never reach FilterMergePath.
            if (ignoredCsets.Count == 0)
            {
                mLog.WarnFormat(
                    "The merge source cs:{0} will be discarded too.",
                    srcCset);
                return;
            }

            mLog.WarnFormat(
                "The merge source cs:{0} and all its parent changesets will be discarded too (until a changeset with calculated sha is reached): {1}",
                srcCset,
                WalkedChangesets.GetChangesetListString(ignoredCsets));
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }

    internal class WalkedChangesets
    {
        internal Queue<MergeLink> PendinMergesToWalk = new Queue<MergeLink>();

        internal List<long> UnlinkedChangesets = new List<long>();
        internal List<long> Changesets = new List<long>();

        Dictionary<long, object> mForcedBranches = new Dictionary<long, object>();
        Dictionary<long, object> mForcedChangesets = new Dictionary<long, object>();

        Dictionary<long, List<long>> mChildrenCache = new Dictionary<long, List<long>>();

        static readonly ILog mLog = LogManager.GetLogger("Git");

        internal WalkedChangesets(List<long> forcedBranches)
        {
            if (forcedBranches == null || forcedBranches.Count == 0)
                return;

            foreach (long branchId in forcedBranches)
            {
                mForcedBranches.Add(branchId, null);
            }
        }

        /// <summary>
        /// Changesets on forced branches are remembered, so RemoveUnlinkedPaths keeps them. Each
        /// added changeset is also registered as a child of its parent for later pruning.
        /// </summary>
        internal void Add(MergeChangeset cset)
        {
            if (mForcedBranches.ContainsKey(cset.BranchId))
            {
                mForcedChangesets.Add(cset.CsetId, null);
            }

            Changesets.Add(cset.CsetId);
            RegisterChild(cset.ParentId, cset.CsetId);
        }

        internal void RegisterChild(long parentId, long childId)
        {
            List<long> children;
            if (!mChildrenCache.TryGetValue(parentId, out children))
            {
                children = new List<long>();
                mChildrenCache.Add(parentId, children);
            }

            children.Add(childId);
        }

        internal void RegisterUnlinkedChangeset(MergeChangeset changeset)
        {
            UnlinkedChangesets.Add(changeset.CsetId);

            mLog.DebugFormat("The parent of the cs:{0} (brid:{1}) wasn't found", changeset.CsetId, changeset.BranchId);
        }

        /// <summary>
        /// Goes breadth first from the unlinked changeset through the children map, merge edges
        /// included, removing each id from Changesets. A forced changeset stays, and its children
        /// are not followed. An id already gone from Changesets ends that branch, so a changeset
        /// reached twice is processed once. Children are recorded when enqueued, before these
        /// checks run on them, and the starting changeset is not in the list.
        /// </summary>
        internal List<long> RemoveUnlinkedPaths(long unlinkedCset)
        {
            List<long> removedsChildren = new List<long>();

            // breadth first search
            Queue<long> paths = new Queue<long>();

            paths.Enqueue(unlinkedCset);

            while (paths.Count > 0)
            {
                long cset = paths.Dequeue();

                if (mForcedChangesets.ContainsKey(cset))
                {
                    mLog.InfoFormat(
                        "The changeset cs:{0} should have been ignored but its branch was set as forced to map all its changesets although they come from an unlinked path.",
                        cset);
                    continue;
                }

                if (!Changesets.Remove(cset))
                    continue;

                List<long> children;
                if (!mChildrenCache.TryGetValue(cset, out children))
                    continue;

                foreach (long child in children)
                {
                    removedsChildren.Add(child);
                    paths.Enqueue(child);
                }
            }

            return removedsChildren;
        }

        /// <summary>
        /// Joins ids with ", " and then cuts the trailing separator. Example: {12, 40} gives "12,
        /// 40". A null or empty list returns early with an empty string, so Remove never runs on an
        /// empty builder.
        /// </summary>
        internal static string GetChangesetListString(List<long> csets)
        {
            if (csets == null || csets.Count == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (long cset in csets)
            {
                sb.Append(cset.ToString() + ", ");
            }

            sb.Remove(sb.Length - 2, 2);

            return sb.ToString();
        }
    }
}
