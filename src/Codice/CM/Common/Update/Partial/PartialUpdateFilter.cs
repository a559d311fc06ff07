/*
 * Narrows out-of-date items to what the user selected, working in place on the caller's lists and
 * returning whether anything was dropped. FilterSelectedOutOfDateItems first drops unselected file
 * conflicts, then, for each mount with diffs, clears everything when the mount has no selection or
 * otherwise filters changes, deletes, adds and moves against the mount's selected item ids.
 * Deletes and adds may widen the selection to descendants of selected directories, depending on
 * bOneByOneSelection. Moves whose source and destination selection disagree are dropped with an
 * error message.
 */
using System.Collections.Generic;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;

namespace Codice.CM.Common.Update.Partial
{
    public static class PartialUpdateFilter
    {
        /// <summary>
        /// A null cache leaves the list untouched; otherwise directories not selected in their
        /// mount are removed, walking backwards so RemoveAt does not skip entries.
        /// </summary>
        public static void FilterFullyCheckedDirectories(List<FullyCheckedDirectory> fullyCheckedDirectories, SelectedItemsCache selectedItems)
        {
            if (selectedItems == null)
                return;

            for (int i = fullyCheckedDirectories.Count - 1; i >= 0; i--)
            {
                FullyCheckedDirectory fullyCheckedDirectory = fullyCheckedDirectories[i];

                if (!selectedItems.IsSelected(fullyCheckedDirectory.MountId, fullyCheckedDirectory.ItemId))
                    fullyCheckedDirectories.RemoveAt(i);
            }
        }

        public static bool FilterSelectedOutOfDateItems(
            string workspacePath,
            OutOfDateItems outOfDateItems,
            SelectedItemsCache itemsCache,
            bool bOneByOneSelection,
            List<ErrorMessage> errors,
            System.StringComparer pathSorter)
        {
            // The result is true if any conflict or diff was removed.
            bool bHasChanges = FilterFileConflicts(outOfDateItems.GetFileConflicts(), itemsCache);

            foreach (OutOfDateItemsByMount outOfDateItemsByMount in
                     outOfDateItems.GetOutOfDateItemsByMountList(pathSorter))
            {
                HashSet<object> selectedItems = itemsCache.GetSelectedItemsByMount(outOfDateItemsByMount.Mount.Id);

                // With no selection for the mount, changes, deletes, adds and moves are dropped.
                if (selectedItems == null)
                {
                    // Only mounts with diffs are listed, so clearing here always drops something.
                    bHasChanges = true;

                    outOfDateItemsByMount.Changed.Clear();
                    outOfDateItemsByMount.Deleted.Clear();
                    outOfDateItemsByMount.Added.Clear();
                    outOfDateItemsByMount.Moved.Clear();

                    continue;
                }

                bHasChanges |= FilterOutOfDateItems(
                    workspacePath, outOfDateItemsByMount, selectedItems, bOneByOneSelection, errors);
            }

            return bHasChanges;
        }

        static bool FilterFileConflicts(List<GluonFileConflict> fileConflicts, SelectedItemsCache itemsCache)
        {
            bool bHasChanges = false;

            for (int i = fileConflicts.Count - 1; i >= 0; i--)
            {
                GluonFileConflict fileConflict = fileConflicts[i];

                // A conflict survives only if its mount has a selection that contains the
                // conflict's item id.
                HashSet<object> selectedItems = itemsCache.GetSelectedItemsByMount(fileConflict.Mount.Id);

                if (selectedItems != null &&
                    selectedItems.Contains(fileConflict.ItemId))
                {
                    continue;
                }

                fileConflicts.RemoveAt(i);
                bHasChanges = true;
            }

            return bHasChanges;
        }

        static bool FilterOutOfDateItems(
            string workspacePath,
            OutOfDateItemsByMount diffs,
            HashSet<object> selectedItems,
            bool bOneByOneSelection,
            List<ErrorMessage> errors)
        {
            // Changes must match the selection exactly; deletes and adds use the widened sets, and
            // the new-path set is built from the added list before that list is filtered.
            bool bHasChanges = FilterDifferences(diffs.Changed, selectedItems);

            HashSet<object> selectedForDeleted = GetSelectedForDeleted(
                diffs.Deleted, selectedItems, bOneByOneSelection);

            bHasChanges |= FilterDifferences(diffs.Deleted, selectedForDeleted);

            HashSet<object> selectedForNewPaths = GetSelectedForNewPaths(
                diffs.Added, selectedItems, bOneByOneSelection);

            bHasChanges |= FilterDifferences(diffs.Added, selectedForNewPaths);

            // if we want to filter by destination and it wasn't selected, we are going to apply
            // the filter but the checked move may end as added
            bHasChanges |= FilterMoveDifferences(
                workspacePath, diffs.Mount, diffs.Moved, selectedItems, selectedForNewPaths, bOneByOneSelection, errors);
            return bHasChanges;
        }

        /// <summary>
        /// Removes each diff whose item id is not in the set, backwards so indexes stay valid, and
        /// reports whether any was removed.
        /// </summary>
        static bool FilterDifferences<T>(List<T> diffs, HashSet<object> selectedItems) where T : DiffChanged
        {
            bool bHasChanges = false;

            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                if (selectedItems.Contains(diffs[i].ItemId))
                    continue;

                diffs.RemoveAt(i);
                bHasChanges = true;
            }

