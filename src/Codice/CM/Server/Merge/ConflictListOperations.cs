/*
 * Adds differences, warnings and conflicts to merge result lists while skipping duplicates, and
 * removes or finds diffs by item id. Every lookup is a linear scan of the target list. The
 * bMultipleDiffsPerItem flag controls whether a scan stops at the first item-id match or handles
 * all of them.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Merge
{
    internal static class ConflictListOperations
    {
        /// <summary>
        /// Appends differenceToAdd unless an existing entry matches it on revision info, path, item
        /// id, status and base. The item id is compared with Equals, while the other fields use
        /// their types' != operators.
        /// </summary>
        internal static void AddDifference(
            List<DiffChanged> differences,
            DiffChanged differenceToAdd)
        {
            foreach (DiffChanged difference in differences)
            {
                if (difference.RevInfo != differenceToAdd.RevInfo)
                    continue;

                if (difference.Path != differenceToAdd.Path)
                    continue;

                if (!difference.ItemId.Equals(differenceToAdd.ItemId))
                    continue;

                if (difference.Status != differenceToAdd.Status)
                    continue;

                if (difference.Base != differenceToAdd.Base)
                    continue;

                return;
            }

            differences.Add(differenceToAdd);
        }

        /// <summary>
        /// The list is non-generic, so foreach casts each element to DeleteDeleteWarning. The new
        /// warning is skipped when one with the same destination and source delete already exists.
        /// </summary>
        internal static void AddWarning(
            IList warnings,
            DeleteDeleteWarning warning)
        {
            foreach (DeleteDeleteWarning dstDeleteSrcDeleteWarning in warnings)
            {
                if (dstDeleteSrcDeleteWarning.DstDelete != warning.DstDelete)
                    continue;

                if (dstDeleteSrcDeleteWarning.SrcDelete != warning.SrcDelete)
                    continue;

                return;
            }

            warnings.Add(warning);
        }

        /// <summary>
        /// Defaults to scanning for an existing equal conflict before adding.
        /// </summary>
        internal static void AddConflict(
            MergeConflictArray conflicts,
            MergeConflict conflict)
        {
            AddConflict(conflicts, conflict, true);
        }

        internal static void AddConflict(
            MergeConflictArray conflicts,
            MergeConflict conflict,
            bool bCheckIfExists)
        {
            // Callers that know the conflict is new pass false and skip the linear Equals scan.
            if (bCheckIfExists)
            {
                foreach (MergeConflict existingConflict in conflicts)
                {
                    if (existingConflict.Equals(conflict))
                        return;
                }
            }

            conflicts.Add(conflict);
        }

        /// <summary>
        /// Scans backwards so removals do not shift entries still to visit. It stops after the
        /// first removal unless multiple diffs per item are allowed.
        /// </summary>
        internal static void RemoveSolvedConflictFromPending<T>(
            List<T> pendingConflicts, T diffToRemove, bool bMultipleDiffsPerItem)
            where T : Difference
        {
            for (int i = pendingConflicts.Count - 1; i >= 0; i--)
            {
                T pendingConflict = pendingConflicts[i];

                if (!pendingConflict.ItemId.Equals(diffToRemove.ItemId))
                    continue;

                pendingConflicts.RemoveAt(i);

                if (!bMultipleDiffsPerItem)
                    return;
            }
        }

        /// <summary>
        /// Returns null for a null list and also when nothing matches, never an empty list. When
        /// bMultipleDiffsPerItem is false it collects only the first match.
        /// </summary>
        internal static List<DiffMoved> FindDifferences(
            List<DiffMoved> list, DiffMoved diffToFind, bool bMultipleDiffsPerItem)
        {
            if (list == null)
                return null;

            List<DiffMoved> differences = new List<DiffMoved>();

            foreach (DiffMoved diffMoved in list)
            {
                if (!diffMoved.ItemId.Equals(diffToFind.ItemId))
                    continue;

                differences.Add(diffMoved);

                if (!bMultipleDiffsPerItem)
                    break;
            }

            if (differences.Count == 0)
                return null;

            return differences;
        }

        /// <summary>
        /// Two moves count as the same operation when they move the same item between the same
        /// parents and keep the same final name, as given by MergePathOperations.GetName.
        /// </summary>
        internal static bool AreSameMoveOperation(DiffMoved srcMove, DiffMoved dstMove)
        {
            if (!srcMove.ItemId.Equals(dstMove.ItemId))
                return false;

            if (srcMove.DstParentItemId != dstMove.DstParentItemId)
                return false;

            if (srcMove.SrcParentItemId != dstMove.SrcParentItemId)
                return false;

            return MergePathOperations.GetName(srcMove.Path) ==
                MergePathOperations.GetName(dstMove.Path);
        }
    }
}
