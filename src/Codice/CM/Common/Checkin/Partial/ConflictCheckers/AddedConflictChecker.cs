/*
 * Classifies an added difference against the head tree and, when it clashes, builds a localized
 * CheckinConflict for it. GetConflictType checks three things in order: whether the parent can be
 * resolved, whether that parent is itself a newly added folder, and whether the target name is
 * already taken. GetConflict maps the two conflicting outcomes to builders, and both builders mark
 * the conflict as solvable. The applier calls GetConflictType to decide whether an add can be
 * applied now, and calls GetConflict afterwards to report the adds it could not apply.
 */
using System;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public class AddedConflictChecker
    {
        /// <summary>
        /// None is returned both when nothing clashes and when the parent is an added folder, so
        /// callers cannot tell those two cases apart.
        /// </summary>
        public enum ConflictType
        {
            None,
            MissingParent,
            PathInUse,
        }

        /// <summary>
        /// Returns null when GetConflictType yields None, so a null result means there is nothing
        /// to report for this difference.
        /// </summary>
        public static CheckinConflict GetConflict(
            MountPointWithPath mount,
            Difference added,
            IHeadNodeFinder headFinder,
            StringComparison nameComparison)
        {
            ConflictType conflictType = GetConflictType(added, headFinder, nameComparison);
            switch (conflictType)
            {
                case ConflictType.MissingParent:
                    return BuildMissingParentConflict(mount, added);
                case ConflictType.PathInUse:
                    return BuildPathInUseConflict(mount, added);
            }

            return null;
        }

        public static ConflictType GetConflictType(
            Difference added,
            IHeadNodeFinder headFinder,
            StringComparison nameComparison)
        {
            TreeNode parent;
            // An unresolvable parent is not final for the applier: TryApplyAdded returns false on
            // MissingParent, so the add is re-queued in case a later operation creates the parent.
            if (!PathChecker.TryGetParent(added.ParentItemId, added.Path, headFinder, out parent))
            {
                return ConflictType.MissingParent;
            }

            // A parent that is an added ChangedNode skips the name check entirely, so a name clash
            // inside a freshly added folder is never reported as PathInUse.
            if (parent is ChangedNode changedParent && changedParent.Added)
                return ConflictType.None; // the parent was an added folder

            // nameComparison is passed straight through, so whether two names that differ only by
            // case count as a clash depends on the comparison the caller chose.
            if (PathChecker.IsNameInUse(parent, added.Path, nameComparison))
                return ConflictType.PathInUse;

            return ConflictType.None;
        }

        static CheckinConflict BuildMissingParentConflict(
            MountPointWithPath mount,
            Difference added)
        {
            // The conflict is keyed by the mount and the added item id, and the description is
            // formatted with the item's full path inside the mount.
            CheckinConflict result = new CheckinConflict(mount.Mount, added.ItemId);
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinAddedMissingParentConflictDescription),
                mount.GetFullCmPath(added.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinAddedMissingParentConflictAction);
            return result;
        }

        static CheckinConflict BuildPathInUseConflict(
            MountPointWithPath mount,
            Difference added)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, added.ItemId);
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinAddedPathInUseConflictDescription),
                mount.GetFullCmPath(added.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinAddedPathInUseConflictAction);
            return result;
        }
    }
}