            return bHasChanges;
        }

        static bool FilterMoveDifferences(
            string workspacePath,
            MountPointWithPath mount,
            List<DiffMoved> diffs,
            HashSet<object> selectedItems,
            HashSet<object> selectedForNewPaths,
            bool bOneByOneSelection,
            List<ErrorMessage> errors)
        {
            bool bHasChanges = false;

            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                DiffMoved diffMoved = diffs[i];
                bool bIsMovedItemSelected = selectedItems.Contains(diffMoved.ItemId);
                // In one-by-one mode the destination counts as selected exactly when the moved
                // item is, so only the item matters and no error can arise; otherwise the
                // destination parent must be selected or an added descendant of a selection.
                bool bIsNewPathSelected = bOneByOneSelection ?
                    bIsMovedItemSelected : selectedForNewPaths.Contains(diffMoved.DstParentItemId);

                // if the move was selected, we will apply it on next phase, so we don't need to remove it from the
                // list and calculate parent in this phase.
                if (bIsMovedItemSelected && bIsNewPathSelected)
                    continue;

                diffs.RemoveAt(i);
                bHasChanges = true;

                // A move with only one side selected is dropped with an error; with neither side
                // selected it is dropped silently.
                if (bIsMovedItemSelected || bIsNewPathSelected)
                {
                    string moveSrcPath = GetWorkspacePath(workspacePath, diffMoved.SrcPath);
                    // Messages use the source path and the destination's parent directory, both
                    // mapped to workspace paths.
                    string moveDstParentPath = GetWorkspacePath(workspacePath, CmPath.GetParentStr(diffMoved.DstPath));

                    if (bIsMovedItemSelected)
                    {
                        errors.Add(new ErrorMessage(
                            moveSrcPath,
                            CommonLocalization.GetString(
                                CommonLocalization.Name.MoveIgnoredDestinationWasntSelected,
                                    moveSrcPath, moveDstParentPath)));
                    }
                    else
                    {
                        errors.Add(new ErrorMessage(moveSrcPath,
                            CommonLocalization.GetString(
                                CommonLocalization.Name.MoveIgnoredSourceWasntSelected,
                                    moveSrcPath, moveDstParentPath)));
                    }
                }
            }

            return bHasChanges;
        }

        static HashSet<object> GetSelectedForDeleted(
            List<DiffChanged> deleted,
            HashSet<object> selectedItems,
            bool bOneByOneSelection)
        {
            // Deleted descendants are added only in one-by-one mode, the opposite of
            // GetSelectedForNewPaths.
            if (!bOneByOneSelection)
                return selectedItems;

            // if you delete checking one solves "/folder", "/folder/fromfolder1" and "/folder/fromfolder2"
            return IncludeDiffItemIdsUnderSelected(deleted, selectedItems);
        }

        static HashSet<object> GetSelectedForNewPaths(
            List<DiffChanged> added,
            HashSet<object> selectedItems,
            bool bOneByOneSelection)
        {
            if (!bOneByOneSelection)
                return IncludeDiffItemIdsUnderSelected(added, selectedItems);

            return selectedItems;
        }

        static HashSet<object> IncludeDiffItemIdsUnderSelected(List<DiffChanged> diffs, HashSet<object> selectedItems)
        {
            // we need to create a new list with the child of the selected items, certain elements can be placed
            // after, for example when using /prueba_black to prueba_white in (file.txt, subdir_of_prueba_black).
            // subdir_of_prueba_black will be placed before, we have to parse the items in order to place it in the
            // final list to deal with.
            HashSet<object> result = new HashSet<object>(selectedItems);

            // All diffs start queued; one whose parent is not yet in the result goes back to the
            // end.
            Queue<Difference> queue = new Queue<Difference>();

            foreach (DiffChanged diff in diffs)
            {
                queue.Enqueue(diff);
            }

            int qCount = 0;
            // qCount counts diffs deferred since the last accepted directory; the loop ends when
            // it equals the queue length, meaning a full pass added nothing, or the queue empties.
            // E.g. selected {A}, diffs [C under B, directory B under A]: C is deferred (qCount 1),
            // B is accepted and resets qCount to 0, then C is accepted, giving {A, B, C}.
            while (qCount < queue.Count)
            {
                Difference diff = queue.Dequeue();
                if (result.Contains(diff.ParentItemId))
                {
                    result.Add(diff.ItemId);
                    // An accepted directory can unlock deferred children, so the count restarts;
                    // an accepted file or xlink change does not restart it.
                    if ((diff.IsDirectory) && (!(diff is DiffXlinkChanged)))
                        qCount = 0;
                }
                else
                {
                    qCount++;
                    queue.Enqueue(diff);
                    continue;
                }
            }

            return result;
        }

        static string GetWorkspacePath(string workspacePath, string cmPath)
        {
            // Null or empty paths are returned unchanged instead of being resolved.
            if (string.IsNullOrEmpty(cmPath))
                return cmPath;

            return GetClientFullPath.Get(workspacePath, cmPath);
        }
    }
}
