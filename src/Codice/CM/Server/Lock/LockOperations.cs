/*
 * Locks repository items and edits existing locks, using smart locks when they are enabled for the
 * organization and legacy locks otherwise. For smart locks, a destination branch is first resolved
 * from the repository's lock rules. A single "*" entry makes each branch its own destination, a
 * null or empty list means the main branch, and otherwise a rule that the source branch falls
 * under is chosen. The involved changesets and branches are then locked in the transaction trId.
 * Items are checked against existing smart locks and against branch head trees, and the first
 * out-of-date item throws. Passing items become SmartLockItem records, which the lock manager
 * stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Server.Transactions;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Lock
{
    /// <summary>
    /// Stateless helpers; the only static field is the logger.
    /// </summary>
    internal static class LockOperations
    {
        /// <summary>
        /// Creates Retained smart locks for items whose revision differs between the destination
        /// branch head and the lock source branch head. Returns without doing anything when smart
        /// locks are off or the item list is null or empty. Throws ITEM_NOT_FOUND for an id with no
        /// guid and ITEM_NOT_FOUND_IN_TREE when the item is missing from either head tree.
        /// </summary>
        internal static void CreateLocks(
            string organization,
            uint orgId,
            RepId repId,
            ExtendedLockRepSource lockSource,
            Guid trId,
            SEID user)
        {
            if (!SmartLocksEnabledForOrganization.Get().IsEnabled(orgId))
                return;

            if (lockSource.LockItems == null
             || lockSource.LockItems.Length == 0)
                return;

            // One timestamp is used for every lock built in this call, in both of its time fields.
            long utcTicks = SystemDateTime.GetFullTimestamp();
            BranchInfo lockSourceBranch;

            BranchInfo destinationBranch = GetDestinationBranchForBranchId(
                orgId, repId, lockSource.BranchId, trId, out lockSourceBranch);

            // Source and destination heads and branches are locked in the transaction before their
            // trees are read below.
            LockInvolvedBranchAndChangeset(
                orgId, repId, destinationBranch, lockSourceBranch, trId);

            long[] itemIds = lockSource.LockItems
                .Select(l => l.ItemId).ToArray();

            // The result runs parallel to LockItems: itemGuids[i] belongs to LockItems[i], and
            // Guid.Empty marks an id with no item.
            Guid[] itemGuids = DataQueryFactory.Get().GetItemGuidsFromItemIds(
                orgId, repId, itemIds, trId);

            // The loop relies on this order: tree 0 is the destination head and tree 1 is the lock
            // source head.
            Codice.CM.Common.Tree.TreeNode[] unlockedTrees = DataQueryFactory.Get().GetChangesetTrees(
                orgId, repId, new long[] {
                    destinationBranch.Changeset, lockSourceBranch.Changeset }, "/", trId);

            List<SmartLockItem> itemsToLock = new List<SmartLockItem>();

            for (int i = 0; i < lockSource.LockItems.Length; i++)
            {
                var item = lockSource.LockItems[i];

                if (itemGuids[i] == Guid.Empty)
                    throw new CmException("ITEM_NOT_FOUND", item.ItemId);

                RevisionTree destinationBranchTreeNode = RevisionTreeFinder.Find(
                    unlockedTrees[0], item.ItemId);

                if (destinationBranchTreeNode == null)
                    throw new CmException("ITEM_NOT_FOUND_IN_TREE", item.ItemId);

                RevisionTree lockSourceBranchTreeNode = RevisionTreeFinder.Find(
                    unlockedTrees[1], item.ItemId);

                if (lockSourceBranchTreeNode == null)
                    throw new CmException("ITEM_NOT_FOUND_IN_TREE", item.ItemId);

                // Example: if item 10 is at revision 200 on the destination head and 250 on the
                // source head, it is locked; if both are at 200, it is skipped. The resulting list
                // can therefore be empty.
                if (destinationBranchTreeNode.Tree.RevInfo.Id
                    != lockSourceBranchTreeNode.Tree.RevInfo.Id)
                {
                    // Argument order is destination branch and its revision, then source branch
                    // and its revision, the user, Retained status, the path from the source tree,
                    // and the workspace and ticks. After that, the source branch, user, ticks and
                    // workspace are passed a second time.
                    itemsToLock.Add(new SmartLockItem(
                            itemGuids[i],
                            item.ItemId,
                            destinationBranch.Id,
                            destinationBranchTreeNode.Tree.RevInfo.Id,
                            lockSource.BranchId,
                            lockSourceBranchTreeNode.Tree.RevInfo.Id,
                            user.Data,
                            SmartLockItem.LockStatus.Retained,
                            lockSourceBranchTreeNode.Path,
                            lockSource.WorkspaceName,
                            lockSource.WorkspaceGuid,
                            utcTicks,
                            lockSource.BranchId,
                            user.Data,
                            utcTicks,
                            lockSource.WorkspaceName,
                            lockSource.WorkspaceGuid));
                }
            }

            LockItemsManager lockManager = LockManagerFactory.GetLockManager();

            lockManager.CreateSmartLocks(
                organization, orgId, repId, destinationBranch.Id,
                itemsToLock, user, SecurityManager.SecurityFactory.GetUser(orgId));
        }

        /// <summary>
        /// Entry point for locking a request's items; a null or empty item list locks nothing. When
        /// the flag is set, the smart path also accepts an item's CopiedRevId as matching, both for
        /// an existing lock and for the destination head. The legacy path always passes CopiedRevId
        /// to its out-of-date check.
        /// </summary>
        internal static void LockExtendedItems(
            string organization,
            uint orgId,
            RepId repId,
            ExtendedLockRepSource lockSource,
            Guid trId,
            SEID user,
            bool bCheckCopiedIdForFileConflict)
        {
            if (lockSource.LockItems == null
             || lockSource.LockItems.Length == 0)
                return;

            long utcTicks = SystemDateTime.GetFullTimestamp();
            // Resolved once here so either path can pass it on to the lock manager.
            INameFromSeid nameFromSeid = SecurityManager.SecurityFactory.GetUser(orgId);

            if (SmartLocksEnabledForOrganization.Get().IsEnabled(orgId))
            {
                ProcessLockAsSmartLocks(
                    organization,
                    orgId,
                    repId,
                    lockSource,
                    trId, user,
                    utcTicks,
                    bCheckCopiedIdForFileConflict,
                    nameFromSeid);

                return;
            }

            ProcessLockAsLegacyLocks(
                organization,
                orgId,
                repId,
                lockSource,
                trId,
                user,
                nameFromSeid);
        }

        /// <summary>
        /// With smart locks off, UpdateLockedRevision requests are ignored and any other edit type
        /// releases legacy locks on the items. With smart locks on, the destination branch id is
        /// resolved and the edit goes to SmartEditLocks.
        /// </summary>
        internal static void EditLockItems(
            string organization,
            uint orgId,
            RepId repId,
            long holderBrId,
            LockRepItem[] lockItems,
            Guid wkGuid,
            EditLockType editLockType,
            Guid trId,
            SEID user)
        {
            if (!SmartLocksEnabledForOrganization.Get().IsEnabled(orgId)
                && editLockType == EditLockType.UpdateLockedRevision)
                return;

            if (lockItems == null || lockItems.Length == 0)
                return;

            // The guids run parallel to lockItems and are not checked for Guid.Empty here.
            var itemGuids = DataQueryFactory.Get().GetItemGuidsFromItemIds(
                orgId, repId,
                lockItems.Select(l => l.ItemId).ToArray(),
                trId);

            if (SmartLocksEnabledForOrganization.Get().IsEnabled(orgId))
            {
                // Can be -1 when holderBrId is -1, the holder branch is unknown, or the branch
                // named by the rules does not exist; it is passed on unchanged.
                long dstBranchId = GetDestinationBranchIdForEdition(
                    orgId, repId, holderBrId, trId);

                long utcTicks = SystemDateTime.GetFullTimestamp();

                LockManagerFactory.GetLockManager().SmartEditLocks(
                    organization, orgId,
                    repId, dstBranchId, holderBrId, lockItems,
                    wkGuid, itemGuids, user, utcTicks, editLockType);

                return;
            }

            LockManagerFactory.GetLockManager().LegacyUnlock(orgId, itemGuids);
        }

        /// <summary>
        /// Returns the destination branch for brId and outputs the source branch itself, throwing
        /// through CheckValidBranch if the source is missing or has no head. Decisions in order:
        /// "*" gives the source; null or empty rules give the main branch; a chosen rule equal to
        /// the source name gives the source; an existing rule branch with a head gives that branch;
        /// anything else falls back to the main branch with a warning.
        /// </summary>
        internal static BranchInfo GetDestinationBranchForBranchId(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            out BranchInfo lockSourceBranch)
        {
            lockSourceBranch = GetBranchInfo(orgId, repId, brId, trId);
            CheckValidBranch(lockSourceBranch, brId);

            List<string> destinationBranches = GetDestinationBranchesFromRules(
                orgId, repId);

            if (IsAllDestinationBranchesSet(destinationBranches))
                return lockSourceBranch;

            if (destinationBranches == null || destinationBranches.Count == 0)
                return GetBranchInfo(orgId, repId,
                    GetDefaultDestinationBranchId(orgId, repId), trId);

            // Sorts destinationBranches in place. Example: rules ["/main/dev", "/main"] become
            // ["/main", "/main/dev"], and "/main/dev" is tested first.
            string destinationBranchName = GetDestinationBranchNameFromList(
                lockSourceBranch.Name, destinationBranches);

            if (lockSourceBranch.Name == destinationBranchName)
                return lockSourceBranch;

            BranchInfo destinationBranchInfo = BranchSearch.ByName(
                orgId, repId, destinationBranchName, DataQueryFactory.Get());

            // A Changeset of -1 is a branch with no head, as CheckValidBranch also treats it, so a
            // headless rule branch is not used.
            if (destinationBranchInfo != null && destinationBranchInfo.Changeset != -1)
                return destinationBranchInfo;

            BranchInfo defaultBranchInfo = GetBranchInfo(orgId, repId,
                GetDefaultDestinationBranchId(orgId, repId), trId);

            if (destinationBranchInfo == null)
            {
                mLog.WarnFormat("The lock rules destination branch '{0}' " +
                    "doesn't exist. The default destination branch '{1}' " +
                    "will be used.",
                    destinationBranchName, defaultBranchInfo.Name);

                return defaultBranchInfo;
            }

            mLog.WarnFormat("The lock rules destination branch '{0}' is not valid. " +
                "The default destination branch '{1}' will be used.",
                destinationBranchName, defaultBranchInfo.Name);

            return defaultBranchInfo;
        }

        /// <summary>
        /// Tells whether brId is a destination branch under the lock rules. -1 gives false, a
        /// single "*" gives true without looking up the branch, and null or empty rules compare
        /// brId with the main branch id. Otherwise the branch name must equal a rule entry exactly,
        /// with no path containment check unlike GetDestinationBranchForBranchId. Throws
        /// REP_NOT_FOUND for an unknown repository.
        /// </summary>
        internal static bool IsDestinationBranch(
           uint orgId,
           RepId repId,
           long brId,
           Guid trId)
        {
            if (brId == -1)
                return false;

            RepositoryInfo repInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfo(orgId, repId);

            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repId);

            List<string> destinationBranches = StoreLockRulesService.Get()
                .GetRepositoryDestinationBranches(orgId, repInfo.Name);

            if (IsAllDestinationBranchesSet(destinationBranches))
                return true;

            if (destinationBranches == null || destinationBranches.Count == 0)
                return GetDefaultDestinationBranchId(orgId, repId) == brId;

            // An unknown branch id is not a destination.
            BranchInfo holderBrInfo = GetBranchInfo(
                orgId, repId, brId, trId);

            if (holderBrInfo == null)
                return false;

            foreach (string branch in destinationBranches)
            {
                if (branch.Equals(holderBrInfo.Name))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Works in two passes. First, each item is compared with the existing smart lock for it on
        /// the destination branch. Items without a lock go on to the out-of-date check. An item
        /// whose loaded (or, with the flag, copied) revision equals the lock's holder revision is
        /// recorded and not relocked. Any other item throws, with a different error depending on
        /// whether the lock is held by the source branch. Second, unlocked items are checked
        /// against the heads. The first failure throws, so nothing is locked.
        /// </summary>
        static void ProcessLockAsSmartLocks(
            string organization,
            uint orgId,
            RepId repId,
            ExtendedLockRepSource lockSource,
            Guid trId,
            SEID user,
            long utcTicks,
            bool bCheckCopiedIdForFileConflict,
            INameFromSeid nameFromSeid)
        {
            BranchInfo lockSourceBranch;

            BranchInfo destinationBranch = GetDestinationBranchForBranchId(
                orgId, repId, lockSource.BranchId, trId, out lockSourceBranch);

            LockInvolvedBranchAndChangeset(
                orgId, repId,
                destinationBranch, lockSourceBranch, trId);

            // Keyed by item id for the destination branch only.
            Dictionary<long, SmartLockItem> existingSmartLocksCache =
                GetExistingSmartLocksCache(
                    orgId, repId, destinationBranch.Id);

            var itemsToLock = new List<ExtendedLockRepItem>();
            var performedBranchChangeItems = new Dictionary<long, long>();

            foreach (var item in lockSource.LockItems)
            {
                SmartLockItem smDstLocks;

                if (!existingSmartLocksCache.TryGetValue(item.ItemId, out smDstLocks))
                {
                    itemsToLock.Add(item);
                    continue;
                }

                // Example: a lock holding revision 120 and an item loaded at 120 records 10→120;
                // an item loaded at 115 but copied from 120 also matches when the flag is set.
                if (item.LoadedRevId == smDstLocks.HolderRevisionId
                  || (bCheckCopiedIdForFileConflict
                   && item.CopiedRevId == smDstLocks.HolderRevisionId))
                {
                    // Dictionary.Add throws if the request lists the same item id twice here.
                    performedBranchChangeItems.Add(
                        item.ItemId, smDstLocks.HolderRevisionId);
                    continue;
                }

                if (lockSourceBranch.Id == smDstLocks.HolderBranchId)
                {
                    TrackEvent.TrackLockErrorOutOfDate(organization, user);
                    throw new CmException("ITEM_LOCK_OUT_OF_DATE", item.CmPath);
                }
                else
                {
                    TrackEvent.TrackLockErrorRetainedOutOfDate(organization, user);
                    throw new CmException(
                        "ITEM_SMART_LOCK_RETAINED_OUT_OF_DATE", item.CmPath,
                        GetBranchName(orgId, repId, smDstLocks.HolderBranchId, trId),
                        destinationBranch.Name);
                }
            }

            var itemsResolvedInDstBr = new Dictionary<long, long>();

            if (itemsToLock.Count > 0)
            {
                // The source branch searcher is built lazily, only when an item needs the second
                // check; the destination searcher is built once.
                OutOfDateSearcher outOfDateSearcher = null;

                OutOfDateSearcher destOutOfDateSearcher =
                    BuildOutOfDateSearcher(
                        orgId, repId, destinationBranch, trId);

                foreach (var item in itemsToLock)
                {
                    // -1 disables the copied revision check.
                    long rootCopiedRevId = bCheckCopiedIdForFileConflict ?
                        item.CopiedRevId : -1L;

                    long resolvedDstRevId;
                    // resolvedDstRevId is the item's revision on the destination head; it becomes
                    // the destination revision of the new lock when recorded below.
                    bool bOutOfDate = destOutOfDateSearcher.IsOutOfDate(
                        item.ItemId, item.LoadedRevId,
                        rootCopiedRevId, item.CmPath, out resolvedDstRevId);

                    if (!bOutOfDate)
                    {
                        if (bCheckCopiedIdForFileConflict)
                            itemsResolvedInDstBr.Add(item.ItemId, resolvedDstRevId);
                        continue;
                    }

                    // When the source is the destination there is no other branch to reconcile, so
                    // out of date is an error.
                    if (lockSourceBranch.Id == destinationBranch.Id)
                    {
                        TrackEvent.TrackLockErrorOutOfDate(organization, user);
                        throw new CmException("ITEM_LOCK_OUT_OF_DATE", item.CmPath);
                    }

                    // An item that is out of date on the destination is still accepted when a
                    // source branch revision of it has resolvedDstRevId as parent and the loaded
                    // revision is current on the source head. Example: destination at 300, source
                    // revision 310 with parent 300, and loaded 310 locks with destination revision
                    // 300 and holder revision 310.
                    IList branchRevisionsForItem =
                        GetBranchRevisionsForItem(orgId, repId, item.ItemId,
                            lockSourceBranch.Id);

                    if (HasAnyRevisionAsParent(
                        branchRevisionsForItem, resolvedDstRevId))
                    {
                        if (outOfDateSearcher == null)
                            outOfDateSearcher = BuildOutOfDateSearcher(
                                orgId, repId, lockSourceBranch, trId);

                        long ignored;
                        if (!outOfDateSearcher.IsOutOfDate(
                            item.ItemId, item.LoadedRevId,
                            -1L, item.CmPath, out ignored))
                        {
                            itemsResolvedInDstBr.Add(item.ItemId, resolvedDstRevId);
                            continue;
                        }
                    }

                    TrackEvent.TrackLockErrorDifferentBranchOutOfDate(organization, user);

                    throw new CmException(
                        "ITEM_SMART_LOCK_DIFFERENT_BRANCH_OUT_OF_DATE",
                        item.CmPath, destinationBranch.Name,
                        lockSourceBranch.Name);
                }
            }

            List<SmartLockItem> itemsToSmartLock =
                ResolveSmartLockItems(
                    orgId, repId,
                    destinationBranch.BranchId,
                    lockSourceBranch.Id,
                    itemsToLock,
                    user.Data,
                    lockSource.WorkspaceName,
                    lockSource.WorkspaceGuid,
                    utcTicks,
                    itemsResolvedInDstBr,
                    trId);

            // Items already held by a matching lock go separately in performedBranchChangeItems
            // instead of itemsToSmartLock.
            LockManagerFactory.GetLockManager().SmartLock(
                organization, orgId, repId,
                destinationBranch.BranchId,
                lockSourceBranch.Id, itemsToSmartLock,
                performedBranchChangeItems,
                lockSource.WorkspaceName,
                lockSource.WorkspaceGuid,
                user, utcTicks, nameFromSeid);
        }

        /// <summary>
        /// Locks the source head changeset and branch, then rejects the whole request if any item
        /// is out of date on that head, always including CopiedRevId. It builds locks whose
        /// destination and holder are both the source branch and whose destination revision is the
        /// loaded revision.
        /// </summary>
        static void ProcessLockAsLegacyLocks(
            string organization,
            uint orgId,
            RepId repId,
            ExtendedLockRepSource lockSource,
            Guid trId,
            SEID user,
            INameFromSeid nameFromSeid)
        {
            BranchInfo branchInfo = DataQueryFactory.Get()
                .GetBranchInfo(orgId, repId, lockSource.BranchId, trId);

            // Throws BR_NOT_FOUND or BRANCH_WITH_NO_HEAD before branchInfo.Changeset is used.
            CheckValidBranch(branchInfo, lockSource.BranchId);

            ChangesetManager.LockChangeset(
                orgId, repId, branchInfo.Changeset, false, trId);

            TransactionManager.Get().Locker.LockBranch(
                orgId, repId, lockSource.BranchId, false, trId);

            OutOfDateSearcher outOfDateSearcher = BuildOutOfDateSearcher(
                orgId, repId, branchInfo, trId);

            foreach (var item in lockSource.LockItems)
            {
                long ignored;

                if (outOfDateSearcher.IsOutOfDate(
                    item.ItemId, item.LoadedRevId, item.CopiedRevId,
                    item.CmPath, out ignored))
                {
                    TrackEvent.TrackLockErrorOutOfDate(organization, user);
                    throw new CmException("ITEM_LOCK_OUT_OF_DATE", item.CmPath);
                }
            }

            List<SmartLockItem> itemsToSmartLock =
                ResolveSmartLockItems(
                    orgId, repId,
                    lockSource.BranchId,
                    lockSource.BranchId,
                    lockSource.LockItems,
                    user.Data,
                    lockSource.WorkspaceName,
                    lockSource.WorkspaceGuid,
                    utcTicks: SystemDateTime.GetFullTimestamp(),
                    dstRevForNewLocks: null,
                    trId: trId);

            LockManagerFactory.GetLockManager().LegacyLock(
                organization, orgId, repId, itemsToSmartLock, user, nameFromSeid);
        }

        /// <summary>
        /// Converts request items into locked SmartLockItems in the same order. The destination
        /// revision comes from dstRevForNewLocks when it holds the item and is the loaded revision
        /// otherwise; the holder revision is always the loaded revision. Throws ITEM_NOT_FOUND at
        /// the first id without a guid. Example: loaded 250 with map {10: 200} gives destination
        /// 200 and holder 250.
        /// </summary>
        static List<SmartLockItem> ResolveSmartLockItems(
            uint orgId,
            RepId repId,
            long dstBrId,
            long holderBrId,
            IList<ExtendedLockRepItem> lockItems,
            string user,
            string wkName,
            Guid wkGuid,
            long utcTicks,
            Dictionary<long, long> dstRevForNewLocks,
            Guid trId)
        {
            long[] itemIds = lockItems.Select(l => l.ItemId).ToArray();

            Guid[] itemGuids = DataQueryFactory.Get().GetItemGuidsFromItemIds(
                orgId, repId, itemIds, trId);

            var smartLocks = new List<SmartLockItem>(lockItems.Count);

            for (int i = 0; i < lockItems.Count; i++)
            {
                if (itemGuids[i] == Guid.Empty)
                    throw new CmException("ITEM_NOT_FOUND", itemIds[i]);

                var item = lockItems[i];

                long dstRevId;

                if (dstRevForNewLocks == null
                    || !dstRevForNewLocks.TryGetValue(item.ItemId, out dstRevId))
                {
                    dstRevId = item.LoadedRevId;
                }

                smartLocks.Add(SmartLockItem.BuildAsLocked(
                    itemGuids[i],
                    item.ItemId,
                    dstBrId,
                    dstRevId,
                    holderBrId,
                    item.LoadedRevId,
                    user,
                    item.CmPath,
                    wkName,
                    wkGuid,
                    utcTicks));
            }

            return smartLocks;
        }

        /// <summary>
        /// Locks the source head changeset and branch, then the destination head changeset only if
        /// it differs and the destination branch only if it differs. When the source is its own
        /// destination, one changeset and one branch are locked.
        /// </summary>
        static void LockInvolvedBranchAndChangeset(
            uint orgId,
            RepId repId,
            BranchInfo destinationBranch,
            BranchInfo lockSourceBranch,
            Guid trId)
        {
            ChangesetManager.LockChangeset(
                orgId, repId, lockSourceBranch.Changeset, false, trId);

            TransactionManager.Get().Locker.LockBranch(
                orgId, repId, lockSourceBranch.Id, false, trId);

            if (destinationBranch.Changeset != lockSourceBranch.Changeset)
            {
                ChangesetManager.LockChangeset(
                    orgId, repId, destinationBranch.Changeset,
                    false, trId);
            }

            if (destinationBranch.BranchId == lockSourceBranch.Id)
                return;

            TransactionManager.Get().Locker.LockBranch(
                orgId, repId, destinationBranch.Id, false, trId);
        }

        /// <summary>
        /// Reads all smart locks of the repository and keeps those whose destination is dstBrId.
        /// Dictionary.Add throws if two of them share an item id.
        /// </summary>
        static Dictionary<long, SmartLockItem> GetExistingSmartLocksCache(
            uint orgId,
            RepId repId,
            long dstBrId)
        {
            List<SmartLockItem> smartLocks = LockManagerFactory.GetLockManager()
                .ListSmartLocks(orgId, repId);

            var result = new Dictionary<long, SmartLockItem>();

            foreach (var lockItem in smartLocks)
            {
                if (lockItem.DestinationBranchId != dstBrId)
                    continue;

                result.Add(lockItem.ItemId, lockItem);
            }

            return result;
        }

        /// <summary>
        /// Builds the out-of-date searcher from the head tree of branch.Changeset and throws
        /// BRANCH_HEAD_NOT_FOUND when no tree is returned.
        /// </summary>
        static OutOfDateSearcher BuildOutOfDateSearcher(
            uint orgId,
            RepId repId,
            BranchInfo branch,
            Guid trId)
        {
            Codice.CM.Common.Tree.TreeNode branchHeadRevision = DataQueryFactory.Get()
                .GetChangesetTree(
                    orgId, repId, branch.Changeset, false, "/", trId);

            if (branchHeadRevision == null)
                throw new CmException(
                    "BRANCH_HEAD_NOT_FOUND", branch.Name, branch.Changeset);

            return new OutOfDateSearcher(branchHeadRevision);
        }

        /// <summary>
        /// A null branch means the id was not found; a Changeset of -1 means the branch has no
        /// head.
        /// </summary>
        static void CheckValidBranch(BranchInfo branch, long brId)
        {
            if (branch == null)
                throw new CmException("BR_NOT_FOUND", brId);

            if (branch.Changeset == -1)
                throw new CmException("BRANCH_WITH_NO_HEAD", branch.Name);
        }

        /// <summary>
        /// Id-only counterpart of GetDestinationBranchForBranchId used for edits. It returns -1
        /// instead of throwing: for brId -1, an unknown source branch, or a missing rule-named
        /// branch. It neither checks the destination's head nor falls back to the main branch.
        /// </summary>
        static long GetDestinationBranchIdForEdition(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId)
        {
            if (brId == -1)
                return -1L;

            BranchInfo sourceBranchInfo = GetBranchInfo(
                orgId, repId, brId, trId);

            if (sourceBranchInfo == null)
                return -1L;

            List<string> destinationBranches = GetDestinationBranchesFromRules(
                orgId, repId);

            if (IsAllDestinationBranchesSet(destinationBranches))
                return brId;

            if (destinationBranches == null || destinationBranches.Count == 0)
                return GetDefaultDestinationBranchId(orgId, repId);

            string destinationBranchName = GetDestinationBranchNameFromList(
                sourceBranchInfo.Name, destinationBranches);

            if (sourceBranchInfo.Name == destinationBranchName)
                return sourceBranchInfo.Id;

            BranchInfo destinationBranchInfo = BranchSearch.ByName(
                orgId, repId, destinationBranchName, DataQueryFactory.Get());

            if (destinationBranchInfo == null)
                return -1L;

            return destinationBranchInfo.Id;
        }

        /// <summary>
        /// Throws REP_NOT_FOUND for an unknown repository; the rules list is returned as the
        /// service gives it and may be null.
        /// </summary>
        static List<string> GetDestinationBranchesFromRules(
            uint orgId,
            RepId repId)
        {
            RepositoryInfo repInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfo(orgId, repId);

            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repId);

            return StoreLockRulesService.Get()
                .GetRepositoryDestinationBranches(orgId, repInfo.Name);
        }

        /// <summary>
        /// Needs a non-empty list, which each caller checks first. The fallback is the first entry
        /// as given, captured before the list is sorted in place. The sorted list is walked from
        /// the end, so a later-sorted rule such as "/main/dev" is tested before "/main". The first
        /// rule for which IsInsidePathOrSamePath holds is returned.
        /// </summary>
        static string GetDestinationBranchNameFromList(
            string holderBranch,
            List<string> destinationBranches)
        {
            string result = destinationBranches[0];

            destinationBranches.Sort();

            for (int i = destinationBranches.Count - 1; i >= 0; i--)
            {
                if (MergePathOperations.IsInsidePathOrSamePath(
                    holderBranch, destinationBranches[i]))
                    return destinationBranches[i];
            }

            return result;
        }

        /// <summary>
        /// Only a list of exactly one "*" counts; ["*", "/main"] is treated as ordinary rules.
        /// </summary>
        static bool IsAllDestinationBranchesSet(List<string> branches)
        {
            if (branches == null || branches.Count != 1)
                return false;

            return branches[0].Equals("*");
        }

        /// <summary>
        /// Looks up the main branch through its internal guid.
        /// </summary>
        static long GetDefaultDestinationBranchId(uint orgId, RepId repId)
        {
            return DataQueryFactory.Get().GetObjectIdFromGuid(
                orgId, repId,
                InternalGuids.MainBranch,
                ObjectType.Branch);
        }

        /// <summary>
        /// Returns an empty name for an unknown branch, for use in the error message.
        /// </summary>
        static string GetBranchName(uint orgId, RepId repId, long brId, Guid trId)
        {
            BranchInfo brInfo = GetBranchInfo(orgId, repId, brId, trId);

            if (brInfo != null)
                return brInfo.Name;

            return string.Empty;
        }

        /// <summary>
        /// Returns null when the branch id is not found.
        /// </summary>
        static BranchInfo GetBranchInfo(
            uint orgId, RepId repId, long brId, Guid trId)
        {
            return DataQueryFactory.Get().GetBranchInfos(
                orgId, repId,
                new List<long>() { brId },
                trId)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Each element is read as a RevisionInfo; an empty list gives false.
        /// </summary>
        static bool HasAnyRevisionAsParent(IList revs, long parentRevId)
        {
            foreach (RevisionInfo revision in revs)
            {
                if (revision.ParentId == parentRevId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Queries revisions matching both the item id and the branch id, built as two predicates
        /// joined by one AND operator.
        /// </summary>
        static IList GetBranchRevisionsForItem(
            uint orgId, RepId repId, long itemId, long branchId)
        {
            var itemIdPred = new Predicate("=", itemId);
            itemIdPred.FieldType = EnumQueryAttributeType.RevisionItemId;

            var branchPred = new Predicate("=", branchId);
            branchPred.FieldType = EnumQueryAttributeType.RevisionBranch;

            var condition = new Condition();
            condition.Conditions.Add(itemIdPred);
            condition.Operators.Add("AND");
            condition.Conditions.Add(branchPred);

            var query = new Query();
            query.ObjectType = EnumQueryObjectType.Revision;
            query.Conditions = condition;

            return DataQueryFactory.Get().GetObjectsForRepositoryQuery(
                orgId, repId, query);
        }

        /// <summary>
        /// Used for the warnings when the rules' destination branch is replaced by the main branch.
        /// </summary>
        readonly static ILog mLog = LogManager.GetLogger("Lock");
    }
}
