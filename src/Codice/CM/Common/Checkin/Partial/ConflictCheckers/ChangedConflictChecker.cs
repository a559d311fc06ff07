/*
 * Decides whether a changed difference, either file content or an xlink, still fits the head tree,
 * and describes the conflict when it does not. HasConflicts and GetConflict each look up the head
 * node by item id and path and share GetConflictType. GetConflict also fills an out
 * GluonFileConflict, but only for file content conflicts, and that object carries both the head
 * and the workspace revision info. A missing item is reported as solvable, while content and xlink
 * conflicts are unsolvable.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class ChangedConflictChecker
    {
        enum ConflictType
        {
            None,
            MissingItem,
            FileConflict,
            XlinkConflict,
        }

        /// <summary>
        /// The applier uses this as its gate before applying a change; because it does its own head
        /// lookup, a later GetConflict call for the same difference looks the node up again.
        /// </summary>
        public static bool HasConflicts(Difference changed, IHeadNodeFinder headFinder)
        {
            ConflictType conflictType = GetConflictType(headFinder.GetItemNode(
                changed.ItemId, changed.Path), changed);

            return conflictType != ConflictType.None;
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount,
            Difference changed,
            IHeadNodeFinder headFinder,
            out GluonFileConflict fileConflict)
        {
            TreeNode head = headFinder.GetItemNode(changed.ItemId, changed.Path);

            ConflictType conflictType = GetConflictType(head, changed);

            // Cleared before the switch so that every path other than FileConflict, including the
            // null return, leaves the out parameter null.
            fileConflict = null;

            switch (conflictType)
            {
                case ConflictType.MissingItem:
                    return BuildMissingConflict(mount, changed);
                case ConflictType.XlinkConflict:
                    // The cast holds because GetConflictType returns XlinkConflict only after
                    // confirming that changed is a DiffXlinkChanged.
                    return BuildXlinkConflict(mount, (DiffXlinkChanged)changed);
                case ConflictType.FileConflict:
                    fileConflict = new GluonFileConflict(
                        mount, head.RevInfo, changed.RevInfo, mount.GetFullCmPath(changed.Path));
                    return BuildIsChangedConflict(mount, changed);
            }

            return null;
        }

        static ConflictType GetConflictType(
            TreeNode head,
            Difference changed)
        {
            // A null head node means no node was found in head for this item id and path.
            if (head == null)
                return ConflictType.MissingItem;

            // For non-xlink items, the outcome rests solely on RevisionChecker.IsChanged comparing
            // the head revision with the difference's RevInfo.
            if (!(changed is DiffXlinkChanged))
            {
                // not xlink node
                return RevisionChecker.IsChanged(head.RevInfo, changed.RevInfo) ?
                    ConflictType.FileConflict : ConflictType.None;
            }

            // An xlink conflict needs all three target checks to report a change: head moved away
            // from base, the workspace moved away from base, and head and workspace now differ.
            // Example: base A, head B, workspace C gives a conflict; base A, head B, workspace B
            // returns None at the third check.
            Xlink headXlink = XlinkTreeNode.GetXlink(head);

            DiffXlinkChanged xlinkChanged = (DiffXlinkChanged)changed;

            if (!XlinkChangedChecker.IsTargetChanged(xlinkChanged.BaseXlink, headXlink))
            {
                // ws xlink was not changed
                return ConflictType.None;
            }

            if (!XlinkChangedChecker.IsTargetChanged(xlinkChanged.BaseXlink, xlinkChanged.Xlink))
            {
                return ConflictType.None;
            }

            if (!XlinkChangedChecker.IsTargetChanged(xlinkChanged.Xlink, headXlink))
            {
                // server side change was performed while importing data from server:
                // the xlinks are already updated
                return ConflictType.None;
            }

            return ConflictType.XlinkConflict;
        }

        static CheckinConflict BuildMissingConflict(
            MountPointWithPath mount,
            Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinChangedMissingConflictDescription),
                mount.GetFullCmPath(changed.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinChangedMissingConflictAction);
            return result;
        }

        static CheckinConflict BuildIsChangedConflict(
            MountPointWithPath mount,
            Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);
            // Content conflicts have an empty action message and are unsolvable; the
            // GluonFileConflict built alongside carries the two revisions.
            result.Severity = ConflictSeverity.UnsolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinChangedFileConflictDescription),
                mount.GetFullCmPath(changed.Path));
            result.ActionMessage = string.Empty;
            return result;
        }

        static CheckinConflict BuildXlinkConflict(
            MountPointWithPath mount,
            DiffXlinkChanged changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);
            result.Severity = ConflictSeverity.UnsolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinChangedXlinkConflictDescription),
                mount.GetFullCmPath(changed.Path));
            result.ActionMessage = CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinChangedXlinkConflictAction);
            return result;
        }
    }
}
