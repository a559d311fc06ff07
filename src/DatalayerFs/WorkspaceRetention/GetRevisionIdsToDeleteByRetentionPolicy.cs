/*
 * Decides which revisions of a workspace repository a retention policy removes. Items touched by
 * changesets created since the last retention are candidates; an item is pruned only when it has
 * more live revisions than the limit. Revisions still reachable from the trees of kept changesets
 * are never removed, and the rest are chosen by following parent links from them. Deleted items,
 * taken from move-realization rows, are added when every source revision of their removals is
 * itself a candidate; all of their revisions go when none is reachable. Cancellation is checked
 * between stages and makes TryGet return false.
 */
using Codice.CM.Common;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DatalayerFs.WorkspaceRetention
{
    internal static class GetRevisionIdsToDeleteByRetentionPolicy
    {
        /// <summary>
        /// The out set is only guaranteed to be non-null when true is returned; after a
        /// cancellation late in the run it may hold a partial set.
        /// </summary>
        internal static bool TryGet(
            uint orgId,
            RepId workspaceRepId,
            int numRevisionsToKeep,
            List<ChangesetRow> csetsToKeepFromNewerToOlder,
            HashSet<int> newCsetIdsSinceLastRetention,
            IMemoryMappedStorageFile revisionsFile,
            LockedStorageFile moveRealizationsFile,
            StorageFiles storageFiles,
            TreeCache treeCache,
            ChildItemIndexCache childItemIndexCache,
            System.Threading.CancellationToken cancellationToken,
            [NotNullWhen(true)] out HashSet<int> revIdsToDelete)
        {
            revIdsToDelete = null;

            // Item ids, not revision ids: any item with a revision in one of the new changesets
            // becomes a candidate.
            HashSet<int> candidateItemIds = GetCandidateItemIdsForRetention(
                newCsetIdsSinceLastRetention, revisionsFile);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // Each removed item maps to all of its removal rows, so the group for an item is never
            // empty.
            Dictionary<int, List<MoveRealizationRow>> deletedItemsByItemId =
                GetDeletedItemsByItemId(moveRealizationsFile);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // Revisions are read for deleted items as well as for candidates, because the
            // revisions of deleted items may be removed too.
            HashSet<int> involvedItemIds = new(deletedItemsByItemId.Keys);

            involvedItemIds.UnionWith(candidateItemIds);

            // The list is ordered newer to older, so element 0 is the newest kept changeset; an
            // empty list throws here. Revisions from later changesets are ignored.
            Dictionary<int, List<RevisionRow>> revsByItemId = GetNonZeroCsetRevisionsByItemIdForItemIds(
                involvedItemIds, csetsToKeepFromNewerToOlder[0].ChangesetId, revisionsFile);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // Only candidate items with more revisions than the limit go on; for example, with a
            // limit of 3 an item with 3 revisions is dropped, while one with 4 stays with all 4
            // listed.
            Dictionary<int, List<RevisionRow>> candidateRetentionRevsByItemId = FindRevisionForItemsOverRetentionLimitByItemId(
                numRevisionsToKeep, candidateItemIds, revsByItemId);

            // Every revision of an over-limit item, loaded or not, is a candidate at this point;
            // which ones survive is decided later.
            HashSet<int> retentionCandidateRevIds =
                candidateRetentionRevsByItemId.Values.SelectMany(
                    itemRevs => itemRevs).Select(rev => rev.Id).ToHashSet();

            if (cancellationToken.IsCancellationRequested)
                return false;

            // After this call the dictionary only has deleted items whose every removal source
            // revision is one of these candidates.
            FilterDeletedItemsWithDirNotInvolvedOnRetention(deletedItemsByItemId, retentionCandidateRevIds);

            // Items with no revision in revsByItemId get no entry, so they add nothing below.
            Dictionary<int, HashSet<int>> deletedItemRevIdsByItemId = FindRevisionIdsForDeletedItemsByItemId(
                deletedItemsByItemId.Keys, revsByItemId);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // The revisions of deleted items are added so the reachability walk also reports which
            // of them are still loaded.
            retentionCandidateRevIds.UnionWith(
                deletedItemRevIdsByItemId.Values.SelectMany(itemRevs => itemRevs));

            // Candidates found here are kept no matter what the limit says.
            HashSet<int> loadedCandidateRevIds = GetLoadedCandidateRevisionsOnChangesets.Get(
                orgId, workspaceRepId, csetsToKeepFromNewerToOlder, retentionCandidateRevIds, treeCache, childItemIndexCache, storageFiles, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // The deleted items' revisions are not passed in; they are handled separately below.
            revIdsToDelete = GetRevisionIdsToDeleteForItemsOverTheRetentionLimit(
                candidateRetentionRevsByItemId, loadedCandidateRevIds, numRevisionsToKeep, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // The second filter is stricter: a deleted item stays only if every removal source
            // revision is actually going to be deleted, not just a candidate.
            FilterDeletedItemsWithDirNotInvolvedOnRetention(deletedItemsByItemId, revIdsToDelete);

            if (cancellationToken.IsCancellationRequested)
                return false;

            // Not loaded deleted items are going to be removed in any case,
            // so deleted revs will be pruned if they are not loaded either

            revIdsToDelete.UnionWith(
                GetRevisionIdsToDeletedForNotLoadedDeletedItems(
                    deletedItemRevIdsByItemId, deletedItemsByItemId, loadedCandidateRevIds));

            return true;
        }

        /// <summary>
        /// Reads every revision row matching the new changeset ids and keeps only their distinct
        /// item ids.
        /// </summary>
        private static HashSet<int> GetCandidateItemIdsForRetention(
            HashSet<int> newCsetIdsSinceLastRetention,
            IMemoryMappedStorageFile revisionsFile)
        {
            return RevisionReader.Read(
                new FindByRevisionChangesetIds(newCsetIdsSinceLastRetention), revisionsFile).Select(
                r => r.ItemId).ToHashSet();
        }

        /// <summary>
        /// Groups live revisions by item. Rows with a negative id, rows for items outside itemIds,
        /// rows with changeset 0 and rows of changesets newer than newestCsetId (a checkin still
        /// in progress, not complete when the changesets were read) are left out.
        /// </summary>
        private static unsafe Dictionary<int, List<RevisionRow>> GetNonZeroCsetRevisionsByItemIdForItemIds(
            HashSet<int> itemIds,
            int newestCsetId,
            IMemoryMappedStorageFile revisionsFile)
        {
            long size;
            // The pointer must be released on every path, so the scan sits in a try with the
            // release in finally.
            byte* pAddress = revisionsFile.AcquireReadPointer(out size);

            try
            {
                Dictionary<int, List<RevisionRow>> revsByItemId = new();

                const int HEADER_LEN = 10;
                // Rows are read as fixed-size records starting after the header; each record is
                // copied into a RevisionRow by reinterpreting the bytes at its offset, so that
                // struct's layout has to match the record.
                const int REVISION_ROW_LEN = 74;

                for (long position = HEADER_LEN; position < size; position += REVISION_ROW_LEN)
                {
                    RevisionRow row = *(RevisionRow*)(pAddress + position);

                    if (row.Id < 0)
                        continue; // skip logical deletions

                    if (!itemIds.Contains(row.ItemId))
                        continue;

                    if (row.ChangesetId == 0)
                        continue; // skip derived revs at workspaces

                    if (row.ChangesetId > newestCsetId)
                        continue; // skip revs of a checkin in progress

                    if (!revsByItemId.TryGetValue(row.ItemId, out List<RevisionRow> rows))
                    {
                        rows = new();
                        revsByItemId[row.ItemId] = rows;
                    }

                    rows.Add(row);
                }

                return revsByItemId;
            }
            finally
            {
                revisionsFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// The returned lists are the same instances as in revsByItemId, not copies.
        /// </summary>
        private static Dictionary<int, List<RevisionRow>> FindRevisionForItemsOverRetentionLimitByItemId(
            int numRevisionsToKeep,
            HashSet<int> candidateItemIds,
            Dictionary<int, List<RevisionRow>> revsByItemId)
        {
            Dictionary<int, List<RevisionRow>> candidateRevsByItemId = new();

            foreach (KeyValuePair<int, List<RevisionRow>> item in revsByItemId)
            {
                if (candidateItemIds.Contains(item.Key) &&
                    item.Value.Count > numRevisionsToKeep)
                    candidateRevsByItemId[item.Key] = item.Value;
            }

            return candidateRevsByItemId;
        }

        /// <summary>
        /// Results for all items are merged; on cancellation the partial set is returned and TryGet
        /// then reports false.
        /// </summary>
        private static HashSet<int> GetRevisionIdsToDeleteForItemsOverTheRetentionLimit(
            Dictionary<int, List<RevisionRow>> candidateRevsByItemId,
            HashSet<int> loadedCandidateRevIds,
            int numRevisionsToKeep,
            System.Threading.CancellationToken cancellationToken)
        {
            HashSet<int> revIdsToDelete = new();

            foreach (List<RevisionRow> itemRevs in candidateRevsByItemId.Values)
            {
                if (cancellationToken.IsCancellationRequested)
                    return revIdsToDelete; // partial calculation abandoned

                revIdsToDelete.UnionWith(
                    GetRevisionIdsToDeleteForItemOverLimit(
                        itemRevs, loadedCandidateRevIds, numRevisionsToKeep));
            }

            return revIdsToDelete;
        }

        /// <summary>
        /// Loaded revisions are always kept, and the rest make up the difference. Example with
        /// limit 3 and a chain A(cs 10) to B to C to D to E(cs 50), each the parent of the next,
        /// with only E loaded: candidates are A to D, E is kept, its parent D and then C are added,
        /// the count reaches 3, and A and B are returned for deletion.
        /// </summary>
        private static IEnumerable<int> GetRevisionIdsToDeleteForItemOverLimit(
            List<RevisionRow> itemRevs,
            HashSet<int> loadedCandidateRevIds,
            int numRevisionsToKeep)
        {
            List<RevisionRow> keptLoadedRevs = new();
            Dictionary<int, RevisionRow> candidateRevisionRowsById = new();

            foreach (RevisionRow rev in itemRevs)
            {
                if (loadedCandidateRevIds.Contains(rev.Id))
                    keptLoadedRevs.Add(rev);
                else
                    candidateRevisionRowsById[rev.Id] = rev;
            }

            // With a limit of zero or less this is always true, so every revision that is not
            // loaded is deleted.
            if (keptLoadedRevs.Count >= numRevisionsToKeep)
                return candidateRevisionRowsById.Keys; // no revisions to keep

            // Rather than ordering all loaded revisions by changeset and
            // keeping only the logically-necessary revisions, prefer to
            // solve the differences through connectivity, selecting only
            // the necessary candidates.
            // This should be faster than a full loaded revision sorting

            HashSet<int> currentRetentionRevIds = keptLoadedRevs.Select(rev => rev.Id).ToHashSet();

            // Parents of kept revisions are the first ones pulled back into the kept set.
            Queue<int> connectedRevIdsToProcess = new();

            foreach (RevisionRow rev in keptLoadedRevs)
            {
                if (rev.ParentId < 0)
                    continue; // there's no parent

                if (!currentRetentionRevIds.Contains(rev.ParentId))
                    connectedRevIdsToProcess.Enqueue(rev.ParentId); // add parents to the list of revisions to process
            }

            while (connectedRevIdsToProcess.Count > 0)
            {
                int revId = connectedRevIdsToProcess.Dequeue();

                // Removing the id from the candidates is what stops a revision from being deleted;
                // ids that are not candidates end the chain here.
                if (!candidateRevisionRowsById.TryGetValue(revId, out RevisionRow candidateRevRow))
                    continue; // the parent is loaded (it is not a candidate), or logically deleted already

                candidateRevisionRowsById.Remove(revId);

                if (!currentRetentionRevIds.Add(revId))
                    continue; // the parent revision was already kept

                // When the limit is reached, whatever candidates remain are returned as the
                // revisions to delete.
                if (currentRetentionRevIds.Count >= numRevisionsToKeep)
                    return candidateRevisionRowsById.Keys; // no revisions to keep

                if (candidateRevRow.ParentId < 0)
                    continue; // there's no parent

                if (!currentRetentionRevIds.Contains(candidateRevRow.ParentId))
                    connectedRevIdsToProcess.Enqueue(candidateRevRow.ParentId); // add parents to the list of revisions to process
            }

            // ...and after expanding all the revisions connected from new to old, go for it!

            List<int> revisionIdsToKeep = candidateRevisionRowsById.Values.OrderByDescending(
                rev => rev.ChangesetId).Take(numRevisionsToKeep - currentRetentionRevIds.Count).Select(
                    rev => rev.Id).ToList();

            // When the parent chains run out before the limit, the remaining slots go to the
            // candidates with the highest changeset ids; for example, with limit 3 and 1 revision
            // kept so far, the two newest are spared.
            foreach (int id in revisionIdsToKeep)
            {
                candidateRevisionRowsById.Remove(id);
            }

            // The caller consumes this live key collection right away, before the dictionary goes
            // out of scope.
            return candidateRevisionRowsById.Keys;
        }

        /// <summary>
        /// Groups the move-realization rows selected by FindByMoveRealizationForRemove by item id.
        /// </summary>
        private static Dictionary<int, List<MoveRealizationRow>> GetDeletedItemsByItemId(
            LockedStorageFile moveRealizationsFile)
        {
            return MoveRealizationReader.Read(
                new FindByMoveRealizationForRemove(), moveRealizationsFile).GroupBy(
                moveReal => moveReal.ItemId).ToDictionary(
                    group => group.Key,
                    group => group.ToList());
        }

        /// <summary>
        /// Modifies the dictionary in place, removing every item with at least one SrcRevId outside
        /// the given set; the ids are collected first because the dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private static void FilterDeletedItemsWithDirNotInvolvedOnRetention(
            Dictionary<int, List<MoveRealizationRow>> deletedItemsByItemId,
            HashSet<int> retentionCandidateRevIds)
        {
            // Filter deleted items without candidates.

            List<int> toRemove = new();

            foreach (KeyValuePair<int, List<MoveRealizationRow>> item in deletedItemsByItemId)
            {
                bool allSrcDirNotInvolvedOnRetention = true;

                foreach (MoveRealizationRow moveReal in item.Value)
                {
                    if (!retentionCandidateRevIds.Contains(moveReal.SrcRevId))
                    {
                        allSrcDirNotInvolvedOnRetention = false;
                        break;
                    }
                }

                if (!allSrcDirNotInvolvedOnRetention)
                    toRemove.Add(item.Key);
            }

            foreach (int itemId in toRemove)
            {
                deletedItemsByItemId.Remove(itemId);
            }
        }

        private static Dictionary<int, HashSet<int>> FindRevisionIdsForDeletedItemsByItemId(
            ICollection<int> itemIds,
            Dictionary<int, List<RevisionRow>> revsByItemId)
        {
            // Keyed by the deleted items that survived the first filter; later filtering does not
            // remove entries from this result.
            Dictionary<int, HashSet<int>> revIdsByItemId = new(itemIds.Count);
            foreach (int itemId in itemIds)
            {
                if (revsByItemId.TryGetValue(itemId, out List<RevisionRow> itemRevisions))
                    revIdsByItemId[itemId] = itemRevisions.Select(rev => rev.Id).ToHashSet();
            }

            return revIdsByItemId;
        }

        /// <summary>
        /// Returns every revision of a deleted item when none of its revisions is loaded; an item
        /// with even one loaded revision keeps all of them.
        /// </summary>
        private static HashSet<int> GetRevisionIdsToDeletedForNotLoadedDeletedItems(
            Dictionary<int, HashSet<int>> deletedItemRevIdsByItemId,
            Dictionary<int, List<MoveRealizationRow>> deletedItemsByItemId,
            HashSet<int> loadedCandidateRevIds)
        {
            HashSet<int> revIdsToDelete = new();

            foreach (KeyValuePair<int, HashSet<int>> itemRevIdsByItemId in deletedItemRevIdsByItemId)
            {
                // This result was built before the second filter, so this check skips items whose
                // removal sources are not all being deleted.
                if (!deletedItemsByItemId.ContainsKey(itemRevIdsByItemId.Key))
                    continue;

                if (!loadedCandidateRevIds.Overlaps(itemRevIdsByItemId.Value))
                    revIdsToDelete.UnionWith(itemRevIdsByItemId.Value);
            }

            return revIdsToDelete;
        }
    }
}
