/*
 * Flattens DiffTree's four difference lists into one list. It either sorts them by dependency for
 * applying against the source tree or simply concatenates them by kind. Modified entries come last
 * in the sorted form, because only adds, deletes and moves go through DiffTreeDependenciesChecker.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    internal static class DiffSorter
    {
        internal static List<Difference> GetSortedDiffs(
            TreeNode src,
            List<DiffChanged> modified,
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved)
        {
            List<Difference> result = new List<Difference>();

            // When no sorting is needed, the order is added, deleted, moved, modified, which
            // differs from the order GetUnsortedDiffs uses.
            if (!NeedsSortOperations(added, deleted, moved))
            {
                result.AddRange(added);
                result.AddRange(deleted);
                result.AddRange(moved);
                result.AddRange(modified);
                return result;
            }

            DiffTreeDependenciesChecker dependenciesChecker =
                new DiffTreeDependenciesChecker(src);

            List<Difference> sorted = dependenciesChecker.GetSortedOperations(
                added, deleted, moved);

            result.AddRange(sorted);
            result.AddRange(modified);
            return result;
        }

        internal static List<Difference> GetUnsortedDiffs(
            List<DiffChanged> modified,
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved)
        {
            List<Difference> result = new List<Difference>();

            result.AddRange(modified);
            result.AddRange(added);
            result.AddRange(deleted);
            result.AddRange(moved);

            return result;
        }

        /// <summary>
        /// Sorting is needed only when operations can interfere. One move alone, only adds, or only
        /// deletes need none; two or more moves, a move with any add or delete, or adds together
        /// with deletes do. For example, 0 moves, 3 adds and 0 deletes returns false, while 0
        /// moves, 1 add and 1 delete returns true.
        /// </summary>
        static bool NeedsSortOperations(
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved)
        {
            if (moved.Count > 0)
                return moved.Count > 1 || added.Count > 0 || deleted.Count > 0;

            return added.Count > 0 && deleted.Count > 0;
        }
    }
}
