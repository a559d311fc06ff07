/*
 * Implements the server-side changeset operations: creating changesets, moving one onto another
 * branch, deleting one, and deleting every changeset on a branch. Each operation uses
 * DataQueryFactory for reads and DataStoreFactory for writes. Move and branch-wide delete first
 * take exclusive locks through TransactionManager, checking the branches and then locking each
 * changeset involved. When smart locks are enabled for the organization, each move or delete first
 * diffs the affected range with DiffOperation. It then passes only the revisions whose content
 * changed to the lock manager, before the store is modified. Repositories carrying the
 * "git-repo-sync" attribute reject move and non-shelve deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.Utils;
using Codice.CM.Server.Diff;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class ChangesetManager
    {
        /// <summary>
        /// Asks the data query layer for the next changeset id of the repository.
        /// </summary>
        internal static long GetNextChangesetId(
            uint orgId,
            RepId repId)
        {
            return DataQueryFactory.Get().GetNextChangesetId(orgId, repId);
        }

        /// <summary>
        /// Same as GetNextChangesetId, but for the id sequence used by shelves.
        /// </summary>
        internal static long GetNextShelveId(
            uint orgId,
            RepId repId)
        {
            return DataQueryFactory.Get().GetNextShelveId(orgId, repId);
        }

        /// <summary>
        /// Creates the repository's first changeset on the given branch, always with the fixed
        /// ChangesetZero guid.
        /// </summary>
        internal static void CreateZeroChangeset(
            uint orgId,
            RepId repId,
            long brId,
            long rootRevId,
            string comment,
            DateTime timestamp,
            SEID author,
            Guid trId,
            SEID user)
        {
            // Parent -1 means no parent, and the proposed id is 0. Because the hardcoded flag is
            // true, CreateChangeset also calls NotifyNewChangeset with id 0.
            ChangesetManager.CreateChangeset(orgId, repId,
                brId, -1, rootRevId, comment, 0, timestamp,
                InternalGuids.ChangesetZero, true, author, trId, user);
        }

        /// <summary>
        /// Returns the id produced by the object creator, not necessarily proposedCset. The
        /// proposed id is only reported back when bHardcodedCsetUsed is true.
        /// </summary>
        internal static long CreateChangeset(
            uint orgId,
            RepId repId,
            long brId,
            long parentCset,
            long rootRevId,
            string comment,
            long proposedCset,
            DateTime timestamp,
            Guid guid,
            bool bHardcodedCsetUsed,
            SEID author,
            Guid trId,
            SEID user)
        {
            // Runs before creation so the author and user are registered for the repository first.
            CreateImportAuthor.ForRepId(
                orgId, repId, user, author);

            // When author is null the requesting user becomes the author. The true argument is
            // passed unchanged on every call from this method.
            long cset = SecurityManager.SecurityFactory.GetObjectCreator().CreateChangeset(
                orgId, repId, proposedCset, comment, brId, timestamp,
                parentCset, true, rootRevId, guid, author ?? user, trId);

            // Only a caller-forced id is pushed to NotifyChangesetId, so ids taken from
            // GetNextChangesetId are not reported twice.
            if (bHardcodedCsetUsed)
            {
                NotifyNewChangeset(orgId, repId, proposedCset);
            }

            return cset;
        }

        /// <summary>
        /// Points the branch head at the given changeset and throws when the store reports that no
        /// branch row was updated.
        /// </summary>
        internal static void UpdateLastChangesetForBranch(
            uint orgId,
            RepId repId,
            long brId,
            long changeset,
            Guid trId)
        {
            if (!DataStoreFactory.Get().UpdateBranchHead(
                    orgId, repId, brId, changeset, trId))
            {
                throw new Exception("The branch can't be null");
            }
        }

        /// <summary>
        /// Takes a shared or exclusive changeset lock owned by transaction trId, depending on
        /// bExclusive.
        /// </summary>
        internal static void LockChangeset(
            uint orgId,
            RepId repId,
            long csetId,
            bool bExclusive,
            Guid trId)
        {
            TransactionManager.Get().Locker.
                LockChangeset(orgId, repId, csetId, bExclusive, trId);
        }

        private static void NotifyNewChangeset(
            uint orgId,
            RepId repId,
            long changesetId)
        {
            DataQueryFactory.Get().NotifyChangesetId(
                orgId, repId, changesetId);
        }

        /// <summary>
        /// Moves a changeset and the changesets returned by GetMoveCandidates onto an empty branch.
        /// The order is: validate, lock both branches, check the branches exist and that the target
        /// is empty, lock every candidate changeset, update smart locks, then write and flush the
        /// tree cache.
        /// </summary>
        internal static void MoveChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Checked before any lookup or lock, so a git-sync repository fails fast.
            if (IsGitSyncRepository(orgId, repId))
                throw new CmException("MOVE_CHANGESET_NOT_ALLOWED_ON_GIT_SYNC_REP");

            // Changeset 0 can never be moved, whatever branch it sits on.
            if (changesetId == 0)
                throw new CmException("MOVE_CHANGESET_ZERO_NOT_ALLOWED");

            //changeset exists
            ChangesetInfo changesetInfo = DataQueryFactory.Get().
                FindChangesetByNumber(orgId, repId, changesetId, trId);

            if (changesetInfo == null)
                throw new CmException("CS_NOT_FOUND", changesetId);


            //lock source and dest branch
            TransactionManager.Get().Locker.LockBranch(
                orgId, repId, changesetInfo.BranchId, true, trId);
            // Both branches are locked exclusively before their info is read, so neither can
            // change between the checks below and the store write.
            TransactionManager.Get().Locker.LockBranch(
                orgId, repId, branchId, true, trId);

            //new branch exists
            BranchInfo origBranchInfo = DataQueryFactory.Get().GetBranchInfo(
                orgId, repId, changesetInfo.BranchId, trId);

            if (origBranchInfo == null)
                throw new CmException("BR_NOT_FOUND", changesetInfo.BranchId);

            BranchInfo newBranchInfo = DataQueryFactory.Get().GetBranchInfo(
                orgId, repId, branchId, trId);

            if (newBranchInfo == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            //empty branch expected
            ChangesetInfo firstCsetOnNewBranch =
                    ItemHandler.DoGetFirstChangesetOnBranch(orgId, repId, branchId);

            // The destination must have no changesets. Any first changeset found there aborts the
            // move before any changeset lock is taken.
            if (firstCsetOnNewBranch != null)
                throw new CmException("CHANGESET_MOVE_DST_BRANCH_NOT_EMPTY");

            mOperationsLog.InfoFormat("Going to move changeset {0} and " +
                "descendants on branch {1} to branch {2}",
                changesetInfo.ChangesetId,
                changesetInfo.BranchId,
                branchId);

            //lock all the changesets that belong to the move set
            ICollection<long> changesetsToLock = DataQueryFactory.Get().GetMoveCandidates(
                orgId, repId, changesetInfo);

            // Every candidate is locked exclusively inside the transaction before the store moves
            // them.
            foreach (long csetId in changesetsToLock)
            {
                LockChangeset(orgId, repId, csetId, true, trId);
            }

            // The diff range runs from the moved changeset's parent to the source branch head
            // (origBranchInfo.Changeset). False says the source branch stays in place.
            HandleSmartLocksForChangesetMove(orgId, repId,
                changesetInfo.BranchId, branchId,
                changesetInfo.ParentId,
                changesetInfo.ChangesetId,
                origBranchInfo.Changeset,
                false,
                trId, user, clientMachine);

            DataStoreFactory.Get().MoveChangeset(orgId, repId,
                changesetInfo, changesetsToLock,
                origBranchInfo.Changeset,
                branchId, trId);

            // The tree cache is flushed after the store write, so later tree reads do not return
            // trees cached before the move.
            DataQueryFactory.Get().FlushTreeCache(orgId, repId);
        }

        /// <summary>
        /// Returns true when the changeset or shelve was deleted, and false when CanDeleteChangeset
        /// refuses it. A changeset number that does not exist throws instead.
        /// </summary>
        internal static bool DeleteChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            ChangesetInfo csetToDelete =
                DataQueryFactory.Get().FindChangesetByNumber(
                    orgId, repId, changesetId, trId);

            if (csetToDelete == null)
                throw new CmException("CANT_LOCATE_CHANGESET_TO_DELETE_IN_DATABASE", changesetId);

            // Shelves are stored as changesets with BranchId -1.
            bool bIsShelveset = (csetToDelete.BranchId == -1);
            // Shelves skip the git-sync check, the CanDeleteChangeset check, smart locks, usage
            // tracking and audit, and are deleted directly.
            if (bIsShelveset)
            {
                mOperationsLog.DebugFormat("Going to delete shelve: {0} with parent: {1}", 
                    csetToDelete.ChangesetId, csetToDelete.ParentId);

                DataStoreFactory.Get().DeleteChangesetFull(orgId, repId, csetToDelete, trId);

                return true; //allows tests to check that shelve has been deleted
            }

            if (IsGitSyncRepository(orgId, repId))
                throw new CmException("DELETE_CHANGESET_NOT_ALLOWED_ON_GIT_SYNC_REP");

            // A refusal is reported through the false return value, not an exception, and nothing
            // has been modified at this point.
            if (!DataQueryFactory.Get().CanDeleteChangeset(orgId, repId, changesetId, trId))
            {
                return false;
            }

            if (SmartLocksEnabledForOrganization.Get().IsEnabled(orgId))
            {
                // Diffs the parent changeset against the one being deleted, so only the revisions
                // it changed affect the locks.
                List<Difference> changedRevs = GetChangedRevsFromDiffForSmartLocksUpdate(
                    orgId, repId, csetToDelete.ParentId,
                    csetToDelete, "cs:" + changesetId, trId, user, clientMachine);

                ChangesetInfo dstBranchCsetInfo =
                    DataQueryFactory.Get().FindChangesetByNumber(
                        orgId, repId, csetToDelete.ParentId, trId);
                // The parent's branch is used as the destination. When the parent can't be found,
                // the changeset's own branch is used instead.
                long dstBranchId = dstBranchCsetInfo != null ?
                    dstBranchCsetInfo.BranchId : csetToDelete.BranchId;

                LockManagerFactory.GetLockManager().UpdateSmartLocksForChangesetDeletion(
                    orgId, repId, csetToDelete.BranchId, dstBranchId,
                    csetToDelete.ChangesetId, changedRevs, user,
                    SecurityManager.SecurityFactory.GetUser(orgId));
            }

            mOperationsLog.InfoFormat(
                "Going to delete changeset: {0} on branch: {1} with parent: {2}",
                csetToDelete.ChangesetId, csetToDelete.BranchId, csetToDelete.ParentId);

            // Smart locks are updated before this store delete, while the changeset and its diff
            // are still readable.
            DataStoreFactory.Get().DeleteChangesetFull(orgId, repId, csetToDelete, trId);

            // Usage counters and the tracked event are updated only for real changesets, never for
            // shelves.
            Server.Cloud.ServerPartialUsage.RemoveChangeset(orgId, repId);
            Server.Cloud.ServerPartialUsage.AddDeletedChangesetOperation(orgId, repId, user);
            TrackEvent.DeleteChangeset(orgId, repId, user);

            mOperationsLog.WarnFormat("Changeset: {0} deleted", csetToDelete.ChangesetId);

            Audit.Log.Write(
                Audit.EventType.ChangesetDeleted,
                orgId, repId, user, clientMachine,
                "Changeset '{0}' deleted",
                csetToDelete.ChangesetId);

            // True here also covers the case where smart locks are disabled and their update was
            // skipped.
            return true;
        }

        /// <summary>
        /// Deletes every changeset on the branch under an exclusive branch lock. An empty branch is
        /// a no-op, apart from the git-sync check and the branch lock.
        /// </summary>
        internal static void DeleteChangesetsOnBranch(
            uint orgId,
            RepId repId,
            BranchInfo branchInfo,
            bool bSkipSmartLocks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (IsGitSyncRepository(orgId, repId))
                throw new CmException("DELETE_CHANGESET_NOT_ALLOWED_ON_GIT_SYNC_REP");

            TransactionManager.Get().Locker.LockBranch (
                orgId, repId, branchInfo.Id, true, trId);
            
            // A null result and an empty list are both treated as nothing to delete.
            List<ChangesetInfo> changesetsInfo = DataQueryFactory.Get().GetChangesetsOnBranch(
                orgId, repId, branchInfo.Id);

            if (changesetsInfo == null || changesetsInfo.Count == 0)
                return;

            // All changesets are locked exclusively before CheckCanDeleteChangesets runs, so the
            // set being checked can't change afterwards.
            foreach(ChangesetInfo changesetInfo in changesetsInfo)
            {
                LockChangeset(orgId, repId, changesetInfo.ChangesetId, true, trId);
            }

            List<long> changesetIds =
                (from c in changesetsInfo select c.ChangesetId).ToList();

            // Validates the whole set before anything is deleted. A failure here, presumably by
            // throwing, leaves every changeset in place.
            DataQueryFactory.Get().CheckCanDeleteChangesets(orgId, repId, changesetIds);

            // bSkipSmartLocks lets a caller bypass the lock update even when smart locks are
            // enabled for the organization.
            if (!bSkipSmartLocks && SmartLocksEnabledForOrganization.Get().IsEnabled(orgId))
            {
                ChangesetInfo parentCsetInfo = DataQueryFactory.Get().
                    GetParentChangesetForBranch(orgId, repId, branchInfo.GUID);

                // Picks the changeset whose id equals branchInfo.Changeset. The diff below runs
                // from the branch's parent changeset up to that one.
                ChangesetInfo firstCsetInfo = changesetsInfo.FirstOrDefault(
                    cset => cset.ChangesetId == branchInfo.Changeset);

                // Both lookups must succeed before the diff is taken, which is checked with
                // CmAssert.
                CmAssert.AssertIsNotNull(parentCsetInfo);
                CmAssert.AssertIsNotNull(firstCsetInfo);

                List<Difference> changedRevs1 = GetChangedRevsFromDiffForSmartLocksUpdate(
                    orgId, repId, parentCsetInfo.ChangesetId,
                    firstCsetInfo, "br:" + branchInfo.Name, trId, user, clientMachine);

                LockManagerFactory.GetLockManager().UpdateSmartLocksForChangesetDeletion(
                    orgId, repId, branchInfo.Id, parentCsetInfo.BranchId,
                    firstCsetInfo.ChangesetId, changedRevs1, user,
                    SecurityManager.SecurityFactory.GetUser(orgId));
            }

            // Walks the list from its last entry back to its first, deleting one changeset per
            // step with its own usage, log and audit entries. For three entries, indexes 2, 1 and
            // 0 are deleted in that order.
            for (int i = changesetsInfo.Count - 1; i >= 0; i--)
            {
                ChangesetInfo changesetInfo = changesetsInfo[i];

                mOperationsLog.InfoFormat(
                    "Going to delete changeset: {0} on branch: {1} with parent: {2}",
                    changesetInfo.ChangesetId, changesetInfo.BranchId, changesetInfo.ParentId);

                DataStoreFactory.Get().DeleteChangesetFull(
                    orgId, repId, changesetInfo, trId);

                Server.Cloud.ServerPartialUsage.RemoveChangeset(orgId, repId);

                Server.Cloud.ServerPartialUsage.AddDeletedChangesetOperation(
                    orgId, repId, user);

                mOperationsLog.WarnFormat("Changeset: {0} deleted", changesetInfo.ChangesetId);

                Audit.Log.Write(
                    Audit.EventType.ChangesetDeleted,
                    orgId, repId, user, clientMachine,
                    "Changeset '{0}' deleted",
                    changesetInfo.ChangesetId);
            }
        }

        /// <summary>
        /// Does nothing unless smart locks are enabled. Otherwise it diffs from the first moved
        /// changeset's parent to lastCsetId and hands the changed revisions to the lock manager.
        /// </summary>
        internal static void HandleSmartLocksForChangesetMove(
            uint orgId,
            RepId repId,
            long srcBranchId,
            long dstBranchId,
            long parentFirstCsetId,
            long firstCsetId,
            long lastCsetId,
            bool bSrcBranchRemoved,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (!SmartLocksEnabledForOrganization.Get().IsEnabled(orgId))
                return;

            ChangesetInfo lastCsetInfo = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, lastCsetId, trId);

            // The last changeset must exist, because it is the diff destination.
            if (lastCsetInfo == null)
                throw new CmException("CS_NOT_FOUND", lastCsetId);

            // For firstCsetId 12 and lastCsetId 15, this gives "cs:12 - cs:15". The string is only
            // used in the warning logged when the diff fails.
            string objSpec = string.Format("cs:{0} - cs:{1}",
                firstCsetId, lastCsetId);

            List<Difference> changedRevs = GetChangedRevsFromDiffForSmartLocksUpdate(
                orgId, repId, parentFirstCsetId, lastCsetInfo, objSpec, trId, user, clientMachine);

            LockManagerFactory.GetLockManager().UpdateSmartLocksForChangesetsMove(
                orgId, repId, srcBranchId, dstBranchId, firstCsetId,
                lastCsetId, changedRevs, bSrcBranchRemoved, user,
                SecurityManager.SecurityFactory.GetUser(orgId));
        }

        /// <summary>
        /// Returns the content changes between srcCsetId and the given changeset over the whole
        /// tree from "/". The result is an empty list when the diff throws CmException.
        /// </summary>
        private static List<Difference> GetChangedRevsFromDiffForSmartLocksUpdate(
            uint orgId,
            RepId repId,
            long srcCsetId,
            ChangesetInfo dstCsetInfo,
            string objSpec,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // Null trees, filter and comparator let DiffOperation load both sides itself, with
                // no modifiers.
                DiffResult diffResult = DiffOperation.Diff(
                    orgId, repId,
                    srcCsetId,
                    dstCsetInfo,
                    null, // srcTree
                    null, // dstTree
                    "/",
                    DiffModifiers.None,
                    null, // filter
                    null, // comparator
                    trId,
                    user,
                    clientMachine).DiffResult;

                // Keeps entries with status Changed and a content change, dropping added, deleted
                // and moved entries as well as xlink changes.
                return diffResult.Diffs.FindAll(d =>
                    d.Status == Difference.DiffNodeStatus.Changed &&
                    d.IsContentChanged == true &&
                    !(d is DiffXlinkChanged)).ToList();
            }
            catch (CmException e)
            {
                // A CmException is logged and swallowed, so the caller goes on with an empty
                // change list. Other exception types propagate.
                mOperationsLog.WarnFormat(
                    "Cannot calculate diffs (smart locks update) for {0} deletion. Error: {1}",
                    objSpec, e.Message);
                return new List<Difference>(0);
            }
        }

        private static bool IsGitSyncRepository(uint orgId, RepId repId)
        {
            List<string> values = DataQueryFactory.Get().GetValuesForAttribute(
                orgId, repId, "git-repo-sync");

            // Any value for the attribute, even one, marks the repository as git-synced. A null
            // result or no values means it is not git-synced.
            return values != null && values.Count > 0;
        }


        static readonly ILog mOperationsLog = LogManager.GetLogger("Operations");
    }
}
