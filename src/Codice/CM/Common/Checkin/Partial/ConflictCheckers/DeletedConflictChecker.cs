/*
 * Decides whether deleting an item in a partial checkin clashes with the current head tree, and
 * builds the conflict to report. Both public entry points run GetConflicts, which looks the item
 * up in head by id and path. A missing node yields AlreadyDeleted alone. Otherwise, flags are
 * OR-ed together for a changed revision and for a changed location. HasConflicts reduces the flags
 * to a yes/no answer, and GetConflict maps them to null, an AlreadyApplied conflict or a single
 * Warning whose description joins the moved and changed texts.
 */
using System;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class DeletedConflictChecker
    {
        public static bool HasConflicts(
            Codice.CM.Common.Merge.Difference deleted,
            bool bSkipWarnings,
            IHeadNodeFinder headFinder,
            System.StringComparison nameComparison)
        {
            Conflicts conflicts = GetConflicts(deleted, headFinder, nameComparison);

            // When warnings are skipped, only AlreadyDeleted still counts. For example, flags
            // ChangedDeletedWarning|MovedDeletedWarning (value 6) give 6 & 1 == 0, so the result
            // is false.
            if (bSkipWarnings)
                return IsAlreadyDeletedConflict(conflicts);

            return conflicts != Conflicts.None;
        }

        public static CheckinConflict GetConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.Difference deleted,
            IHeadNodeFinder headFinder,
            System.StringComparison nameComparison)
        {
            Conflicts conflicts = GetConflicts(deleted, headFinder, nameComparison);
            if (conflicts == Conflicts.None)
                return null;

            // AlreadyDeleted is tested before any warning building. GetConflicts returns it on its
            // own and never mixes it with warning bits, so this branch cannot hide a warning.
            if (IsAlreadyDeletedConflict(conflicts))
                return BuildAlreadyDeletedConflict(mount, deleted);

            return BuildWarnings(mount, deleted, conflicts);
        }

        static Conflicts GetConflicts(
            Codice.CM.Common.Merge.Difference deleted,
            IHeadNodeFinder headFinder,
            System.StringComparison nameComparison)
        {
            Codice.CM.Common.Tree.TreeNode head = headFinder.GetItemNode(
                deleted.ItemId, deleted.Path.AsSpan());

            // No head node means the item is already gone. The warning checks are skipped because
            // they need head.RevInfo.
            if (head == null)
                return Conflicts.AlreadyDeleted;

            Conflicts warnings = Conflicts.None;

            // Compares the head revision with the revision the deletion was based on.
            // RevisionChecker treats a null or enNone revision as unchanged, so no warning is
            // raised then.
            if (RevisionChecker.IsChanged(head.RevInfo, deleted.RevInfo))
                warnings |= Conflicts.ChangedDeletedWarning;

            // The location test goes through the deleted item's parent id and path. A missing
            // parent, a missing name, or a different item under that name all set the moved flag.
            if (!PathChecker.IsSameLocation(
                    deleted.ItemId, deleted.ParentItemId,
                    deleted.Path, headFinder, nameComparison))
            {
                warnings |= Conflicts.MovedDeletedWarning;
            }

            return warnings;
        }

        static CheckinConflict BuildAlreadyDeletedConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.Difference deleted)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, deleted.ItemId);

            result.Severity = ConflictSeverity.AlreadyApplied;

            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinDeletedAlreadyDeletedConflictDescription),
                mount.GetFullCmPath(deleted.Path));

            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinDeletedAlreadyDeletedConflictAction);

            return result;
        }

        static CheckinConflict BuildWarnings(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.Difference deleted,
            Conflicts warnings)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, deleted.ItemId);
            result.Severity = ConflictSeverity.Warning;

            var path = mount.GetFullCmPath(deleted.Path);

            if (IsMovedWarning(warnings))
            {
                // Description is assigned here and appended to on the next step. With both flags
                // set, the moved text comes first. With only the changed flag, appending to a null
                // Description yields just the changed text.
                result.Description = string.Format(
                    CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinDeletedMovedWarningDescription),
                    path);
            }

            if (IsChangedWarning(warnings))
            {
                result.Description += string.Format(
                    CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinDeletedChangedWarningDescription),
                    path);
            }

            result.ActionMessage = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinDeletedWarningAction),
                path);

            return result;
        }

        static bool IsChangedWarning(Conflicts warnings)
        {
            return IsConflict(warnings,
                Conflicts.ChangedDeletedWarning);
        }

        static bool IsMovedWarning(Conflicts warnings)
        {
            return IsConflict(warnings,
                Conflicts.MovedDeletedWarning);
        }

        static bool IsAlreadyDeletedConflict(Conflicts conflicts)
        {
            return IsConflict(conflicts, Conflicts.AlreadyDeleted);
        }

        static bool IsConflict(
            Conflicts conflicts,
            Conflicts conflict)
        {
            // True only when every bit of conflict is set in conflicts. For example, 6 & 2 == 2
            // gives true, while 6 & 1 == 0 gives false.
            return (conflicts & conflict) == conflict;
        }

        /// <summary>
        /// Each value is a distinct bit, so the two warnings can be combined with | and tested
        /// independently.
        /// </summary>
        [System.Flags]
        enum Conflicts
        {
            None = 0x0,
            AlreadyDeleted = 0x1,
            ChangedDeletedWarning = 0x2,
            MovedDeletedWarning = 0x4
        }
    }
}
