/*
 * Records a checkin's merge links and the per-revision merge entries that hang off them.
 * CreateMergeLinks hands the work to MergeLinkPusher and returns one id per pending link.
 * CreateRevisionMerges takes those ids and turns each needed merge change into a RevisionMergeData
 * row, then saves all the rows through the block store. CheckinMergesDstRevisionFinder resolves
 * each row's destination revision. It looks first in the newly created revisions, then uses the
 * source revision for certain merge types, and last searches the result tree, building each lookup
 * table only when it is first needed.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    internal static class CheckinMerges
    {
        internal static long[] CreateMergeLinks(
            uint orgId,
            RepId repId,
            long csetObjId,
            PendingMergeLink[] pendingMergeLinks,
            DateTime timestamp,
            SEID author,
            Guid trId,
            SEID user)
        {
            return MergeLinkPusher.CreateMergeLinks(
                orgId, repId, csetObjId, pendingMergeLinks,
                timestamp, author, trId, user);
        }

        internal static void CreateRevisionMerges(
            uint orgId,
            RepId repId,
            long changesetId,
            PendingMergeLink[] pendingMergeLinks,
            long[] linkIds,
            List<RevisionInfo> newRevs,
            TreeNode resultTree,
            Guid trId)
        {
            // linkIds is read by position, so linkIds[i] must be the id created for
            // pendingMergeLinks[i], as returned by CreateMergeLinks for the same array.
            List<RevisionMergeData> revisionMerges = BuildRevisionMerges(
                changesetId, pendingMergeLinks, linkIds, newRevs, resultTree);

            DataStoreFactory.GetBlockStore().SaveRevisionMerges(orgId, repId, revisionMerges, trId);
        }

        static List<RevisionMergeData> BuildRevisionMerges(
            long changesetId,
            PendingMergeLink[] pendingMergeLinks,
            long[] linkIds,
            List<RevisionInfo> newRevs,
            TreeNode resultTree)
        {
            List<RevisionMergeData> result = new List<RevisionMergeData>();
            CheckinMergesDstRevisionFinder finder = new CheckinMergesDstRevisionFinder(
                newRevs, resultTree);

            for (int i = 0; i < pendingMergeLinks.Length; ++i)
            {
                // A link without revision merges adds no rows, and its entry in linkIds is not
                // read.
                if (!pendingMergeLinks[i].HasRevisionMerges)
                    continue;

                // The deleted set is rebuilt for each link, so a deletion only hides other changes
                // that belong to the same link.
                HashSet<object> mergeDeletedItems = GetMergeDeletedItems(
                    pendingMergeLinks[i].RevisionMerges);

                foreach (MergeChange revisionMerge in pendingMergeLinks[i].RevisionMerges)
                {
                    // For example, if one link holds a Deleted change and a Merged change for the
                    // same item, only the Deleted change becomes a row.
                    if (!IsRevisionMergeNeeded(revisionMerge, mergeDeletedItems))
                        continue;

                    RevisionMergeData revMerge = new RevisionMergeData();

                    revMerge.SourceRevisionId = revisionMerge.SourceRevisionId;

                    // A change whose destination cannot be resolved is dropped without a row. For
                    // Deleted and xlink changes the destination stays -1.
                    if (!finder.TryGetDestinationRevisionId(revisionMerge,
                            out revMerge.DestinationRevisionId))
                        continue;

                    revMerge.DestinationChangesetId = changesetId;
                    revMerge.Type = (short)revisionMerge.Type;
                    revMerge.LinkRealizationId = linkIds[i];

                    result.Add(revMerge);
                }
            }

            return result;
        }

        /// <summary>
        /// Item is held as object, so the HashSet matches items through their own Equals and
        /// GetHashCode.
        /// </summary>
        static HashSet<object> GetMergeDeletedItems(MergeChange[] revisionMerges)
        {
            HashSet<object> result = new HashSet<object>();

            foreach (MergeChange revMerge in revisionMerges)
            {
                if (revMerge.Type != MergeChangeType.Deleted)
                    continue;

                result.Add(revMerge.Item);
            }

            return result;
        }

        static bool IsRevisionMergeNeeded(
            MergeChange pendingRevisionMerge,
            HashSet<object> mergeDeletedItems)
        {
            // Deleted changes are always kept, even though their items are in the deleted set
            // themselves.
            if (pendingRevisionMerge.Type == MergeChangeType.Deleted)
                return true;

            return (!mergeDeletedItems.Contains(pendingRevisionMerge.Item));
        }
    }

    //CheckinMergesDstRevisionFinder can tell the dst for the rev links.
    //For example: a merge wants to merge a given file
    //I can find out the next revision of this file update interleaving a MergeChange
    //and the RevInfo list. The RevInfo list contains in fact the resulting tree with the file already updated
    //as the user checkin was done
    internal class CheckinMergesDstRevisionFinder
    {
        internal CheckinMergesDstRevisionFinder(
            IList<RevisionInfo> newRevisions,
            TreeNode resultTree)
        {
            mNewRevisions = newRevisions;
            mResultTree = resultTree;
        }

        internal bool TryGetDestinationRevisionId(
            MergeChange mergeChg,
            out long dstRevId)
        {
            // -1 is the value for "no destination" and is what the out value holds whenever no
            // revision is found.
            dstRevId = -1;

            if (mergeChg.Type == MergeChangeType.Deleted)
            {
                //It's allowed to have deleted merge changes with no destination
                return true;
            }

            if (IsXlinkMergeChange(mergeChg))
            {
                return true;
            }

            // At this point the item is unboxed as a long item id. Guid items with a -1 source
            // revision have already returned above.
            long mergedItemId = (long)mergeChg.Item;

            // Both lookup tables are built lazily and then reused for every later call on this
            // instance.
            if (mNewRevsCache == null)
                BuildNewRevisionsCache();

            RevisionInfo foundRev;

            // A newly created revision of the item takes priority over every other source.
            if (mNewRevsCache.TryGetValue(mergedItemId, out foundRev))
            {
                dstRevId = foundRev.Id;
                return true;
            }

            // A Merged change must have produced a new revision. If none exists, the method fails
            // here without logging.
            if (mergeChg.Type == MergeChangeType.Merged)
                return false;

            // For Copied, Added and Replaced changes the source revision itself is the
            // destination.
            if (IsMergeTypeLeavingSource(mergeChg.Type))
            {
                dstRevId = mergeChg.SourceRevisionId;
                return true;
            }

            // The result tree is scanned only when a change reaches this point, and only once per
            // instance.
            if (mResultTreeRevsCache == null)
                BuildResultTreeCache();

            if (mResultTreeRevsCache.TryGetValue(mergedItemId, out foundRev))
            {
                dstRevId = foundRev.Id;
                return true;
            }

            // The error is logged and false is returned, so the caller skips this change.
            mLogCI.ErrorFormat(
                "No revision has been found on the result tree for the merge change: item:{0} srcrev:{1} type:{2}",
                mergeChg.Item, mergeChg.SourceRevisionId, mergeChg.Type);

            return false;
        }

        bool IsMergeTypeLeavingSource(MergeChangeType mergeType)
        {
            //those cases are: modified by user but rejected on the merge, 
            //or added on one branch and interleave merged also adding the item to the other branch
            switch (mergeType)
            {
                case MergeChangeType.Copied:
                case MergeChangeType.Added:
                case MergeChangeType.Replaced:
                    return true;
            }
            return false;
        }

        bool IsXlinkMergeChange(MergeChange mergeChg)
        {
            // An xlink change is recognised by a source revision of -1 together with a Guid item.
            if (mergeChg.SourceRevisionId != -1)
                return false;

            //if item is a guid every MergeChange destination has to be searched 
            //on the revision objects (when the client creates the links it's not able to set the destination
            //because it cannot match it with the revision objects)
            return (mergeChg.Item is Guid);
        }

        void BuildNewRevisionsCache()
        {
            mNewRevsCache = new Dictionary<long, RevisionInfo>();

            foreach (RevisionInfo revInfo in mNewRevisions)
            {
                // If two new revisions share an ItemId, the later one in the list wins.
                mNewRevsCache[revInfo.ItemId] = revInfo;
            }
        }

        void BuildResultTreeCache()
        {
            mResultTreeRevsCache = BuildRevisionsCache(mResultTree);
        }

        Dictionary<long, RevisionInfo> BuildRevisionsCache(TreeNode tree)
        {
            Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>();

            if (tree == null)
                return result;

            // The tree is walked breadth-first. A later node with an ItemId that is already stored
            // overwrites the earlier entry.
            Queue<TreeNode> nodesToProcess = new Queue<TreeNode>();
            nodesToProcess.Enqueue(tree);

            while (nodesToProcess.Count > 0)
            {
                TreeNode currentNode = nodesToProcess.Dequeue();

                if (currentNode.RevInfo != null)
                    result[currentNode.RevInfo.ItemId] = currentNode.RevInfo;

                if (currentNode.HasChildren)
                {
                    foreach (TreeNode node in currentNode.Children)
                        nodesToProcess.Enqueue(node);
                }
            }

            return result;
        }

        IList<RevisionInfo> mNewRevisions;
        TreeNode mResultTree;
        /// <summary>
        /// Stays null until the first non-deleted, non-xlink change is looked up.
        /// </summary>
        Dictionary<long, RevisionInfo> mNewRevsCache;
        /// <summary>
        /// Stays null until a change falls through to the result-tree lookup.
        /// </summary>
        Dictionary<long, RevisionInfo> mResultTreeRevsCache;

        static readonly ILog mLogCI = LogManager.GetLogger("Checkin");
    }
}
