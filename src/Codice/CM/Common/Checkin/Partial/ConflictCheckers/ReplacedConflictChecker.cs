/*
 * Checks a replaced item in a partial checkin against head. A missing head node, or a head
 * revision other than the change's base, gives an UnsolvableConflict. For files, GetConflict also
 * builds a GluonFileConflict carrying the head revision, the base and the full path, and returns
 * it through its out parameter. Directories, the missing case and the no-conflict case leave that
 * value null. HasConflicts and GetConflict each fetch the head node themselves.
 */
using System;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class ReplacedConflictChecker
    {
        public static bool HasConflicts(
            Codice.CM.Common.Merge.Difference changed,
            IHeadNodeFinder headFinder)
        {
            ConflictType conflictType = GetConflictType(
                    headFinder.GetItemNode(
                        changed.ItemId, changed.Path.AsSpan()), changed);

            return conflictType != ConflictType.None;
        }

        public static CheckinConflict GetConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.Difference changed,
            IHeadNodeFinder headFinder,
            out Codice.CM.Common.Partial.GluonFileConflict fileConflict)
        {
            Codice.CM.Common.Tree.TreeNode head = headFinder.GetItemNode(
                changed.ItemId, changed.Path.AsSpan());

            ConflictType conflictType = GetConflictType(head, changed);
            // Set before the switch, so the missing-item and no-conflict paths return fileConflict
            // as null.
            fileConflict = null;

            switch (conflictType)
            {
                case ConflictType.MissingItem:
                    return BuildMissingConflict(mount, changed);

                case ConflictType.FileConflict:
                    // head is non-null here, because FileConflict is only returned after the null
                    // check. Its RevInfo is the head side of the file conflict.
                    if (!changed.IsDirectory)
                    {
                        fileConflict = new Codice.CM.Common.Partial.GluonFileConflict(
                            mount,
                            head.RevInfo,
                            changed.Base,
                            mount.GetFullCmPath(changed.Path));
                    }

                    return BuildIsChangedConflict(
                        mount, changed);
            }

            return null;
        }

        static ConflictType GetConflictType(
            Codice.CM.Common.Tree.TreeNode head,
            Codice.CM.Common.Merge.Difference changed)
        {
            if (head == null)
                return ConflictType.MissingItem;

            // Follows RevisionChecker: a null or enNone base counts as unchanged, and so does a
            // base whose id equals the head id. Both cases give None.
            if (!RevisionChecker.IsChanged(head.RevInfo, changed.Base))
                return ConflictType.None;

            return ConflictType.FileConflict;
        }

        static CheckinConflict BuildMissingConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);

            result.Severity = ConflictSeverity.UnsolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinReplacedMissingConflictDescription),
                mount.GetFullCmPath(changed.Path));

            result.ActionMessage = CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinReplacedMissingConflictAction);

            return result;
        }

        static CheckinConflict BuildIsChangedConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);

            result.Severity = ConflictSeverity.UnsolvableConflict;

            // The directory case gets its own description and an action message. The file case
            // leaves ActionMessage empty, and GetConflict builds a GluonFileConflict for it
            // instead.
            if (changed.IsDirectory)
            {
                result.Description = string.Format(
                    CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinDirReplacedChangedConflictDescription),
                    mount.GetFullCmPath(changed.Path));

                result.ActionMessage = CommonLocalization.GetString(
                        CommonLocalization.Name.GameuiCheckinReplacedChangedConflictAction);
                return result;
            }

            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinFileReplacedChangedConflictDescription),
                mount.GetFullCmPath(changed.Path));

            result.ActionMessage = string.Empty;

            return result;
        }

        enum ConflictType
        {
            None,
            MissingItem,
            FileConflict
        }
    }
}
