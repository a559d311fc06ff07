/*
 * Compares an item's file-system protection across its base, head and workspace values.
 * GetConflictType returns MissingItem when head lacks the item, None when head still holds the
 * base value, AlreadyChanged when head already holds the workspace value, and FsProtectionConflict
 * otherwise. Only MissingItem becomes a reported conflict; the applier merges the diverging case
 * itself.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public class ChangedFsProtectionConflictChecker
    {
        public enum ConflictType
        {
            None,
            MissingItem,
            FsProtectionConflict,
            AlreadyChanged
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount,
            Difference changed,
            IHeadNodeFinder headFinder)
        {
            ConflictType conflict = GetConflictType(changed, headFinder);
            // FsProtectionConflict and AlreadyChanged both return null here, so neither case is
            // ever reported as a conflict.
            if (conflict == ConflictType.MissingItem)
                return BuildMissingConflict(mount, changed);

            return null;
        }

        public static ConflictType GetConflictType(
            Difference changed,
            IHeadNodeFinder headFinder)
        {
            var headItem = headFinder.GetItemNode(changed.ItemId, changed.Path);

            if (headItem == null)
                return ConflictType.MissingItem;

            // The order of these tests matters. Base 1, head 1, workspace 2 gives None; base 1,
            // head 2, workspace 2 gives AlreadyChanged; base 1, head 2, workspace 3 gives
            // FsProtectionConflict.
            if (headItem.ItemFSProtection == changed.BaseItemFSProtection)
                return ConflictType.None;

            if (headItem.ItemFSProtection == changed.ItemFSProtection)
                return ConflictType.AlreadyChanged;

            return ConflictType.FsProtectionConflict;
        }

        static CheckinConflict BuildMissingConflict(
            MountPointWithPath mount,
            Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinFsProtectionMissingConflictDescription),
                mount.GetFullCmPath(changed.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinFsProtectionMissingConflictAction);
            return result;
        }
    }
}
