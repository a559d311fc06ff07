using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Joins the undo and apply operations of a solved directory conflict into one operation when
    /// both move the same item. Undoing the destination move and then applying the source move
    /// would first take the item back to its old path, which may be in use by then; a single move
    /// from the destination location to the source location has the same result without it.
    /// </summary>
    internal static class OperationsMerger
    {
        /// <summary>
        /// Null when the conflict keeps the destination, or when its operations are not exactly
        /// one move to undo and one move to apply of the same item.
        /// </summary>
        internal static Difference MergeConflictOperations(DirectoryConflict conflict)
        {
            if (conflict == null || conflict.HasDestinationResolution())
                return null;

            List<Difference> opsToApply = conflict.GetOperationsToApply();
            List<Difference> opsToUndo = conflict.GetOperationsToUndo();

            if (opsToApply.Count != 1 || opsToUndo.Count != 1)
                return null;

            DiffMoved moveToApply = opsToApply[0] as DiffMoved;
            DiffMoved moveToUndo = opsToUndo[0] as DiffMoved;

            if (moveToApply == null || moveToUndo == null)
                return null;

            if (!object.Equals(moveToApply.ItemId, moveToUndo.ItemId))
                return null;

            // The item stays where the destination moved it until this single move takes it to
            // the source's target.
            return new DiffMoved(
                moveToUndo.DstRevInfo,
                moveToApply.DstRevInfo,
                moveToApply.ItemFSProtection,
                moveToUndo.DstPath,
                moveToUndo.DstParentItemId,
                moveToApply.DstPath,
                moveToApply.DstParentItemId);
        }
    }
}
