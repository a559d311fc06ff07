/*
 * Adds a third resolution besides keeping either side: applying the source difference while moving
 * the destination item to a new name. The rename is held in mDestinationRenameToApply next to the
 * inherited operation fields and is taken into account by HasOperationsToApply,
 * HasDestinationResolution and GetOperationsToApply.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    public abstract class RenameResolutionConflict : KeepSrcDstResolutionConflict, IRenameResolution
    {
        DiffMoved mDestinationRenameToApply;

        /// <summary>
        /// Applies the source and undoes nothing; the destination move comes from
        /// MergePathOperations.RenameDestination.
        /// </summary>
        public void RenameDestination(string newName)
        {
            bIsResolved = true;

            mOpToApply = mSrcDiff;
            mOpToUndo = null;

            mDestinationRenameToApply = MergePathOperations.RenameDestination(mDstDiff, newName);
        }

        public override bool HasOperationsToApply()
        {
            return mOpToApply != null ||
                mDestinationRenameToApply != null;
        }

        public override bool HasDestinationResolution()
        {
            return mOpToApply == null &&
                mDestinationRenameToApply == null;
        }

        /// <summary>
        /// The destination rename is listed before the source difference.
        /// </summary>
        public override List<Difference> GetOperationsToApply()
        {
            List<Difference> result = new List<Difference>();

            if (mDestinationRenameToApply != null)
                result.Add(mDestinationRenameToApply);

            if (mOpToApply != null)
                result.Add(mOpToApply);

            return result;
        }

        /// <summary>
        /// Also drops the pending rename, so an unresolved conflict reports nothing to apply.
        /// </summary>
        public override void SetAsUnsolved()
        {
            base.SetAsUnsolved();

            mDestinationRenameToApply = null;
        }

        internal DiffMoved DestinationRenameToApply { get { return mDestinationRenameToApply; } set { mDestinationRenameToApply = value; } }
    }
}
