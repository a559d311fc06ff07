/*
 * Tracks a lock on one item toward a destination branch. It records who holds it, from which
 * branch and revision, in which workspace and when, plus a saved copy of the previous holder's
 * user, branch, time and workspace. Lock moves the current holder into that saved copy.
 * ReleaseLock moves it back and clears it. RetainAfterCheckin records the check-in and clears the
 * saved copy. Every state change leaves Status at Locked or Retained.
 */
using System;

namespace Codice.CM.Server
{
    public class SmartLockItem
    {
        /// <summary>
        /// Item identity and destination branch are fixed at construction. The remaining state
        /// changes only through the methods below.
        /// </summary>
        public readonly Guid ItemGuid;
        public readonly Int64 ItemId;
        public readonly Int64 DestinationBranchId;

        public long DestinationRevisionId { get { return mDestinationRevisionId; } }
        public long HolderBranchId { get { return mHolderBranchId; } }
        public long HolderRevisionId { get { return mHolderRevisionId; } }
        public string User { get { return mUser; } }
        public LockStatus Status { get { return mStatus; } }
        public string ItemPath { get { return mItemPath; } }
        public string WorkspaceName { get { return mWorkspaceName; } }
        public Guid WorkspaceGuid { get { return mWorkspaceGuid; } }
        public long UtcTicks { get { return mUtcTicks; } }

        /// <summary>
        /// The before-lock values are the state that ReleaseLock restores. Cleared values are empty
        /// strings, -1 and Guid.Empty.
        /// </summary>
        public long BeforeLockHolderBranchIdForWriting { get { return mBeforeLockHolderBranchId; } }
        public string BeforeLockUserForWriting { get { return mBeforeLockUser; } }
        public long BeforeLockUtcTicksForWriting { get { return mBeforeLockUtcTicks; } }
        public string BeforeWorkspaceNameForWriting { get { return mBeforeWorkspaceName; } }
        public Guid BeforeWorkspaceGuidForWriting { get { return mBeforeWorkspaceGuid; } }

        public enum LockStatus : byte { Retained, Locked }

        /// <summary>
        /// The before-lock values are set equal to the new holder's values, so an immediate
        /// ReleaseLock keeps the same user, branch, time and workspace but sets Status to Retained.
        /// </summary>
        public static SmartLockItem BuildAsLocked(
            Guid itemGuid,
            Int64 itemId,
            Int64 dstBranchId,
            Int64 dstRevisionId,
            Int64 holderBranchId,
            Int64 holderRevId,
            string user,
            string itemPath,
            string wkName,
            Guid wkGuid,
            Int64 utcTicks)
        {
            return new SmartLockItem(
                itemGuid,
                itemId,
                dstBranchId,
                dstRevisionId,
                holderBranchId,
                holderRevId,
                user,
                LockStatus.Locked,
                itemPath,
                wkName,
                wkGuid,
                utcTicks,
                holderBranchId,
                user,
                utcTicks,
                wkName,
                wkGuid);
        }

        public SmartLockItem(
            Guid itemGuid,
            Int64 itemId,
            Int64 dstBranchId,
            Int64 dstRevisionId,
            Int64 holderBranchId,
            Int64 holderRevId,
            string user,
            LockStatus status,
            string itemPath,
            string wkName,
            Guid wkGuid,
            Int64 utcTicks,
            Int64 beforeLockHolderBranchId,
            string beforeLockUser,
            Int64 beforeLockUtcTicks,
            string beforeWorkspaceName,
            Guid beforeWorkspaceGuid)
        {
            ItemGuid = itemGuid;
            ItemId = itemId;
            DestinationBranchId = dstBranchId;
            mDestinationRevisionId  = dstRevisionId;

            mHolderBranchId = holderBranchId;
            mHolderRevisionId = holderRevId;
            mUser = user;
            mStatus = status;
            mItemPath = itemPath;
            mWorkspaceName = wkName;
            mWorkspaceGuid = wkGuid;
            mUtcTicks = utcTicks;

            mBeforeLockHolderBranchId = beforeLockHolderBranchId;
            mBeforeLockUser = beforeLockUser;
            mBeforeLockUtcTicks = beforeLockUtcTicks;
            mBeforeWorkspaceName = beforeWorkspaceName;
            mBeforeWorkspaceGuid = beforeWorkspaceGuid;
        }

