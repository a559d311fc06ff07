/*
 * Checks in the result of a server-side merge-to, either on the destination branch or as a shelve
 * when CreateShelve is set. CheckInMergeTo builds the changed tree from the ancestor tree, the
 * destination tree and the conflicts, then builds the pending merge links from it. It then tries
 * to lock the checked-out files that the branch lock rules cover. The checkin runs a TryCheckIn
 * validation first and then the real checkin through the item handler service. Any locks taken are
 * released on every exit: moved onto the result tree after a normal checkin, and undone for
 * shelves or on an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Merge
{
    internal static class MergeToCheckinOperation
    {
        /// <summary>
        /// Returns CreatedChangesetId of the checkin result. The changed tree is built first
        /// because both the merge links and the lock computation read it. Locking happens before
        /// the checkin so the locked items can be matched against the new tree afterwards.
        /// </summary>
        internal static long CheckInMergeTo(
            uint orgId,
            MergeSource mergeSource,
            MergeResult mergeResult,
            TreeNode ancestorTree,
            TreeNode dstTree,
            string comment,
            Guid triggersGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            ChangedNode chgTree = BuildChangedTree(ancestorTree, dstTree, mergeResult.ResultConflicts, mergeSource.PreviousSolvedConflicts);
            SerializedPendingMergeLinks mergeLinks = BuildPendingMergeLink(
                orgId, mergeSource, mergeResult, ancestorTree, dstTree, chgTree);
            // Only read below when isItemsLocked is true, so a null left by an early false return
            // is never used.
            ExtendedLockRepItem[] lockedItems;
            // Locking sits outside the try block: if it throws, nothing is held yet and the
            // exception propagates without any unlock.
            bool isItemsLocked = Lock.TryLockItems(orgId, mergeSource.repInfo, mergeSource.dstBrId,
                chgTree, mergeSource.PreviousSolvedConflicts, trId, user, clientMachine, out lockedItems);

            try
            {
                CheckInResult checkInResult = CheckInMergeTo(
                    orgId,
                    mergeSource.repInfo.Id,
                    mergeSource.dstBrId,
                    mergeSource.dstCsetId,
                    comment,
                    chgTree,
                    mergeLinks,
                    mergeSource.mergeOptions,
                    triggersGuid,
                    trId,
                    user,
                    clientMachine);

                // No locks were taken (no lock rule, an excluded branch, or nothing lockable), so
                // there is nothing to release.
                if (!isItemsLocked)
                    return checkInResult.CreatedChangesetId;

                // For a shelve the locks are undone rather than moved onto new revisions of the
                // destination branch.
                if (MergeOptionsChecker.IsOptionSet(mergeSource.mergeOptions, MergeOptions.CreateShelve))
                {
                    Lock.UnlockItemsForUndo(
                        orgId,
                        mergeSource.repInfo.Id,
                        mergeSource.dstBrId,
                        lockedItems,
                        trId, user, clientMachine);

                    return checkInResult.CreatedChangesetId;
                }

                // Normal checkin: the locks are edited against checkInResult.Tree, so only locked
                // items found as leaves of the resulting tree are sent.
                Lock.UnlockItemsForCheckin(
                    orgId,
                    mergeSource.repInfo.Id,
                    mergeSource.dstBrId,
                    lockedItems,
                    checkInResult.Tree,
                    trId, user, clientMachine);

                return checkInResult.CreatedChangesetId;
            }
            catch
            {
                // Any failure after locking, including in the validation or the checkin itself,
                // undoes the locks and then rethrows the original exception unchanged.
                if (isItemsLocked)
                {
                    Lock.UnlockItemsForUndo(
                        orgId,
                        mergeSource.repInfo.Id,
                        mergeSource.dstBrId,
                        lockedItems,
                        trId, user, clientMachine);
                }

                throw;
            }
        }

        /**
         * TryCheckin Step is not done in server merges with shelves.
         * The source shelve has been already checked-in so there cannot be any conflicts.
         */
        private static CheckInResult CheckInMergeTo(
            uint orgId,
            RepId repId,
            long brId,
            long parentCset,
            string comment,
            ChangedNode chgTree,
            SerializedPendingMergeLinks mergeLinks,
            MergeOptions options,
            Guid triggersGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Resolved once and passed to both the validation and the checkin step.
            IServerItemHandler itemHandler = (IServerItemHandler)
                ServiceGarage.Get().FindExternalService("ItemHandler");

            // If validation throws, PerformCheckin is never reached and the caller's catch
            // releases the locks.
            TryCheckin(
                orgId,
                repId,
                brId,
                parentCset,
                comment,
                chgTree,
                mergeLinks,
                options,
                trId,
                user,
                clientMachine,
                itemHandler);

            return PerformCheckin(
                orgId,
                repId,
                brId,
                parentCset,
                comment,
                chgTree,
                mergeLinks,
                options,
                triggersGuid,
                trId,
                user,
                clientMachine,
                itemHandler);
        }

        private static void TryCheckin(
            uint orgId,
            RepId repId,
            long brId,
            long parentCset,
            string comment,
            ChangedNode chgTree,
            SerializedPendingMergeLinks mergeLinks,
            MergeOptions options,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler)
        {
            if (MergeOptionsChecker.IsOptionSet(options, MergeOptions.CreateShelve))
            {
                // Even for shelves an overlong comment is rejected here, before anything is
                // written.
                Datalayer.CheckCommentLimit(comment);
                return;
            }

            // The validation source carries the same parent changeset, merge links and comment
            // that PerformCheckin will use.
            var tryCheckinSource = new TryCheckinSource();
            tryCheckinSource.loadedChangesetId = parentCset;
            tryCheckinSource.pendingMergeLinks = mergeLinks;
            tryCheckinSource.comment = comment;
            var tryCheckinOptions = TryCheckinOptions.None;
            // The merge-needed check is skipped only when neither EnsureNoDstChanges nor
            // DontAllowMultipleHeads is set.
            if (CanSkipCheckMergeNeeded(options))
                tryCheckinOptions = TryCheckinOptions.SkipCheckMergeNeeded;

            itemHandler.TryCheckIn(orgId, repId, brId, chgTree, tryCheckinSource,
                tryCheckinOptions, trId, user, clientMachine);
        }

        private static CheckInResult PerformCheckin(
            uint orgId,
            RepId repId,
            long brId,
            long parentCset,
            string comment,
            ChangedNode chgTree,
            SerializedPendingMergeLinks mergeLinks,
            MergeOptions options,
            Guid triggersGuid,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler)
        {
            CheckinSource source = new CheckinSource();
            source.parentCset = parentCset;
            source.comment = comment;
            source.pendingMergeLinks = mergeLinks;

            // Shelve checkins target branch id -1 instead of the destination branch.
            if (MergeOptionsChecker.IsOptionSet(options, MergeOptions.CreateShelve))
                brId = -1;

            CheckinOptions checkinOptions = CheckinOptions.None;
            if (CanSkipCheckMergeNeeded(options))
                checkinOptions = CheckinOptions.SkipCheckMergeNeeded;

            // With SolveConflictsInServer the checkin goes through the IInternalServerHandler
            // interface of the same handler, the only path here that receives triggersGuid.
            if (MergeOptionsChecker.IsOptionSet(options, MergeOptions.SolveConflictsInServer))
            {
                IInternalServerHandler internalServerHandler = itemHandler as IInternalServerHandler;
                return internalServerHandler.InternalCheckInForServerMergeTo(
                    orgId, repId, brId, chgTree, source, checkinOptions, triggersGuid, trId, user, clientMachine);
            }

            // Regular path: passes a null SEID before trId and does not forward triggersGuid.
            return itemHandler.CheckIn(
                orgId, repId, brId, chgTree, source, checkinOptions, (SEID)null, trId, user, clientMachine);
        }

        /// <summary>
        /// True only when both options are unset; for example, options holding just
        /// DontAllowMultipleHeads give false, so the merge-needed check stays on.
        /// </summary>
        private static bool CanSkipCheckMergeNeeded(MergeOptions options)
        {
            return !MergeOptionsChecker.IsOptionSet(options, MergeOptions.EnsureNoDstChanges)
            && !MergeOptionsChecker.IsOptionSet(options, MergeOptions.DontAllowMultipleHeads);
        }

        private static SerializedPendingMergeLinks BuildPendingMergeLink(
            uint orgId,
            MergeSource mergeSource,
            MergeResult mergeResult,
            TreeNode ancestorTree,
            TreeNode dstTree,
            ChangedNode chgTree)
        {
            if (mergeSource.srcCsetId < -1)
            {
                // src changeset is not real ==> because is a promoted shelve (changeset < -1)
                return BuildApplyShelvePendingMergeLink(
                    orgId,
                    mergeSource,
                    mergeResult,
                    chgTree);
            }

            // A srcCsetId of -1 or higher takes the standard path, which computes the revision
            // merges from the trees.
            return BuildStandardMergePendingMergeLink(mergeSource, mergeResult,
                ancestorTree, dstTree, chgTree);
        }

        private static SerializedPendingMergeLinks BuildStandardMergePendingMergeLink(
            MergeSource mergeSource,
            MergeResult mergeResult,
            TreeNode ancestorTree,
            TreeNode dstTree,
            ChangedNode chgTree)
        {
            // One link from the ancestor to the source changeset; its revision merges come from
            // the result and solved conflicts, the changed tree, the ancestor and destination
            // trees, and a restorer over the destination tree for previously deleted items.
            PendingMergeLink pendingLink = new PendingMergeLink(
                mergeSource.ancestorCsetId,
                mergeSource.srcCsetId,
                MergeTypeTranslator.GetMergeType(mergeSource),
                MergeToRevisionMergeCalculator.GetRevisionMerges(
                    mergeResult.ResultConflicts,
                    mergeSource.PreviousSolvedConflicts,
                    MergeToChangedChecker.Build(chgTree),
                    new MergeToRevisionTreeProvider(ancestorTree, dstTree),
                    new DeletedTreeRestorer(dstTree)));

            // A standard merge always yields exactly one link.
            return new SerializedPendingMergeLinks(new PendingMergeLink[] { pendingLink });
        }

        private static ChangedNode BuildChangedTree(
            TreeNode ancestorTree,
            TreeNode dstTree,
            MergeTreeResult resultConflicts,
            MergeConflictArray solvedConflicts)
        {
            return MergeToTreeBuilder.BuildChangedTree(ancestorTree, dstTree,
                resultConflicts, solvedConflicts);
        }

        /**
         * In shelve operations not need to calculate the RevisionMerges,
         * because the MergeLink is linked with the original Merge that was used in the
         * shelve operation.
         */
        private static SerializedPendingMergeLinks BuildApplyShelvePendingMergeLink(
            uint orgId,
            MergeSource mergeSource,
            MergeResult mergeResult,
            ChangedNode chgTree)
        {
            IList pendingMergeLinks = null;

            // Links of the original merge are copied only while its traceability holds; otherwise
            // pendingMergeLinks stays null.
            if (IsOriginalMergeTraceabilityValid(mergeSource, mergeResult.AncestorCsetIds))
                pendingMergeLinks = FindMergeLinksToShelve(
                    orgId,
                    mergeSource.repInfo.Id,
                    mergeSource.srcCsetId);

            // Null here means the checkin carries no pending merge links at all.
            if (pendingMergeLinks == null || pendingMergeLinks.Count == 0)
                return null;

            List<PendingMergeLink> pendingMergeLinkList = new List<PendingMergeLink>(pendingMergeLinks.Count);
            foreach (MergeLinkRealizationInfo linkInfo in pendingMergeLinks)
            {
                // Links named interval are left out; every other stored link becomes one pending
                // link.
                if (linkInfo.LinkName == "interval")
                    continue;

                // The base is -1 when the stored link has no base object, and the per-item changes
                // are loaded from the data layer by the link's id.
                pendingMergeLinkList.Add(new PendingMergeLink(
                    linkInfo.BaseObject == null ? -1 : ((ChangesetInfo)linkInfo.BaseObject).ChangesetId,
                    ((ChangesetInfo)linkInfo.SourceObject).ChangesetId,
                    GetMergeTypeFromName(linkInfo.LinkName),
                    DataQueryFactory.Get().GetMergeLinkChanges(orgId,
                        mergeSource.repInfo.Id,
                        linkInfo.Id)));
            }

            return new SerializedPendingMergeLinks(pendingMergeLinkList.ToArray());
        }

        private static bool IsOriginalMergeTraceabilityValid(
            MergeSource mergeSource, long[] ancestorCsetIds)
        {
            // Needs exactly one ancestor, a non-subtractive merge, and that ancestor equal to the
            // destination changeset. Example: ancestors [120] with dstCsetId 120 gives true; [120]
            // with dstCsetId 125, or [118, 120], gives false.
            if (ancestorCsetIds.Length != 1)
                return false;

            if (MergeOptionsChecker.IsSubstractive(mergeSource.mergeOptions))
                return false;

            return ancestorCsetIds[0] == mergeSource.dstCsetId;
        }

        private static IList FindMergeLinksToShelve(uint orgId, RepId repId, long srcCsetId)
        {
            // Selects merge objects whose destination changeset equals srcCsetId, the source of
            // this merge-to.
            Predicate pred = new Predicate("=", srcCsetId);
            pred.FieldType = EnumQueryAttributeType.MergeDstChangeset;

            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Merge;
            query.Conditions = pred;

            return DataQueryFactory.Get().GetObjectsForRepositoryQuery(
                orgId, repId, query);
        }

        private static MergeType GetMergeTypeFromName(string linkName)
        {
            // An unknown link name throws NotSupportedException; this runs before locking, so no
            // lock is held when it does.
            if (!MergeLinkNames.TryGetMergeType(linkName, out MergeType mergeType))
                throw new NotSupportedException("Not supported merge type " + linkName);

            return mergeType;
        }

        /// <summary>
        /// Locks the files a merge-to will check in according to the repository lock rule, and
        /// later either moves those locks onto the new revisions or undoes them.
        /// </summary>
        internal static class Lock
        {
            /// <summary>
            /// Returns true only after LockExtendedItems has been called; false means nothing was
            /// locked. Throws BR_NOT_FOUND when the branch id does not resolve.
            /// </summary>
            internal static bool TryLockItems(uint orgId,
                RepositoryInfo repInfo,
                long brId,
                ChangedNode changedTree,
                IList solvedConflicts,
                Guid trId,
                SEID user,
                string clientMachine,
                out ExtendedLockRepItem[] lockedItems)
            {
                lockedItems = null;

                var handler = ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");

                LockRule lockRule = handler.GetLockRule(orgId, repInfo.Name, trId, user, clientMachine);
                // No lock rule for the repository means no locking for this merge.
                if (lockRule == null)
                    return false;

                BranchInfo branchInfo = DataQueryFactory.Get().GetBranchInfos(orgId,
                    repInfo.Id, new List<long>() { brId }, trId).FirstOrDefault();

                if (branchInfo == null)
                {
                    throw new CmException("BR_NOT_FOUND", brId);
                }

                // Branches excluded by the lock rule are never locked.
                if (Common.Lock.LockExcludeBranches.IsExcludedBranchName(branchInfo.Name, lockRule))
                    return false;

                // Both maps are keyed by item id and supply the revision ids stored with each
                // lock.
                var promotedShelves = GetLoadedItemsCacheForPromotedShelve(solvedConflicts);
                var srcRevFileConflicts = GetSourceRevisionFromFileConflicts(solvedConflicts);

                lockedItems = BuildLockRepItems(
                    changedTree, lockRule.Rules, promotedShelves, srcRevFileConflicts);
                // Here lockedItems holds an empty array rather than null.
                if (lockedItems.Length == 0)
                    return false;

                ExtendedLockRepSource src = new ExtendedLockRepSource();
                src.BranchId = brId;
                // The lock is recorded under the fixed workspace name merge-to with an empty
                // workspace guid.
                src.WorkspaceName = "merge-to";
                src.WorkspaceGuid = System.Guid.Empty;
                src.LockItems = lockedItems;

                handler.LockExtendedItems(orgId, repInfo.Id, src, LockOptions.FileConflict,
                    trId, user, clientMachine);

                return true;
            }

            internal static void UnlockItemsForCheckin(
                uint orgId,
                RepId repId,
                long brId,
                ExtendedLockRepItem[] lockedItems,
                TreeNode tree,
                Guid trId,
                SEID user,
                string clientMachine)
            {
                // Only items that are both locked and present as leaves of the result tree are
                // sent; locked items missing from the tree are not.
                LockRepItem[] items = BuildLockRepItemForCheckin(lockedItems, tree);

                var handler = ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");
                handler.EditLockedItems(orgId, repId, brId, items,
                    Guid.Empty, EditLockType.Checkin, trId, user, clientMachine);
            }

            internal static void UnlockItemsForUndo(
                uint orgId, RepId repId, long brId, ExtendedLockRepItem[] lockedItems,
                Guid trId, SEID user, string clientMachine)
            {
                // Every locked item is sent back by item id and path, whatever the result tree
                // holds.
                LockRepItem[] items = lockedItems.Select(l => new LockRepItem(
                    l.ItemId, l.CmPath)).ToArray();

                var handler = ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");
                handler.EditLockedItems(orgId, repId, brId, items,
                    Guid.Empty, EditLockType.Undo, trId, user, clientMachine);
            }

            private static LockRepItem[] BuildLockRepItemForCheckin(
                ExtendedLockRepItem[] lockedItems, TreeNode tree)
            {
                List<LockRepItem> lockRepItems = new List<LockRepItem>();

                // A null or childless result tree yields an empty array.
                if (tree == null || !tree.HasChildren)
                    return lockRepItems.ToArray();

                // Maps item id to the path recorded at lock time; ToDictionary throws on a
                // repeated item id.
                Dictionary<long, string> lockItemsMap = lockedItems.ToDictionary(l => l.ItemId, l => l.CmPath);

                // Depth-first walk with an explicit stack: nodes with children are descended into,
                // and only leaves are matched against the locked items.
                Stack<TreeNode> nodesToCheck = new Stack<TreeNode>();
                nodesToCheck.Push(tree);
                while (nodesToCheck.Count > 0)
                {
                    TreeNode currentNode = nodesToCheck.Pop();

                    foreach (TreeNode child in currentNode.Children)
                    {
                        if (child.HasChildren)
                        {
                            nodesToCheck.Push(child);
                            continue;
                        }

                        if (child.RevInfo == null)
                            continue;

                        if (!lockItemsMap.TryGetValue(child.RevInfo.ItemId, out string cmPath))
                            continue;

                        // Pairs the leaf's new revision info with the path recorded at lock time.
                        lockRepItems.Add(new LockRepItem(child.RevInfo, cmPath));
                    }
                }

                return lockRepItems.ToArray();
            }

            private static ExtendedLockRepItem[] BuildLockRepItems(
                ChangedNode changedTree, string lockRules,
                Dictionary<long, long> promotedShelves,
                Dictionary<long, long> srcRevFileConflicts)
            {
                List<ExtendedLockRepItem> lockRepItems = new List<ExtendedLockRepItem>();
                // A null or childless changed tree means there is nothing to lock.
                if (changedTree == null || !changedTree.HasChildren)
                    return lockRepItems.ToArray();

                // Maps each visited node's item id to its parent for GetPathFromNode. A directory
                // is cached when pushed, before any of its children are popped, so the whole
                // parent chain exists when a leaf's path is built.
                var parentsCache = new Dictionary<long, ChangedNode>();
                Common.Lock.LockedFilesFilter branchLockFilter = new Common.Lock.LockedFilesFilter(lockRules);
                Stack<ChangedNode> nodesToCheck = new Stack<ChangedNode>();

                nodesToCheck.Push(changedTree);
                while (nodesToCheck.Count > 0)
                {
                    ChangedNode currentNode = nodesToCheck.Pop();
                    foreach (ChangedNode child in currentNode.Children)
                    {
                        if (child.HasChildren)
                        {
                            parentsCache.Add(child.RevInfo.ItemId, currentNode);
                            nodesToCheck.Push(child);
                            continue;
                        }

                        // Only checked-out, non-added file leaves are candidates; directories,
                        // added items and nodes without revision info are skipped.
                        if (!child.CheckedOut || child.Added || child.RevInfo == null
                            || child.RevInfo.Type == EnumRevisionType.enDirectory)
                            continue;

                        // The leaf's own parent is cached as well, because GetPathFromNode starts
                        // its walk from the leaf.
                        parentsCache.Add(child.RevInfo.ItemId, currentNode);

                        string cmPath = GetPathFromNode(child, parentsCache);
                        // The branch lock rules are applied to the rebuilt path.
                        if (!branchLockFilter.IsLockable(cmPath))
                            continue;

                        // Uses the revision from the promoted-shelve map when the item is in it,
                        // otherwise the node's own revision id.
                        if (!promotedShelves.TryGetValue(child.RevInfo.ItemId, out long promotedRevId))
                            promotedRevId = child.RevInfo.Id;

                        // -1 marks a file with no solved file conflict from the source side.
                        if (!srcRevFileConflicts.TryGetValue(child.RevInfo.ItemId, out long conflictRevId))
                            conflictRevId = -1;

                        lockRepItems.Add(new ExtendedLockRepItem(child.RevInfo.ItemId, promotedRevId,
                            conflictRevId, cmPath));
                    }
                }

                return lockRepItems.ToArray();
            }

            /// <summary>
            /// Maps item id to destination revision id for intermediate file conflicts that did not
            /// keep the destination revision, are copied files of a promoted shelve, and changed on
            /// the source side. Dictionary.Add throws if two such conflicts share an item id.
            /// </summary>
            private static Dictionary<long, long> GetLoadedItemsCacheForPromotedShelve(IList solvedConflicts)
            {
                Dictionary<long, long> promotedShelves = new Dictionary<long, long>();

                foreach (MergeConflict conflict in solvedConflicts)
                {
                    if (!(conflict is IntermediateFileConflict fileConflict))
                        continue;

                    // A result equal to the destination revision means the destination was kept,
                    // so it is left out.
                    if (fileConflict.ResultRevision.Id == fileConflict.Dst.RevInfo.Id)
                        continue;

                    if (!ShelveCopiedChecker.IsPromotedShelveCopiedFile(fileConflict))
                        continue;

                    // Conflicts whose source side is unchanged are skipped.
                    if (fileConflict.Src.Status == Difference.DiffNodeStatus.Unchanged)
                        continue;

                    promotedShelves.Add(
                        fileConflict.Dst.RevInfo.ItemId,
                        fileConflict.Dst.RevInfo.Id);
                }

                return promotedShelves;
            }

            /**
             * In merge to operations, previously solved conflicts have the chosen resolution.
             * Therefore if it's a FileConflict means that right from the beginning there was
             * a modification and not a deletion.
             * That means that it's the src revision that generated the Conflict and not
             * the src revision chosen in the UI as the merge result
             *
             * Therefore: It's important to return a dictionary of src conflict revs,
             * not the source as the resolution revs.
             */
            private static Dictionary<long, long> GetSourceRevisionFromFileConflicts(IList solvedConflicts)
            {
                Dictionary<long, long> itemRevIds = new Dictionary<long, long>();

                foreach (MergeConflict conflict in solvedConflicts)
                {
                    if (!(conflict is FileConflict fileConflict))
                        continue;

                    if (fileConflict.Src.Status == Difference.DiffNodeStatus.Unchanged)
                        continue;

                    // Keyed by the destination item id and valued with the source revision id; a
                    // repeated item id makes Add throw.
                    itemRevIds.Add(
                        fileConflict.Dst.RevInfo.ItemId,
                        fileConflict.Src.RevInfo.Id);
                }

                return itemRevIds;
            }

            /// <summary>
            /// Prepends parent names from parentsCache until a parent is missing or has an empty
            /// name. Example: leaf a.cs under src, under a node with an empty name: /a.cs, then
            /// /src/a.cs, then /src/a.cs is returned.
            /// </summary>
            private static string GetPathFromNode(
                ChangedNode node, Dictionary<long, ChangedNode> parentsCache)
            {
                string cmPath = "/" + node.Name;

                while (node != null)
                {
                    // When the lookup fails, the || short-circuits, so node (now null) is never
                    // dereferenced for its name.
                    if (!parentsCache.TryGetValue(node.RevInfo.ItemId, out node) ||
                        string.IsNullOrEmpty(node.Name))
                    {
                        return cmPath;
                    }

                    cmPath = "/" + node.Name + cmPath;
                }

                return cmPath;
            }
        }
    }
}
