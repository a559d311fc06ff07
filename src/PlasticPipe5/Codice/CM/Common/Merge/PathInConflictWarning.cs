/*
 * Holds a difference, a new name for it, and a flag that tells whether the warning belongs to an
 * apply or an undo operation.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Repository;

namespace PlasticPipe5.Codice.CM.Common.Merge
{
    [Serializable]
    public class PathInConflictWarning
    {
        /// <summary>
        /// Chains to the three-argument constructor with false, so warnings built here report
        /// IsUndoOperation as true.
        /// </summary>
        public PathInConflictWarning(Difference diff, string newName) :
            this(diff, newName, false)
        {
        }

        protected bool mbIsApplyOperation = false;
        public PathInConflictWarning(Difference diff, string newName, bool bIsOperationToApply)
        {
            mDiff = diff;
            mNewName = newName;
            mbIsApplyOperation = bIsOperationToApply;
        }

        public string NewName { get { return mNewName; } }

        public Difference Diff { get { return mDiff; } }

        public bool IsApplyOperation { get { return mbIsApplyOperation; } }
        /// <summary>
        /// Always the inverse of IsApplyOperation, so every warning is exactly one of apply or
        /// undo.
        /// </summary>
        public bool IsUndoOperation { get { return !mbIsApplyOperation; } }

        protected Difference mDiff;
        protected string mNewName;
    }
}
