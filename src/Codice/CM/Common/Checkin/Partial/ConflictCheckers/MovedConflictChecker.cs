/*
 * Classifies a move in a partial checkin against the head tree into exactly one conflict type,
 * then turns it into a CheckinConflict. GetConflictType runs its checks in a fixed order and
 * returns the first match: item missing at its source, destination parent missing, destination
 * name already taken, a directory moved under itself, and finally the source location having
 * changed in head. HasConflicts counts every type but None, except that a divergent move is
 * ignored when warnings are skipped. GetConflict builds the matching conflict, and both public
 * methods recompute the classification on each call.
 */
namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class MovedConflictChecker
    {
        public static bool HasConflicts(
            Codice.CM.Common.Merge.DiffMoved moved,
            bool bSkipWarnings,
            IHeadNodeFinder headFinder,
            System.StringComparison nameComparison)
        {
            ConflictType conflictType = GetConflictType(moved, headFinder, nameComparison);

            if (conflictType == ConflictType.None)
                return false;

            // DivergentMoveWarning is the only type that bSkipWarnings suppresses. Every other
            // type except None counts as a conflict regardless of the flag.
            if (conflictType == ConflictType.DivergentMoveWarning)
                return !bSkipWarnings;

            return true;
        }

        public static CheckinConflict GetConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.DiffMoved moved,
            IHeadNodeFinder headFinder,
            System.StringComparison nameComparison)
        {
            // Each non-None type has its own builder. None, and any unlisted value, falls through
            // to the null return.
            switch(GetConflictType(moved, headFinder, nameComparison))
            {
                case ConflictType.AlreadyMoved:
                    return BuildAlreadMovedConflict(mount, moved);

                case ConflictType.DivergentMoveWarning:
                    return BuildDivergentMoveWarning(mount, moved);

                case ConflictType.MissingDestinationParent:
                    return BuildMissingDestinationConflict(mount, moved);

                case ConflictType.MissingItem:
                    return BuildMissingItemConflict(mount, moved);

                case ConflictType.MovedInsideItself:
                    return BuildMovedInsideItselfConflict(mount, moved);

                case ConflictType.PathInUse:
                    return BuildPathInUseConflict(mount, moved);
            }

            return null;
        }

        static ConflictType GetConflictType(
            Codice.CM.Common.Merge.DiffMoved moved,
            IHeadNodeFinder headFinder,
            System.StringComparison nameComparison)
        {
            // The item must exist in head at its source path. This check comes first because the
            // later checks reason about the item's place in the tree.
            if (!headFinder.ContainsItem(moved.ItemId, moved.SrcPath))
                return ConflictType.MissingItem;

            // The destination parent is resolved from DstParentItemId and the parent part of
            // DstPath. The node returned through the out parameter is then searched for the
            // destination name.
            if (!PathChecker.TryGetParent(
                    moved.DstParentItemId, moved.DstPath, headFinder, out var parent))
                return ConflictType.MissingDestinationParent;

            // The name lookup uses the caller's nameComparison. With a case-insensitive
            // comparison, a destination name of "X.txt" also finds a child named "x.txt".
            var parentInDst = PathChecker.GetChildByName(parent, moved.DstPath, nameComparison);
            if (parentInDst != null)
            {
                // A different item already holds the destination name, so the move cannot land
                // there.
                if (!parentInDst.ItemId.Equals(moved.ItemId))
                    return ConflictType.PathInUse;

                // The item itself holds the destination name. If source and destination names
                // match ordinally, the move is already in head, for example src /a/x.txt and dst
                // /b/x.txt with the item already under /b. If they differ only in case (x.txt to
                // X.txt) under a case-insensitive comparison, the match is the unrenamed item, so
                // the result is None and the rename proceeds.
                if (PathChecker.IsCaseSensitiveSameName(
                        moved.SrcPath, moved.DstPath))
                    return ConflictType.AlreadyMoved;

                return ConflictType.None;
            }

            // Only a directory can contain its destination parent. If the destination parent lies
            // under the moved item, the move would nest the item inside itself.
            if (moved.IsDirectory &&
                headFinder.IsItemUnderFolder(moved.DstParentItemId, moved.ItemId))
            {
                return ConflictType.MovedInsideItself;
            }

            // Reached only when the destination is free and valid. If head no longer has this item
            // at its source parent and name, it was moved elsewhere, and this checkin's move
            // diverges from that one.
            if (!PathChecker.IsSameLocation(
                    moved.ItemId, moved.SrcParentItemId, moved.SrcPath,
                    headFinder, nameComparison))
            {
                return ConflictType.DivergentMoveWarning;
            }

            return ConflictType.None;
        }

        static CheckinConflict BuildAlreadMovedConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.AlreadyApplied;

            // Both the source and destination full paths are shown, so the user can see where head
            // already placed the item.
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinMovedAlreadyMovedConflictDescription),
                mount.GetFullCmPath(moved.SrcPath),
                mount.GetFullCmPath(moved.DstPath));

            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedAlreadyMovedConflictAction);

            return result;
        }

        static CheckinConflict BuildDivergentMoveWarning(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.Warning;
            // The description names only the source. The action message on the next step names
            // both source and destination.
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinMovedDivergentConflictDescription),
                mount.GetFullCmPath(moved.SrcPath));

            result.ActionMessage = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinMovedDivergentConflictAction),
                mount.GetFullCmPath(moved.SrcPath),
                mount.GetFullCmPath(moved.DstPath));

            return result;
        }

        static CheckinConflict BuildMissingDestinationConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            // The four structural cases (missing item, missing destination, path in use, moved
            // inside itself) all use SolvableConflict, unlike AlreadyApplied and Warning.
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinMovedMissingDstConflictDescription),
                mount.GetFullCmPath(moved.SrcPath),
                mount.GetFullCmPath(moved.DstPath));

            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedMissingDstConflictAction);

            return result;
        }

        static CheckinConflict BuildMissingItemConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinMovedMissingItemConflictDescription),
                mount.GetFullCmPath(moved.SrcPath));

            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedMissingItemConflictAction);

            return result;
        }

        static CheckinConflict BuildMovedInsideItselfConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.SolvableConflict;
            // The second argument is the folder the item would go into, the parent of DstPath as
            // computed by MergePathOperations.GetParent, rather than DstPath itself.
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinMovedInsideItselfConflictDescription),
                mount.GetFullCmPath(moved.SrcPath),
                mount.GetFullCmPath(Codice.CM.Common.Merge.MergePathOperations.GetParent(moved.DstPath)));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedInsideItselfConflictAction);

            return result;
        }

        static CheckinConflict BuildPathInUseConflict(
            Codice.CM.Common.Mount.MountPointWithPath mount,
            Codice.CM.Common.Merge.DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(CommonLocalization.Name.GameuiCheckinMovedDstInUseConflictDescription), 
                mount.GetFullCmPath(moved.SrcPath),
                mount.GetFullCmPath(moved.DstPath));

            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedDstInUseConflictAction);

            return result;
        }

        /// <summary>
        /// A plain enum, not flags: GetConflictType returns exactly one of these values per move.
        /// </summary>
        enum ConflictType
        {
            None,
            MissingItem,
            MissingDestinationParent,
            AlreadyMoved,
            DivergentMoveWarning,
            PathInUse,
            MovedInsideItself
        }
    }
}
