/*
 * Base for directory-level merge conflicts, adding resolution state to the differences held by
 * MergeConflict. A resolution sets bIsResolved plus mOpToApply, the difference to apply, and
 * mOpToUndo, the difference to revert; subclass methods and the internal setters fill these. A
 * conflict with nothing to apply counts as keeping the destination, and SetAsUnsolved clears all
 * three fields.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    public abstract class DirectoryConflict : MergeConflict
    {
        public abstract string GetUnlocalizedName();

        public bool IsResolved()
        {
            return bIsResolved;
        }

        /// <summary>
        /// False when either side lacks revision info; otherwise compares the two revision types.
        /// </summary>
        public bool SourceAndDestinationAreSameType()
        {
            RevisionInfo src = SrcDiff.RevInfo;
            RevisionInfo dst = DstDiff.RevInfo;

            if (src == null || dst == null)
                return false;

            return src.Type == dst.Type;
        }

        public virtual bool ResolutionChangesMergeResult()
        {
            return true;
        }

        /// <summary>
        /// Also true for an unresolved conflict, which likewise has no operation to apply.
        /// </summary>
        public virtual bool HasDestinationResolution()
        {
            return mOpToApply == null;
        }

        public virtual bool HasOperationsToApply()
        {
            return mOpToApply != null;
        }

        public bool HasOperationsToUndo()
        {
            return mOpToUndo != null;
        }

        public virtual List<Difference> GetOperationsToApply()
        {
            List<Difference> result = new List<Difference>();

            if (mOpToApply != null)
                result.Add(mOpToApply);

            return result;
        }

        public virtual List<Difference> GetOperationsToUndo()
        {
            List<Difference> result = new List<Difference>();

            if (mOpToUndo != null)
                result.Add(mOpToUndo);

            return result;
        }

        /// <summary>
        /// When the source difference was chosen nothing is discarded; in any other state,
        /// unresolved included, the source difference is reported.
        /// </summary>
        public Difference GetDiscardedOperationToUndo()
        {
            if (mOpToApply == mSrcDiff)
                return null;

            return mSrcDiff;
        }

        /// <summary>
        /// Same test as GetDiscardedOperationToUndo, but reports the destination difference.
        /// </summary>
        public Difference GetDiscardedOperationToApply()
        {
            if (mOpToApply == mSrcDiff)
                return null;

            return mDstDiff;
        }

        public virtual void SetAsUnsolved()
        {
            bIsResolved = false;

            mOpToApply = null;
            mOpToUndo = null;
        }

        internal Difference OpToApply { get { return mOpToApply; } set { mOpToApply = value; } }
        internal Difference OpToUndo { get { return mOpToUndo; } set { mOpToUndo = value; } }

        /// <summary>
        /// Returns the value just stored, so the call can serve as a condition.
        /// </summary>
        public bool SetIsResolved(bool isResolved)
        {
            return bIsResolved = isResolved;
        }

        protected Difference mOpToApply;
        protected Difference mOpToUndo;

        protected bool bIsResolved;
    }
}
