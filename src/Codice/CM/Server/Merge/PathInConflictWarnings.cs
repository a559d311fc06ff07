/*
 * Collects path-in-conflict warnings, at most one per item. Warnings are keyed by the item id of
 * their difference, and a later warning for the same item replaces the earlier one in both Add and
 * AddRange. Add builds each warning from the name that MergePathOperations.GetName takes from the
 * new path.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public class PathInConflictWarnings
    {
        internal PathInConflictWarnings()
        {
            mWarningByItemId = new Dictionary<object, PathInConflictWarning>();
        }

        internal void Add(Difference diff, string newPath, bool bIsOperationToApply)
        {
            PathInConflictWarning warning = new PathInConflictWarning(
                diff,
                MergePathOperations.GetName(newPath),
                bIsOperationToApply);

            AddWarning(warning);
        }

        internal void Remove(PathInConflictWarning warning)
        {
            if (warning == null || warning.Diff == null)
                return;

            // Removal goes by the warning's item id, so whatever warning is stored for that item
            // is removed, even if it is a different object.
            mWarningByItemId.Remove(warning.Diff.ItemId);
        }

        internal void AddRange(PathInConflictWarnings warnings)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            foreach (PathInConflictWarning wrn in warnings.mWarningByItemId.Values)
            {
                AddWarning(wrn);
            }
        }

        internal bool IsEmpty()
        {
            return mWarningByItemId == null || mWarningByItemId.Count == 0;
        }

        internal void CopyTo(ArrayList list)
        {
            // Both CopyTo overloads append to the caller's list without clearing it, in dictionary
            // enumeration order.
            list.AddRange(mWarningByItemId.Values);
        }

        internal void CopyTo(List<PathInConflictWarning> list)
        {
            list.AddRange(mWarningByItemId.Values);
        }

        internal Dictionary<object, PathInConflictWarning> GetPathInConflictWarningsByItemId()
        {
            if (mWarningByItemId == null)
                return null;

            // The result is a new dictionary holding the same keys and warning objects, so a
            // caller can add or remove entries without touching this collection.
            Dictionary<object, PathInConflictWarning> result =
                new Dictionary<object, PathInConflictWarning>(mWarningByItemId.Count);

            foreach (PathInConflictWarning warning in mWarningByItemId.Values)
            {
                result.Add(warning.Diff.ItemId, warning);
            }

            return result;
        }

        internal IList<PathInConflictWarning> GetPathInConflictWarnings()
        {
            if (mWarningByItemId == null)
                return null;

            return new List<PathInConflictWarning>(mWarningByItemId.Values);
        }

        private void AddWarning(PathInConflictWarning warning)
        {
            mWarningByItemId[warning.Diff.ItemId] = warning;
        }

        Dictionary<object, PathInConflictWarning> mWarningByItemId;
    }
}
