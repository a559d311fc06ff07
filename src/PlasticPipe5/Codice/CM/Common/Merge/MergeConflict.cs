/*
 * Models the conflicts found when a source and a destination difference touch the same item during
 * a merge. The base class derives identity from both sides: equality compares runtime type, each
 * side's status and item id, and the repository id. The hash is taken from a code string built
 * from those same values. Directory conflicts add resolution state. Resolving sets a resolved flag
 * plus an operation to apply and an operation to undo, the operation lists are built from that
 * state, and SetAsUnsolved clears it again. File conflicts carry no resolution state; they expose
 * a base revision and an optional composed conflict instead.
 */
using System;
using System.Collections;

namespace PlasticPipe5.Codice.CM.Common.Merge
{
    [Serializable]
    public abstract class MergeConflict
    {
        /// <summary>
        /// Either side may be null. The getters below then fall back to -1 for item ids and to an
        /// empty status string. Each concrete subclass fills both sides in its constructor.
        /// </summary>
        protected Difference mSrcDiff;
        protected Difference mDstDiff;

        public Difference DstDiff { get { return mDstDiff; } }
        public Difference SrcDiff { get { return mSrcDiff; } }

        /// <summary>
        /// The item id is returned as object. With no source side the result is a boxed int -1, so
        /// compare results with Equals and not with ==.
        /// </summary>
        public virtual object GetSrcItemId()
        {
            if (mSrcDiff == null)
            {
                return -1;
            }
            return mSrcDiff.ItemId;
        }

        public virtual string GetSrcStatusString()
        {
            if (mSrcDiff == null)
            {
                return string.Empty;
            }
            return mSrcDiff.Status.ToString();
        }

        public virtual object GetDstItemId()
        {
            if (mDstDiff == null)
            {
                return -1;
            }
            return mDstDiff.ItemId;
        }

        public virtual string GetDstStatusString()
        {
            if (mDstDiff == null)
            {
                return string.Empty;
            }
            return mDstDiff.Status.ToString();
        }

        /// <summary>
        /// The source side wins when it has revision info; the destination side is the fallback.
        /// For example, a conflict whose source has no RevInfo and whose destination's RevInfo has
        /// RepId 7 returns 7. It returns -1 when neither side has revision info.
        /// </summary>
        public virtual long GetRepId()
        {
            if (mSrcDiff != null && mSrcDiff.RevInfo != null)
            {
                return mSrcDiff.RevInfo.RepId;
            }
            if (mDstDiff != null && mDstDiff.RevInfo != null)
            {
                return mDstDiff.RevInfo.RepId;
            }
            return -1;
        }
        

        /// <summary>
        /// Only identity-related values take part in equality; the resolution state of directory
        /// conflicts does not. The exact runtime type must match, so a MoveSourceDeleteConflict
        /// never equals a MoveDeleteConflict built from the same differences.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null)
                return false;

            // Because the types match exactly, the cast below cannot return null.
            if(obj.GetType() != GetType())
                return false;

            MergeConflict other = obj as MergeConflict;

            if (mSrcDiff == null)
            {
                if (other.SrcDiff != null)
                    return false;
            }
            else
            {
                if (other.SrcDiff == null)
                    return false;

                if (mSrcDiff.Status != other.mSrcDiff.Status)
                    return false;

                // Item ids are boxed objects, so Equals compares their values rather than their
                // references.
                if (!GetSrcItemId().Equals(other.GetSrcItemId()))
                {
                    return false;
                }
            }
            if (mDstDiff == null)
            {
                if (other.DstDiff != null)
                    return false;
            } else {
                if (other.DstDiff == null)
                    return false;

                if (mDstDiff.Status != other.mDstDiff.Status)
                    return false;

                if (!GetDstItemId().Equals(other.GetDstItemId()))
                {
                    return false;
                }
            }

            // The repository id goes through GetRepId on both conflicts, so the same
            // source-then-destination fallback applies to each.
            if (!GetRepId().Equals(other.GetRepId()))
                return false;
              	     
            return true;
        }

