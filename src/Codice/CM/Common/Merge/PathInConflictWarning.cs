/*
 * Records a difference together with a new name for it, flagged as belonging to the operations to
 * apply or to undo.
 */
namespace Codice.CM.Common.Merge
{
    public class PathInConflictWarning
    {
        protected Difference mDiff;
        protected string mNewName;
        protected bool mbIsApplyOperation;

        /// <summary>
        /// Without the flag the warning counts as an undo operation.
        /// </summary>
        public PathInConflictWarning(Difference diff, string newName)
            : this(diff, newName, false)
        {
        }

        public PathInConflictWarning(
            Difference diff,
            string newName,
            bool bIsOperationToApply)
        {
            mDiff = diff;
            mNewName = newName;
            mbIsApplyOperation = bIsOperationToApply;
        }

        public string NewName { get { return mNewName; } }
        public Difference Diff { get { return mDiff; } }
        public bool IsApplyOperation { get { return mbIsApplyOperation; } }
        /// <summary>
        /// Always the opposite of IsApplyOperation; there is no third state.
        /// </summary>
        public bool IsUndoOperation { get { return !mbIsApplyOperation; } }
    }
}
