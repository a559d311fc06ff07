/*
 * Changes which differences are applied or undone when the source of a MoveDeleteConflict is kept.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    public class MoveSourceDeleteConflict : MoveDeleteConflict
    {
        public MoveSourceDeleteConflict(Difference src, Difference dst)
            : base(src, dst)
        { }

        /// <summary>
        /// Empty while no operation is chosen. When the move is on the destination side, a delete
        /// at the move's destination path comes before the source difference; the cast throws if
        /// the destination is not a DiffMoved.
        /// </summary>
        public override List<Difference> GetOperationsToApply()
        {
            List<Difference> result = new List<Difference>();

            if (mOpToApply == null)
                return result;

            if (!IsMoveDelete)
                result.Add(BuildDeleteForMoveDst((DiffMoved)mDstDiff));

            result.Add(mOpToApply);
            return result;
        }

        /// <summary>
        /// Only a source-side move yields an undo; when the move is on the destination side the
        /// list stays empty even if mOpToUndo is set.
        /// </summary>
        public override List<Difference> GetOperationsToUndo()
        {
            List<Difference> result = new List<Difference>();

            if (mOpToUndo == null)
                return result;

            if (!IsMoveDelete)
                return result;

            result.Add(mOpToUndo);

            return result;
        }

        public override string GetUnlocalizedName()
        {
            return "MoveSourceDelete";
        }

        /// <summary>
        /// Builds a Deleted DiffChanged with the move's revision info, protection, destination path
        /// and destination parent item id.
        /// </summary>
        Difference BuildDeleteForMoveDst(DiffMoved mv)
        {
            return new DiffChanged(
                mv.RevInfo, mv.ItemFSProtection, mv.DstPath,
                mv.DstParentItemId, Difference.DiffNodeStatus.Deleted);
        }
    }
}