        /// <summary>
        /// The hash comes from GetCode, which is built from the same values Equals compares. This
        /// keeps equal conflicts in the same hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            string hashCode = GetCode();
            return hashCode.GetHashCode();
        }

        public string GetCode()
        {
            return string.Format(
                "{0}#@{1}#{2}#@{3}#{4}#{5}",
                GetType(), GetSrcStatusString(), GetSrcItemId(), GetDstStatusString(), GetDstItemId(),
                GetRepId());
        }
    }

    /// <summary>
    /// Adds resolution state to a conflict. mOpToApply is the difference to run on the merge
    /// result, and mOpToUndo is the one to revert; either may be null. Before any resolution both
    /// are null. That is the same shape as a keep-destination resolution, so read IsResolved to
    /// tell the two apart.
    /// </summary>
    [Serializable]
    public abstract class DirectoryConflict : MergeConflict {
        /// <summary>
        /// Each concrete subclass returns a fixed identifier naming its conflict kind.
        /// </summary>
        public abstract string GetUnlocalizedName();

        public bool IsResolved() { return bIsResolved; }

        /// <summary>
        /// The two xlink conflict types override this to return false.
        /// </summary>
        public virtual bool ResolutionChangesMergeResult()
        { return true; }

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

        /// <summary>
        /// A new list is built on each call. At this level it holds at most one operation;
        /// subclasses add more.
        /// </summary>
        public virtual IList GetOperationsToApply()
        {
            ArrayList operations = new ArrayList();
            if (mOpToApply != null)
                operations.Add(mOpToApply);
            return operations;
        }

        public virtual IList GetOperationsToUndo()
        {
            ArrayList operations = new ArrayList();
            if (mOpToUndo != null)
                operations.Add(mOpToUndo);
            return operations;
        }

        /// <summary>
        /// The comparison is by reference. When the source difference is the one being applied
        /// (after KeepSource or RenameDestination), nothing is discarded and null is returned.
        /// Otherwise the source difference is returned.
        /// </summary>
        public Difference GetDiscardedOperationToUndo()
        {
            if (mOpToApply == mSrcDiff)
                return null;
            return mSrcDiff;
        }

        /// <summary>
        /// Uses the same reference test as the method above, but returns the destination difference
        /// when the source was not applied.
        /// </summary>
        public Difference GetDiscardedOperationToApply()
        {
            if (mOpToApply == mSrcDiff)
                return null;
            return mDstDiff;
        }

        /// <summary>
        /// Subclasses that keep extra resolution state override this method and call the base
        /// first.
        /// </summary>
        public virtual void SetAsUnsolved()
        {
            bIsResolved = false;
            mOpToApply = null;
            mOpToUndo = null;
        }

        /// <summary>
        /// The internal setters let code in this assembly set a resolution directly, without going
        /// through KeepSource or KeepDestination.
        /// </summary>
        internal Difference OpToApply {
            get { return mOpToApply; }
            set { mOpToApply = value; }
        }

        internal Difference OpToUndo {
            get { return mOpToUndo; }
            set { mOpToUndo = value; }
        }

        /// <summary>
        /// Returns the value just assigned.
        /// </summary>
        internal bool SetIsResolved(bool isResolved) {
            return bIsResolved = isResolved;
        }

        protected bool bIsResolved = false;
        protected Difference mOpToApply;
        protected Difference mOpToUndo;
    }
    
    /// <summary>
    /// Offers two resolutions. Keeping the source applies the source difference and undoes the
    /// destination one. Keeping the destination leaves both operations null, so the destination
    /// result stands; only the resolved flag then tells this apart from the unsolved state.
    /// </summary>
    [Serializable]
    public abstract class KeepSrcDstResolutionConflict : DirectoryConflict, IKeepSrcDstResolution
    {
        public virtual void KeepSource()
        {
            bIsResolved = true;
            mOpToApply = mSrcDiff;
            mOpToUndo = mDstDiff;
        }

        public virtual void KeepDestination()
        {
            bIsResolved = true;
            mOpToApply = null;
            mOpToUndo = null;
        }
    }

    /// <summary>
    /// Adds a third resolution: the source difference is applied and the destination item is
    /// renamed instead of undone, so both can exist.
    /// </summary>
    [Serializable]
    public abstract class RenameResolutionConflict : KeepSrcDstResolutionConflict, IRenameResolution
    {
        /// <summary>
        /// No destination undo is recorded here. The rename difference is built from the
        /// destination side with the new name and kept apart from mOpToApply.
        /// </summary>
        public void RenameDestination(string newName)
        {
            bIsResolved = true;
            mOpToApply = mSrcDiff;
            mOpToUndo = null;

            mDestinationRenameToApply = MergePathOperations.RenameDestination(mDstDiff, newName);
        }

        /// <summary>
        /// A pending destination rename counts as an operation even when no source difference is
        /// applied.
        /// </summary>
        public override bool HasOperationsToApply()
        {
            return mOpToApply != null || mDestinationRenameToApply != null;
        }

        public override bool HasDestinationResolution()
        {
            return mOpToApply == null && mDestinationRenameToApply == null;
        }

        /// <summary>
        /// The destination rename is listed before the source operation, so callers receive the
        /// operations in that order.
        /// </summary>
        public override IList GetOperationsToApply()
        {
            ArrayList operations = new ArrayList();
            if (mDestinationRenameToApply != null)
            {
                operations.Add(mDestinationRenameToApply);
            }
            if (mOpToApply != null)
            {
                operations.Add(mOpToApply);
            }
            return operations;
        }

        /// <summary>
        /// Also drops the rename, so HasOperationsToApply and HasDestinationResolution return to
        /// their unsolved values.
        /// </summary>
        public override void SetAsUnsolved()
        {
            base.SetAsUnsolved();
            mDestinationRenameToApply = null;
        }

        internal DiffMoved DestinationRenameToApply
        {
            get { return mDestinationRenameToApply; }
            set { mDestinationRenameToApply = value; }
        }

        private DiffMoved mDestinationRenameToApply = null;
    }
    
    /// <summary>
    /// Both sides are content changes, and there is no resolve or undo state here.
    /// </summary>
    [Serializable]
    public class FileConflict : MergeConflict
    {
        public FileConflict(DiffChanged src, DiffChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public DiffChanged Src { get { return mSrcDiff as DiffChanged; } }
        public DiffChanged Dst { get { return mDstDiff as DiffChanged; } }

        /// <summary>
        /// Takes the base revision from the source side first and from the destination side
        /// otherwise. Returns null when neither side is set.
        /// </summary>
        public RevisionInfo Base
        {
            get
            {
                if (mSrcDiff != null)
                    return mSrcDiff.Base;
                else if (mDstDiff != null)
                    return mDstDiff.Base;
                else
                    return null;
            }
        }

        /// <summary>
        /// Requires a destination difference; the call goes straight to mDstDiff.
        /// </summary>
        public void SetDestinationRevisionInfo(RevisionInfo revInfo)
        {
            mDstDiff.SetRevisionInfo(revInfo);
        }

        public void SetComposedConflict(FileConflict conflict)
        {
            mComposed = conflict;
        }

        public FileConflict Composed { get { return mComposed; } }

        private FileConflict mComposed;
    }

    /// <summary>
    /// The copying constructor shares the same difference objects as the given conflict. It does
    /// not carry over Composed or any result revision.
    /// </summary>
    [Serializable]
    public class IntermediateFileConflict : FileConflict
    {
        public IntermediateFileConflict(FileConflict conflict)
            : base(conflict.Src, conflict.Dst)
        {
        }

        public IntermediateFileConflict(DiffChanged src, DiffChanged dst)
            : base(src, dst)
        {
        }

        public void SetResultRevision(RevisionInfo result)
        {
            mResultRevision = result;
        }

        public RevisionInfo ResultRevision
        {
            get { return mResultRevision; }
        }

        RevisionInfo mResultRevision;
    }

    [Serializable]
    public class DivergentMoveConflict : KeepSrcDstResolutionConflict
    {
        public DivergentMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName() { return "DivergentMove"; }

        public DiffMoved Src { get { return mSrcDiff as DiffMoved; } }
        public DiffMoved Dst { get { return mDstDiff as DiffMoved; } }
    }

    [Serializable]
    public class ReadonlyXlinkConflict : KeepSrcDstResolutionConflict, IXlinkConflict
    {
        public ReadonlyXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        { return "XlinkConflict"; }

        public override bool ResolutionChangesMergeResult()
        { return false; }

        public DiffXlinkChanged Src { get { return mSrcDiff as DiffXlinkChanged; } }
        public DiffXlinkChanged Dst { get { return mDstDiff as DiffXlinkChanged; } }
    }

    [Serializable]
    public class WritableXlinkConflict : DirectoryConflict, IXlinkConflict
    {
        public WritableXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        { return "WritableXlinkConflict"; }

        public override bool ResolutionChangesMergeResult()
        { return false; }

        /// <summary>
        /// True when the conflict was built with no destination difference.
        /// </summary>
        public bool IsCopyMerge { get { return mDstDiff == null; } }
        public DiffXlinkChanged Src { get { return mSrcDiff as DiffXlinkChanged; } }
        public DiffXlinkChanged Dst { get { return mDstDiff as DiffXlinkChanged; } }

        /// <summary>
        /// Sets only the resolved flag. No operations are recorded, so HasOperationsToApply stays
        /// false unless they are set through the internal properties.
        /// </summary>
        public void MarkAsResolved() { bIsResolved = true; }
    }

    [Serializable]
    public class CycleMoveConflict : KeepSrcDstResolutionConflict
    {
        public CycleMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName() { return "CycleMove"; }
        public DiffMoved Src { get { return mSrcDiff as DiffMoved; } }
        public DiffMoved Dst { get { return mDstDiff as DiffMoved; } }
    }

    [Serializable]
    public class EvilTwinConflict : RenameResolutionConflict
    {
        public EvilTwinConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// Decided by the source side's runtime type.
        /// </summary>
        public bool IsMovedEvilTwin { get { return mSrcDiff is DiffMoved; } }

        public override string GetUnlocalizedName() { return "EvilTwin"; }
        public Difference Src { get { return mSrcDiff; } }
        public Difference Dst { get { return mDstDiff; } }
    }

    [Serializable]
    public class AddMoveConflict : RenameResolutionConflict
    {
        public AddMoveConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// Decided by the destination side's runtime type, unlike IsMovedEvilTwin.
        /// </summary>
        public bool IsAddMove { get { return mDstDiff is DiffMoved; } }

        public override string GetUnlocalizedName() { return "AddMove"; }
        public Difference Src { get { return mSrcDiff; } }
        public Difference Dst { get { return mDstDiff; } }
    }

    [Serializable]
    public class ChangeDeleteConflict : KeepSrcDstResolutionConflict
    {
        public ChangeDeleteConflict(DiffChanged src, DiffChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True unless the source side's status is Deleted. Reads mSrcDiff without a null check.
        /// </summary>
        public bool IsChangeDelete { get { return mSrcDiff.Status != Difference.DiffNodeStatus.Deleted; } }

        public override string GetUnlocalizedName() { return "ChangeDelete"; }
        public DiffChanged Src { get { return mSrcDiff as DiffChanged; } }
        public DiffChanged Dst { get { return mDstDiff as DiffChanged; } }
    }

    [Serializable]
    public class LoadedTwiceConflict : KeepSrcDstResolutionConflict
    {
        public LoadedTwiceConflict(DiffChanged src, DiffChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName() { return "LoadedTwice"; }
        public DiffChanged Src { get { return mSrcDiff as DiffChanged; } }
        public DiffChanged Dst { get { return mDstDiff as DiffChanged; } }
    }

    [Serializable]
    public class MoveDeleteConflict : KeepSrcDstResolutionConflict
    {
        public MoveDeleteConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True when the source side is the move. Otherwise the destination is expected to be the
        /// move, and MoveSourceDeleteConflict casts it that way.
        /// </summary>
        public bool IsMoveDelete { get { return mSrcDiff is DiffMoved; } }

        public Difference Src { get { return mSrcDiff; } }
        public Difference Dst { get { return mDstDiff; } }

        public override string GetUnlocalizedName() { return "MoveDelete"; }
    }

    [Serializable]
    public class MoveSourceDeleteConflict : MoveDeleteConflict
    {
        public MoveSourceDeleteConflict(Difference src, Difference dst) : base(src, dst) { }

        /// <summary>
        /// Returns nothing unless a source resolution set mOpToApply. When the source side is the
        /// deletion, a delete at the moved destination path is placed ahead of the source
        /// operation. For example, after KeepSource the list is [delete of the destination path,
        /// source difference].
        /// </summary>
        public override IList GetOperationsToApply()
        {
            ArrayList operations = new ArrayList();

            if (mOpToApply == null)
                return operations;

            if (!IsMoveDelete)
            {
                operations.Add(BuildDeleteForMoveDst((DiffMoved)mDstDiff));
            }

            operations.Add(mOpToApply);
            return operations;
        }

        /// <summary>
        /// Only a moved source yields an undo. When the source side is the deletion, the list stays
        /// empty even though mOpToUndo holds the destination move.
        /// </summary>
        public override IList GetOperationsToUndo()
        {
            ArrayList operations = new ArrayList();

            if (mOpToUndo == null)
                return operations;

            if (!IsMoveDelete)
            {
                return operations;
            }

            operations.Add(mOpToUndo);
            return operations;
        }

        public override string GetUnlocalizedName() { return "MoveSourceDelete"; }

        /// <summary>
        /// The delete reuses the moved item's revision, protection, destination path and
        /// destination parent, with status Deleted.
        /// </summary>
        Difference BuildDeleteForMoveDst(DiffMoved mv)
        {
            return new DiffChanged(mv.RevInfo, 
                                   mv.ItemFSProtection, 
                                   mv.DstPath, 
                                   mv.DstParentItemId, 
                                   Difference.DiffNodeStatus.Deleted);
        }
    }
}