        /// <summary>
        /// Saves the current holder into the before-lock values, then installs the new one. The
        /// holder revision and item path are not touched. For example, if user A holds the lock on
        /// branch 5 and B locks from branch 7, the before-lock values become A and 5 and the
        /// current values become B and 7.
        /// </summary>
        public void Lock(
            string user,
            Int64 holderBrId,
            Int64 utcTicks,
            string wkName,
            Guid wkGuid)
        {
            mBeforeLockUser = mUser;
            mUser = user;

            mBeforeLockHolderBranchId = mHolderBranchId;
            mHolderBranchId = holderBrId;

            mBeforeLockUtcTicks = mUtcTicks;
            mUtcTicks = utcTicks;

            mBeforeWorkspaceName = mWorkspaceName;
            mWorkspaceName = wkName;

            mBeforeWorkspaceGuid = mWorkspaceGuid;
            mWorkspaceGuid = wkGuid;

            mStatus = LockStatus.Locked;
        }

        /// <summary>
        /// Records the check-in as the new holder state and drops the saved previous holder. A
        /// later ReleaseLock therefore restores the cleared values. The workspace name and guid are
        /// left unchanged.
        /// </summary>
        public void RetainAfterCheckin(
            string user,
            long holderBrId,
            Int64 holderRevId,
            string cmPath,
            Int64 utcTicks)
        {
            mHolderBranchId = holderBrId;
            mHolderRevisionId = holderRevId;
            mUser = user;
            mItemPath = cmPath;
            mUtcTicks = utcTicks;

            mBeforeLockUser = string.Empty;
            mBeforeLockHolderBranchId = -1;
            mBeforeLockUtcTicks = -1;
            mBeforeWorkspaceName = string.Empty;
            mBeforeWorkspaceGuid = Guid.Empty;
            mStatus = LockStatus.Retained;
        }

        /// <summary>
        /// Restores the saved holder in place of the current one. Continuing the example, B's lock
        /// is released and A and 5 become current again. Holder revision and item path are not
        /// restored.
        /// </summary>
        public void ReleaseLock()
        {
            mUser = mBeforeLockUser;
            mHolderBranchId = mBeforeLockHolderBranchId;
            mUtcTicks = mBeforeLockUtcTicks;
            mWorkspaceName = mBeforeWorkspaceName;
            mWorkspaceGuid = mBeforeWorkspaceGuid;

            // Clearing after the restore means a second ReleaseLock in a row sets the user to
            // empty, the branch and ticks to -1 and the workspace guid to Guid.Empty.
            mBeforeLockUser = string.Empty;
            mBeforeLockHolderBranchId = -1;
            mBeforeLockUtcTicks = -1;
            mBeforeWorkspaceName = string.Empty;
            mBeforeWorkspaceGuid = Guid.Empty;

            mStatus = LockStatus.Retained;
        }

        /// <summary>
        /// These setters change a single field, keep the status, and leave the before-lock values
        /// as they are.
        /// </summary>
        public void UpdateHolderRevision(Int64 newRevId)
        {
            mHolderRevisionId = newRevId;
        }

        public void UpdateHolderBranch(Int64 newBrId)
        {
            mHolderBranchId = newBrId;
        }

        public void UpdateBeforeLockHolderBranch(Int64 newBrId)
        {
            mBeforeLockHolderBranchId = newBrId;
        }

        public void UpdateDestinationRevision(Int64 newRevId)
        {
            mDestinationRevisionId = newRevId;
        }

        long mHolderBranchId;
        long mHolderRevisionId;
        long mDestinationRevisionId;
        LockStatus mStatus;
        string mUser;
        string mItemPath;
        long mUtcTicks;
        string mWorkspaceName;
        Guid mWorkspaceGuid;

        long mBeforeLockHolderBranchId;
        string mBeforeLockUser;
        long mBeforeLockUtcTicks;
        string mBeforeWorkspaceName;
        Guid mBeforeWorkspaceGuid;
    }
}
