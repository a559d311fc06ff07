/*
 * Builds the multi-file merge result: it keeps the ordinary merge conflicts and moves every
 * conflict or difference whose item belongs to a refactor group into that group's
 * MultiFileConflict. One MultiFileConflict is created per refactor group, in list order. An
 * item-id lookup is then built by index, so the two lists must stay aligned. Delete/change,
 * change/delete and file conflicts are taken out of their arrays. Source differences are matched
 * against FilesModifiedOnSource, or wrapped when they are adds. Destination differences are
 * wrapped with a null source side.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.SemanticMerge.MultiFile;
using PlasticGui.WorkspaceWindow.Merge.MultiFile;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class MergeConflictsAdapter
    {
        /// <summary>
        /// Stores the given conflicts on the result and then moves grouped items out of them, so
        /// the arrays reached through mergeConflicts are changed in place.
        /// </summary>
        internal static MultiFileMergeTreeResult Adapt(
            MergeTreeResult mergeConflicts,
            MergeItems items,
            List<RefactorGroup> refactorGroups)
        {
            var result = new MultiFileMergeTreeResult();
            result.Conflicts = mergeConflicts;

            FillMultiFileConflicts(result, items, refactorGroups);

            return result;
        }

        static void FillMultiFileConflicts(
            MultiFileMergeTreeResult result,
            MergeItems items,
            List<RefactorGroup> refactorGroups)
        {
            // Must run before the cache is built, because the cache pairs each group with the
            // MultiFileConflict at the same index.
            CreateEmptyMultiFileConflicts(result, refactorGroups);

            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache =
                CreateItemIdMultiFileConflictSetCache(
                    refactorGroups, result.MultiFileConflicts);

            FillMultiFileConflictForConflicts(
                result.Conflicts.DeleteChangeConflicts,
                items,
                itemIdMultiFileConflictSetCache);

            FillMultiFileConflictForConflicts(
                result.Conflicts.ChangeDeleteConflicts,
                items,
                itemIdMultiFileConflictSetCache);

            FillMultiFileConflictForConflicts(
                result.Conflicts.FileConflicts,
                items,
                itemIdMultiFileConflictSetCache);

            FillMultiFileConflictForSrcDifferences(
                result.Conflicts.FilesModifiedOnSource,
                items,
                itemIdMultiFileConflictSetCache);

            // Destination differences are only added to the groups; no conflict array is touched
            // for them.
            FillMultiFileConflictForDstDifferences(
                items,
                itemIdMultiFileConflictSetCache);
        }

        static void FillMultiFileConflictForConflicts(
            MergeConflictArray mergeConflicts,
            MergeItems items,
            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache)
        {
            // Walks backwards so RemoveAt never shifts an index still to be visited: with 3
            // entries, removing index 2 leaves indices 0 and 1 unchanged.
            for (int i = mergeConflicts.Count - 1; i >= 0; i--)
            {
                MergeConflict conflict = (MergeConflict)mergeConflicts[i];

                long itemId;
                MultiFileConflict multiFileConflict;
                // Conflicts with no resolvable item id, or whose item is in no refactor group,
                // stay in the ordinary conflict array.
                if (!items.TryGetConflictItemId(conflict, out itemId) ||
                    !itemIdMultiFileConflictSetCache.
                        TryGetValue(itemId, out multiFileConflict))
                    continue;

                mergeConflicts.RemoveAt(i);
                // Dictionary.Add throws if this group already holds a conflict under the same item
                // id.
                multiFileConflict.Conflicts.Add(itemId, conflict);
            }
        }

        static void FillMultiFileConflictForSrcDifferences(
            MergeConflictArray filesModifiedOnSource,
            MergeItems items,
            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache)
        {
            foreach (KeyValuePair<long, Difference> itemIdSrcDiff
                in items.GetSrcDifferenceItems())
            {
                long itemId = itemIdSrcDiff.Key;
                MultiFileConflict multiFileConflict;
                if (!itemIdMultiFileConflictSetCache.
                    TryGetValue(itemId, out multiFileConflict))
                    continue;

                // An add on the source side has no entry in FilesModifiedOnSource, so it becomes a
                // new FileConflict with a null destination side.
                if (itemIdSrcDiff.Value.Status ==
                    Difference.DiffNodeStatus.Added)
                {
                    multiFileConflict.Conflicts.
                        Add(itemId, new FileConflict(
                            (DiffChanged)itemIdSrcDiff.Value, null));
                    continue;
                }

                // Finds the FileConflict whose Src compares equal to this difference, or null when
                // none does.
                FileConflict fileConflict = GetFileConflict(
                    filesModifiedOnSource, itemIdSrcDiff.Value);

                // Removing it leaves the modification reported only under its refactor group.
                filesModifiedOnSource.Remove(fileConflict);

                multiFileConflict.Conflicts.
                    Add(itemId, fileConflict);
            }
        }

        static void FillMultiFileConflictForDstDifferences(
            MergeItems items,
            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache)
        {
            foreach (KeyValuePair<long, Difference> itemIdDstDiff
                in items.GetDstDifferenceItems())
            {
                long itemId = itemIdDstDiff.Key;
                MultiFileConflict multiFileConflict;
                if (!itemIdMultiFileConflictSetCache.
                    TryGetValue(itemId, out multiFileConflict))
                    continue;

                multiFileConflict.Conflicts.
                    Add(itemId, new FileConflict(
                        null, (DiffChanged)itemIdDstDiff.Value));
            }
        }

        static void CreateEmptyMultiFileConflicts(
            MultiFileMergeTreeResult result,
            List<RefactorGroup> refactorGroups)
        {
            foreach(RefactorGroup refactorGroup in refactorGroups)
                result.MultiFileConflicts.Add(
                    new MultiFileConflict(refactorGroup));
        }

        static Dictionary<long, MultiFileConflict>
            CreateItemIdMultiFileConflictSetCache(
                List<RefactorGroup> refactorGroups,
                List<MultiFileConflict> multiFileConflicts)
        {
            var itemIdMultiFileConflictSetCache =
                new Dictionary<long, MultiFileConflict>();

            // Index i links refactorGroups[i] to multiFileConflicts[i], which
            // CreateEmptyMultiFileConflicts created in the same order.
            for(var i = 0 ; i < refactorGroups.Count ; i++)
            {
                foreach (long itemId in refactorGroups[i].ItemIds)
                {
                    // Add throws if one item id is listed in two groups, so each item maps to
                    // exactly one MultiFileConflict.
                    itemIdMultiFileConflictSetCache.
                        Add(itemId, multiFileConflicts[i]);
                }
            }

            return itemIdMultiFileConflictSetCache;
        }

        static FileConflict GetFileConflict(
            MergeConflictArray filesModifiedOnSource, Difference difference)
        {
            // Returns the first match in array order, or null when no conflict's Src matches.
            foreach (FileConflict conflict in filesModifiedOnSource)
            {
                if (conflict.Src != difference)
                    continue;

                return conflict;
            }

            return null;
        }
    }
}
