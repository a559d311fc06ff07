/*
 * Checks whether a copied item can be placed into the head tree, and describes why when it cannot.
 * GetConflictType tests in order whether the item already exists in head by id and path, whether
 * its parent is missing, and whether its target name is taken. HasConflicts reduces that result to
 * a bool for the applier, and GetConflict maps each case to a localized conflict. An
 * already-loaded item is unsolvable, while a missing parent or a path in use is solvable.
 */
using System;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class CopiedConflictChecker
    {
        enum ConflictType
        {
            None,
            AlreadyLoaded,
            MissingParent,
            PathInUse,
        }

        public static bool HasConflicts(
            Difference copied,
            IHeadNodeFinder headFinder,
            StringComparison nameComparison)
        {
            ConflictType conflictType = GetConflictType(copied, headFinder, nameComparison);
            return !conflictType.Equals(ConflictType.None);
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount,
            Difference copied,
            IHeadNodeFinder headFinder,
            StringComparison nameComparison)
        {
            ConflictType conflictType = GetConflictType(copied, headFinder, nameComparison);

            switch (conflictType)
            {
                case ConflictType.MissingParent:
                    return BuildMissingParentConflict(mount, copied);
                case ConflictType.PathInUse:
                    return BuildPathInUseConflict(mount, copied);
                case ConflictType.AlreadyLoaded:
                    return BuildAlreadyLoadedConflict(mount, copied);
            }

            // A null result means the copy has no conflict.
            return null;
        }

        static ConflictType GetConflictType(
            Difference copied,
            IHeadNodeFinder headFinder,
            StringComparison nameComparison)
        {
            // This test runs first, so a copy whose item already exists in head is reported as
            // AlreadyLoaded even if its parent is also missing or its name is taken.
            if (headFinder.ContainsItem(copied.ItemId, copied.Path))
                return ConflictType.AlreadyLoaded;

            // Unlike the added checker, there is no exemption for a parent that is an added
            // folder: the name check applies whatever kind of node the parent is.
            if (!PathChecker.TryGetParent(copied.ParentItemId, copied.Path, headFinder, out var parent))
                return ConflictType.MissingParent;

            if (PathChecker.IsNameInUse(parent, copied.Path, nameComparison))
                return ConflictType.PathInUse;

            return ConflictType.None;
        }

        static CheckinConflict BuildAlreadyLoadedConflict(MountPointWithPath mount, Difference copied)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, copied.ItemId);
            // Only this case is unsolvable; the missing-parent and path-in-use conflicts below are
            // solvable.
            result.Severity = ConflictSeverity.UnsolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinCopiedLoadedConflictDescription),
                mount.GetFullCmPath(copied.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinCopiedLoadedConflictAction);
            return result;
        }

        static CheckinConflict BuildMissingParentConflict(
            MountPointWithPath mount,
            Difference copied)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, copied.ItemId);
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinCopiedMissingParentConflictDescription),
                mount.GetFullCmPath(copied.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinCopiedMissingParentConflictAction);
            return result;
        }

        static CheckinConflict BuildPathInUseConflict(
            MountPointWithPath mount,
            Difference copied)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, copied.ItemId);
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinCopiedPathInUseConflictDescription),
                mount.GetFullCmPath(copied.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinCopiedPathInUseConflictAction);
            return result;
        }
    }
}
