/*
 * Writes a checkin inside a repository transaction. The first Run records a changeset that points
 * at an existing root directory revision. The second Run first diffs a changed tree against the
 * parent changeset's server tree, writing items, revisions, child links and move realizations, and
 * only then records the changeset. Both Run methods take locks, check that the parent changeset
 * exists and check how the parent connects to the branch head. That check may add a merge link
 * from the old head and decides whether the head moves. After it, each Run registers the explicit
 * transaction, creates the changeset, optionally updates the branch head and writes merge links,
 * in that order. Branch id -1 marks a shelve, which gets a negative number, never moves a head
 * and, in the tree-based Run, skips locking and post-checkin work; each step's timing is
 * accumulated in the shared mPerformance counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Common.Tree;
using Codice.CM.Server.UnityProject;
using Codice.CM.Server.Settings;
using Codice.LogWrapper;
using Codice.Utils;


namespace Codice.CM.Server.Checkin
{
    internal static class CheckinOperation
    {
        /// <summary>
        /// Checks in a changeset that reuses an existing tree, so no items or revisions are written
        /// and merge links get no revision merges, because newRevs is passed as null. The root
        /// revision is validated before any lock is taken, so a missing revision or a non-directory
        /// root fails early. A newCsetId other than -1 is used as given and flagged to
        /// CreateChangeset as a hardcoded id.
        /// </summary>
        internal static CheckinTreeResult Run(
            uint orgId,
            RepId repId,
            long branchId, //-1 for shelves
            long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user)
        {
            ValidateRootRevision(orgId, repId, rootRevId);

            // A null wrapper stays null, and LockParents and CreateMergeLinks both treat null as
            // "no merges".
            PendingMergeLink[] pendingMergeLinks =
                ciSource.pendingMergeLinks == null ? null : ciSource.pendingMergeLinks.Data;

            LockParents(orgId, repId, branchId, ciSource.parentCset, pendingMergeLinks, trId);

            ValidateLoadedChangeset(orgId, repId, ciSource.parentCset);

            bool bNeedUpdateLastChangeset;
            // The array is reassigned because the connectivity check may return a new array with
            // an extra link from the old branch head, and it is that array whose links get
            // written.
            pendingMergeLinks =
                    ValidateNewHeadConnectivity(orgId, repId, branchId, ciSource.parentCset,
                        pendingMergeLinks, options, trId, out bNeedUpdateLastChangeset);

            // The transaction gets its configured timeout only after the locks and all checks
            // above have passed.
            Datalayer.RegisterExplicitTransaction(orgId, repId, trId,
                ServerConf.Get().GetTransactionTimeout());

            CheckinTreeResult result = new CheckinTreeResult();

            // -1 means "allocate one": a branch gets the next changeset number and a shelve
            // (branch -1) gets the next negative shelve number.
            result.CreatedChangesetId = ciSource.newCsetId != -1 ?
                ciSource.newCsetId : GetNewChangesetId(orgId, repId, IsShelve(branchId));

            Guid csetGuid = ValidateChangesetGuidToWrite(orgId, repId, ciSource.newCsetGuid);

            DateTime checkinTimeStamp = GetCheckinTimeStamp(ciSource.utcTimeTicks);

            long csObjId = CreateChangeset(
                orgId, repId,
                branchId, ciSource.parentCset,
                result.CreatedChangesetId, rootRevId,
                csetGuid, ciSource.comment, checkinTimeStamp,
                ciSource.newCsetId != -1, author, trId, user);

            // The flag comes from ValidateNewHeadConnectivity: it is false for shelves and for
            // unconnected parents accepted with SkipCheckMergeNeeded.
            if (bNeedUpdateLastChangeset)
                UpdateLastChangesetForBranch(
                    orgId, repId, branchId, result.CreatedChangesetId, trId);

            CreateMergeLinks(
                orgId, repId, csObjId, result.CreatedChangesetId,
                pendingMergeLinks, null, null, checkinTimeStamp, author, trId, user);

            mLogCI.InfoFormat(
                "Created a new changeset cs:{0} from the rootRevId {1}",
                result.CreatedChangesetId, rootRevId);

            return result;
        }

        /// <summary>
        /// Checks in a changed tree against the parent changeset. The finally block runs on success
        /// and on failure alike: for non-shelves it hands the transaction over as pending to
        /// finish, and it may schedule workspace retention. A null changedTree skips loading the
        /// server tree, and the root revision is then copied from the parent changeset.
        /// </summary>
        internal static CheckinTreeResult Run(
            uint orgId,
            RepId repId,
            long branchId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            bool bCalculateDeletedFiles,
            bool bUseLegacyHashingAlgorithm,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine,
            StoreOrganizationSettings storeOrganizationSettings)
        {
            bool isShelve = IsShelve(branchId);

            try
            {
                PendingMergeLink[] pendingMergeLinks =
                    ciSource.pendingMergeLinks == null ? null : ciSource.pendingMergeLinks.Data;

                // Shelves take no locks on the parent changeset, the branch or the merge sources.
                if (!isShelve)
                    LockParents(orgId, repId, branchId, ciSource.parentCset, pendingMergeLinks, trId);

                ValidateLoadedChangeset(orgId, repId, ciSource.parentCset);

                Guid csetGuid = ValidateChangesetGuidToWrite(orgId, repId, ciSource.newCsetGuid);

                bool bNeedUpdateLastChangeset;

                pendingMergeLinks =
                    ValidateNewHeadConnectivity(orgId, repId, branchId, ciSource.parentCset,
                        pendingMergeLinks, options, trId, out bNeedUpdateLastChangeset);

                Datalayer.RegisterExplicitTransaction(orgId, repId, trId,
                    ServerConf.Get().GetTransactionTimeout());

                // The server tree is only needed as the base that the changed tree is merged
                // against.
                TreeNode serverTree = changedTree == null ?
                    null : GetServerTree(orgId, repId, ciSource.parentCset, trId);

                DateTime checkinTimeStamp = GetCheckinTimeStamp(ciSource.utcTimeTicks);

                long rootRevId;
                // Allocates the changeset number if needed, writes the tree's objects and outputs
                // the root revision id that the changeset record points at.
                CheckinTreeResult result = CheckinChanges(orgId, repId, branchId,
                    ciSource.parentCset, ciSource.newCsetId, checkinTimeStamp,
                    author, changedTree, serverTree, bCalculateDeletedFiles,
                    bUseLegacyHashingAlgorithm, trId, user, out rootRevId);

                CmAssert.CheckNull(result, "CheckIn result can't be null");

                long csObjId = CreateChangeset(
                    orgId, repId, branchId, ciSource.parentCset,
                    result.CreatedChangesetId, rootRevId,
                    csetGuid, ciSource.comment, checkinTimeStamp,
                    ciSource.newCsetId != -1, author, trId, user);

                // A shelve stops after its merge links: no branch head update, merge request
                // processing, tree caching, Unity settings or workbench gate update.
                if (isShelve)
                {
                    CreateMergeLinks(orgId, repId,
                                     csObjId,
                                     result.CreatedChangesetId,
                                     pendingMergeLinks,
                                     result.RevisionInfos,
                                     result.ResultTree,
                                     checkinTimeStamp,
                                     author, trId, user);

                    return result;
                }

                if (bNeedUpdateLastChangeset)
                    UpdateLastChangesetForBranch(orgId, repId, branchId,
                        result.CreatedChangesetId, trId);

                CreateMergeLinks(orgId, repId,
                                 csObjId,
                                 result.CreatedChangesetId,
                                 pendingMergeLinks,
                                 result.RevisionInfos,
                                 result.ResultTree,
                                 checkinTimeStamp,
                                 author, trId, user);

                // Runs after the merge links exist and after the head update, so it sees the new
                // changeset as the branch head.
                ProcessMergeRequestsAfterMerge.IfNeeded(orgId, repId, branchId,
                    result.CreatedChangesetId, pendingMergeLinks, trId, user, clientMachine,
                    storeOrganizationSettings);

                // The returned full tree feeds the Unity settings update. It is null when there
                // was no result tree or when building the tree failed, because that failure is
                // logged rather than thrown.
                TreeNode fullCreatedTree = CacheCiTreeResult(
                    orgId, repId, result.ResultTree, changedTree,
                    result.CreatedChangesetId, serverTree);

                // author ?? user credits the change to the requesting user when no explicit author
                // was supplied.
                UnityProjectSettings.UpateUnityProjectSettingsFromCheckin(
                    orgId, repId, branchId, changedTree,
                    fullCreatedTree, author ?? user, trId, user);

                // The workbench gate is updated only when workbenches are enabled and this
                // repository is of type Workbench.
                if (ServerConf.Get().AreWorkbenchesEnabled() &&
                    RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId) == RepositoryType.Workbench)
                {
                    WorkbenchCheckinGateAttribute.UpdateAfterCheckin(orgId, repId, branchId, trId);
                }

                return result;
            }
            finally
            {
                if (!isShelve)
                {
                    Datalayer.RegisterTransactionPendingToFinish(trId);

                    if (IsWorkspaceRetentionNeeded(orgId, repId, trId))
                        WorkspaceStoreFactory.Get().ScheduleWorkspaceRetention(orgId, repId);
                }
            }
        }

        /// <summary>
        /// Moves the branch head to the given changeset and records the elapsed time as one item.
        /// </summary>
        internal static void UpdateLastChangesetForBranch(
            uint orgId,  RepId repId, long brId, long changeset, Guid trId)
        {
            long ini = Environment.TickCount;

            ChangesetManager.UpdateLastChangesetForBranch(orgId, repId, brId, changeset, trId);

            LogCiPerf(repId, "UpdateLastChangesetForBranch", 1, ini, ref mPerformance.mUpdateLastChangesetForBranchTime);
        }

        /// <summary>
        /// Locks the parent changeset, then the branch, then each merge source changeset, all under
        /// the same transaction. A source id that appears in several links is locked once per link.
        /// </summary>
        static void LockParents(
            uint orgId, RepId repId, long branchId, long parenCset,
            PendingMergeLink[] pendingMergeLinks,
            Guid trId)
        {
            ChangesetManager.LockChangeset(orgId, repId, parenCset, false, trId);

            TransactionManager.Get().Locker.LockBranch(orgId, repId, branchId, true, trId);

            if (pendingMergeLinks == null || pendingMergeLinks.Length == 0)
                return;

            foreach (PendingMergeLink pendingMergeLink in pendingMergeLinks)
            {
                ChangesetManager.LockChangeset(orgId, repId, pendingMergeLink.SourceChangesetId, false, trId);
            }
        }

        /// <summary>
        /// Elapsed milliseconds are the difference of two Environment.TickCount readings: with ini
        /// 1000 and a current reading of 1250, 250 ms is logged in padded columns and added to the
        /// counter passed by ref.
        /// </summary>
        internal static void LogCiPerf(RepId repId, string msg, int items, long ini, ref long val)
        {
            long speed = Environment.TickCount - ini;

            mLogCI.InfoFormat("{0,-30}:\t{1,5} objects\t{2,5} ms\t(repId:{3})",
                msg, items, speed, repId);

            mPerformance.Increment(speed, ref val);
        }

        /// <summary>
        /// Allocates a changeset number when newCsetId is -1. With a changed tree, it writes all
        /// new objects and takes the root revision id from the result tree's root. Without one, it
        /// reuses the parent changeset's root revision and returns a result that carries only the
        /// changeset number.
        /// </summary>
        static CheckinTreeResult CheckinChanges(
            uint orgId, RepId repId, long branchId, long parentCsetId,
            long newCsetId, DateTime timeStamp, SEID author,
            ChangedNode changedTree, TreeNode serverTree,
            bool bCalculateDeletedFiles, bool useLegacyHashingAlgorithm, Guid trId, SEID user,
            out long rootRevId)
        {
            long ini = Environment.TickCount;

            if (newCsetId == -1)
            {
                newCsetId = GetNewChangesetId(orgId, repId, IsShelve(branchId));
            }

            LogCiPerf(repId, "CheckinChangesBoundaryStaff", 1, ini, ref mPerformance.mCheckinChangesBoundaryStaff);

            CheckinTreeResult result;

            if (changedTree != null)
            {
                try
                {
                    // The import author is created before any tree objects are written for the
                    // resolved owner.
                    CreateImportAuthor.ForRepId(
                        orgId, repId, user, author);

                    result = ProcessChanges(
                        orgId, repId, branchId, newCsetId, timeStamp, author ?? user,
                        changedTree, serverTree,
                        bCalculateDeletedFiles,
                        useLegacyHashingAlgorithm,
                        trId);
                }
                catch (Exception ex)
                {
                    // Both trees are dumped at debug level to help diagnose the failure. The bare
                    // throw then rethrows the exception with its original stack trace.
                    mLogCI.ErrorFormat("Checkin changes cannot be processed. Error:{0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);

                    mLogCI.Debug("Changed tree:");

                    LogChangedTree.Log(changedTree, mLogCI);

                    mLogCI.Debug("Server tree:");

                    LogServerTree.Log(serverTree, mLogCI);

                    throw;
                }

                rootRevId = result.ResultTree.RevInfo.Id;

                return result;
            }

            // The timer is restarted so that this path's parent lookup is timed separately from
            // the id allocation above.
            ini = Environment.TickCount;

            ChangesetInfo parentChangesetInfo =
                DataQueryFactory.Get().FindChangesetByNumber(orgId, repId, parentCsetId, trId);

            rootRevId = parentChangesetInfo.RootRevId;

            result = new CheckinTreeResult();
            result.CreatedChangesetId = newCsetId;

            LogCiPerf(repId, "CheckinChangesBoundaryStaff", 1, ini, ref mPerformance.mCheckinChangesBoundaryStaff);

            return result;
        }

        internal static string GetCreatedChangesets(
            uint orgId, RepId repId, long branchId, long changesetId)
        {
            string repName = RepositoryQueryFactory.Get().GetRepositoryInfo(
                orgId, repId).Name;

            string repLocation = string.Format("rep:{0}@repserver:{1}",
                repName, ServerSettings.Get().GetFullServerForOrganization(orgId));

            if (IsShelve(branchId))
            {
                return string.Format("sh:{0}@{1}",
                    Math.Abs(changesetId), repLocation);
            }

            return string.Format("cs:{0}@br:{1}@{2}",
                changesetId,
                ResolveBranchName.GetBranchName(orgId, repId, branchId),
                repLocation);
        }

        /// <summary>
        /// Diffs the changed tree against the server tree, then writes the result in order: items,
        /// then revisions, then a check of their data, then child links, then move realizations.
        /// Revisions reference items and child links reference both, which is why that order is
        /// kept. The finally call runs even when a write fails or a shelve returns early.
        /// </summary>
        static CheckinTreeResult ProcessChanges(
            uint orgId, RepId repId, long branchId, long newCsetId,
            DateTime timeStamp, SEID owner, ChangedNode changedTree, TreeNode serverTree,
            bool bCalculateDeletedFiles, bool useLegacyHashingAlgorithm, Guid trId)
        {
            long ini = Environment.TickCount;

            CheckinTreeWalker treeStep = new CheckinTreeWalker(
                repId, branchId, newCsetId, owner, timeStamp);

            // With legacy hashing, FIPS-compliant servers use SHA-1 and the rest use MD5.
            // Otherwise, the repository's configured algorithm is used.
            HashAlgorithmType hashingAlgorithm = useLegacyHashingAlgorithm ?
                ServerConf.Get().IsFIPSCompliant() ? HashAlgorithmType.Sha1 : HashAlgorithmType.Md5
                : GetRepositoryHashingAlgorithm.Get(orgId, repId);

            CheckinTreeResult result = treeStep.ProcessChanges(
                orgId, changedTree, serverTree, hashingAlgorithm,
                bCalculateDeletedFiles, trId);

            LogCiPerf(repId, "Process changes", 1, ini, ref mPerformance.mProcessChangesTime);

            // The walker's result has no changeset number of its own, so it is set here for the
            // callers.
            result.CreatedChangesetId = newCsetId;

            try
            {
                CreateItems(orgId, repId, result.ItemInfos, trId);

                CreateRevisions(orgId, repId, result.RevisionInfos, trId);

                // Runs after the revisions are written, so a revision whose data is missing aborts
                // the checkin with CI_MISSING_REVISION_DATA before child links or move
                // realizations are saved.
                ValidateRevisionsData(orgId, repId, newCsetId, result.RevisionInfos);

                CreateChildrenItems(
                   orgId, repId, result.ChildrenItems, trId);

                // Shelves record no move realizations.
                if (IsShelve(branchId))
                    return result;

                CreateMoveRealizations(
                    orgId, repId, result.MoveRealizations,
                    timeStamp, owner, trId);
            }
            finally
            {
                DataQueryFactory.Get().MakePersistentRepositoryObjectIdAfterBulkOperation(orgId, repId);
            }

            return result;
        }

        /// <summary>
        /// Returns the changeset's object id, which differs from the changeset number.
        /// CreateMergeLinks uses this object id to attach the links.
        /// </summary>
        static long CreateChangeset(
            uint orgId, RepId repId, long branchId, long parentCset, long changeset, long rootRevId,
            Guid csetGuid, string comment, DateTime timeStamp, bool bHardcodedCsetId,
            SEID author, Guid trId, SEID user)
        {
            long ini = Environment.TickCount;

            long csObjId = ChangesetManager.CreateChangeset(
                orgId, repId, branchId, parentCset, rootRevId, comment, changeset, timeStamp,
                csetGuid, bHardcodedCsetId, author, trId, user);

            LogCiPerf(repId, "CreateChangeset", 1, ini, ref mPerformance.mCreateChangeset);

            return csObjId;
        }

        /// <summary>
        /// Writes the new revisions through the security layer's object creator and logs the
        /// revision count with the elapsed time.
        /// </summary>
        static void CreateRevisions(
            uint orgId, RepId repId, List<RevisionInfo> newRevInfos, Guid trId)
        {
            long ini = Environment.TickCount;

            SecurityManager.SecurityFactory.GetObjectCreator().CreateRevisions(
                orgId, repId, newRevInfos, trId);

            LogCiPerf(repId, "CreateRevisions", newRevInfos.Count, ini, ref mPerformance.mCreateRevisionsTime);
        }

        /// <summary>
        /// Writes the new items through the security layer's object creator and logs the item count
        /// with the elapsed time.
        /// </summary>
        static void CreateItems(
            uint orgId, RepId repId, List<ItemInfo> newItemInfos, Guid trId)
        {
            long ini = Environment.TickCount;

            SecurityManager.SecurityFactory.GetObjectCreator().CreateItems(
                orgId, repId, newItemInfos, trId);

            LogCiPerf(repId, "CreateItems", newItemInfos.Count, ini, ref mPerformance.mCreateItemsTime);
        }

        /// <summary>
        /// Saves the parent/child relations to the block store rather than through the object
        /// creator.
        /// </summary>
        static void CreateChildrenItems(
           uint orgId, RepId repId, List<ChildItem> newChildrenItems, Guid trId)
        {
            long ini = Environment.TickCount;

            DataStoreFactory.GetBlockStore().SaveChildItems(
                orgId, repId, newChildrenItems, null);

            LogCiPerf(repId, "CreateChildrenItems", newChildrenItems.Count, ini,
                ref mPerformance.mCreateChildrenItemsTime);
        }

        /// <summary>
        /// A move without a source directory revision aborts the whole checkin after logging the
        /// item id. A move without a destination directory revision is recorded with -1 as its
        /// destination.
        /// </summary>
        static void CreateMoveRealizations(
            uint orgId, RepId repId, List<MoveRealizationInfo> moveReals,
            DateTime timeStamp, SEID author, Guid trId)
        {
            long ini = Environment.TickCount;

            foreach(MoveRealizationInfo moveRealInfo in moveReals)
            {
                if(moveRealInfo.SrcDirRev == null)
                {
                    mLogCI.ErrorFormat("Invalid move realization for itemId {0}.", moveRealInfo.ItemId);

                    throw new Exception("Checkin cannot be done because some local changes cannot be processed. " +
                        "Please try the operation again and if the problem persists contact helpdesk@vendor.example.");
                }

                SecurityManager.SecurityFactory.GetObjectCreator().CreateMoveRealization(
                     orgId, repId,
                     moveRealInfo.ItemId,
                     moveRealInfo.SrcCmPath, moveRealInfo.SrcDirRev.Id,
                     moveRealInfo.DstCmPath,
                     moveRealInfo.DstDirRev == null ? -1 : moveRealInfo.DstDirRev.Id,
                     author, timeStamp,
                     trId);
            }

            LogCiPerf(repId, "CreateMoveRealizations", moveReals.Count, ini,
                ref mPerformance.mCreateMoveRealizationsTime);
        }

        /// <summary>
        /// Does nothing when there are no pending links. Otherwise it first creates the merge links
        /// and then passes their ids to the revision merges, which are written only when new
        /// revisions exist. In the root-revision Run, newRevs is null, so only the links are
        /// written.
        /// </summary>
        static void CreateMergeLinks(
            uint orgId,
            RepId repId,
            long csObjId,
            long csId,
            PendingMergeLink[] pendingMergeLinks,
            List<RevisionInfo> newRevs,
            TreeNode resultTree,
            DateTime timestamp,
            SEID author,
            Guid trId,
            SEID user)
        {
            if (pendingMergeLinks == null || pendingMergeLinks.Length == 0)
                return;

            long ini = Environment.TickCount;

            long[] mergeLinkIds = CheckinMerges.CreateMergeLinks(
                orgId, repId, csObjId, pendingMergeLinks, timestamp, author, trId, user);

            LogCiPerf(repId, "CreateMergeLinks", pendingMergeLinks.Length, ini,
                      ref mPerformance.mCreateMergeLinksTime);

            if (newRevs == null)
                return;

            ini = Environment.TickCount;

            CheckinMerges.CreateRevisionMerges(orgId, repId, csId, pendingMergeLinks, mergeLinkIds, newRevs, resultTree, trId);

            LogCiPerf(repId, "CreateRevisionMerges", pendingMergeLinks.Length, ini,
                      ref mPerformance.mCreateRevisionMergesTime);
        }

        /// <summary>
        /// Looks up the single revision by id, asserts that the revision and its item both exist,
        /// and rejects any item that is not a directory with NO_ROOT_REVISION.
        /// </summary>
        static void ValidateRootRevision(uint orgId, RepId repId, long rootRevId)
        {
            List<long> revids = new List<long>();

            revids.Add(rootRevId);

            RevisionInfo revInfo = DataQueryFactory.Get().GetRevisionInfos(orgId, repId, revids)[0];

            CmAssert.AssertIsNotNull(revInfo, "Checkin: The revision does not exist");

            ItemInfo itemInfo = DataQueryFactory.Get().GetItemInfo(orgId, repId, revInfo.ItemId);

            CmAssert.AssertIsNotNull(itemInfo, "Checkin: The item does not exist");

            if (itemInfo.Type != EnumItemType.enDirectory)
                throw new CmException("NO_ROOT_REVISION", revInfo.Id);
        }

        /// <summary>
        /// Branch id -1 is the marker that callers pass for shelves.
        /// </summary>
        static bool IsShelve(long brId)
        {
            return (brId == -1);
        }

        static long GetNewChangesetId(uint orgId, RepId repId, bool bIsShelve)
        {
            if (!bIsShelve)
                return ChangesetManager.GetNextChangesetId(orgId, repId);

            //shelves are created with negative changeSet numbers
            return ChangesetManager.GetNextShelveId(orgId, repId);
        }

        /// <summary>
        /// Ensures that the links include a plain merge from the previous head, so that the old
        /// head stays connected to the new changeset. If a Merge link from headCset with base -1 is
        /// already present, the same array is returned. Otherwise the links are copied and one is
        /// appended: links [A] with head 40 become [A, (base -1, source 40, Merge)].
        /// </summary>
        static PendingMergeLink[] AddMergeLinkFromOldHead(long headCset,
            PendingMergeLink[] pendingMergeLinks)
        {
            List<PendingMergeLink> pendingMergesWithFromHead = new List<PendingMergeLink>();

            if (pendingMergeLinks != null && pendingMergeLinks.Length != 0)
            {
                // If the head cset is already in the pending merge links we return the parameter directly
                foreach (PendingMergeLink mergeLink in pendingMergeLinks)
                {
                    if (mergeLink.SourceChangesetId == headCset
                        && mergeLink.MergeType == MergeType.Merge
                        && mergeLink.BaseChangesetId == -1)
                    {
                        return pendingMergeLinks;
                    }
                }

                pendingMergesWithFromHead.AddRange(pendingMergeLinks);
            }

            PendingMergeLink fromOldHeadLink = new PendingMergeLink(
                -1, headCset, MergeType.Merge);

            pendingMergesWithFromHead.Add(fromOldHeadLink);

            return pendingMergesWithFromHead.ToArray();
        }

        /// <summary>
        /// Requires all three conditions: an implicit transaction, workspaces enabled on the
        /// server, and a repository of type WorkspaceStorage.
        /// </summary>
        static bool IsWorkspaceRetentionNeeded(uint orgId, RepId repId, Guid trId)
        {
            return TransactionManager.IsImplicitTransaction(trId) &&
                   ServerConf.Get().AreWorkspacesEnabled() &&
                   RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId) ==
                       RepositoryType.WorkspaceStorage;
        }

        /// <summary>
        /// Builds the complete tree of the new changeset from the result tree, the server tree and
        /// the changed tree, then caches it under the changeset number. A tree loaded twice still
        /// fails the checkin; any other error is only logged. When only the caching step fails, the
        /// built tree is still returned.
        /// </summary>
        static TreeNode CacheCiTreeResult(
            uint orgId, RepId repId,
            TreeNode ciResultTree, ChangedNode changedTree,
            long createdCsetId,
            TreeNode serverTree)
        {
            if (ciResultTree == null)
                return null;

            TreeNode fullCreatedTree = null;

            long ini = Environment.TickCount;

            try
            {
                fullCreatedTree = CheckinTreeBuilder.BuildFullTree(
                    orgId,
                    ciResultTree, serverTree, changedTree,
                    new DatalayerRevisionRetriever());

                DataStoreFactory.Get().CacheChangesetTree(
                    orgId, repId, createdCsetId, fullCreatedTree);
            }
            catch (CmItemLoadedTwiceOnTreeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // An exception on cache shouldn't block the checkin as long
                // as the changeset was properly created.
                mLogCI.WarnFormat("There was an error caching the tree of the changeset {0}: {1}\n{2}",
                    createdCsetId, ex.Message, ex.StackTrace);
            }

            LogCiPerf(repId, "CacheCiTreeResult", 1, ini, ref mPerformance.mCacheCiTreeResult);

            return fullCreatedTree;
        }

        /// <summary>
        /// Skipped under unit testing. Otherwise it throws if the blob store reports that any of
        /// the changeset's revisions has no data.
        /// </summary>
        static void ValidateRevisionsData(
            uint orgId, RepId repId, long csetId, List<RevisionInfo> resultRevInfos)
        {
            if(ServerConf.UnitTesting)
                return;

            if(!DataQueryFactory.GetBlobQuery().IsAnyChangesetRevisionDataMissing(
                orgId, repId, csetId, resultRevInfos))
            {
                return;
            }

            throw new CmException("CI_MISSING_REVISION_DATA");
        }

        /// <summary>
        /// Fails with CS_NOT_FOUND when the parent changeset does not exist.
        /// </summary>
        static void ValidateLoadedChangeset(
            uint orgId, RepId repId, long parentCsetId)
        {
            ExistingCsetChecker.CheckChangesetExists(orgId, repId, parentCsetId, "CS_NOT_FOUND");
        }

        /// <summary>
        /// Decides whether the branch head moves and which merge links are written. Shelves keep
        /// their links and move no head. SkipCheckMergeNeeded together with ForceUpdateHead moves
        /// the head without checking. Otherwise the parent is compared with the current head: a
        /// Descendant connection adds a link from the old head, and any other connected result
        /// keeps the links. Both of those move the head.
        /// </summary>
        static PendingMergeLink[] ValidateNewHeadConnectivity(
            uint orgId, RepId repId, long branchId, long parentCset,
            PendingMergeLink[] pendingMergeLinks,
            CheckinOptions options, Guid trId,
            out bool bNeedUpdateBranchHead)
        {
            if (IsShelve(branchId))
            {
                bNeedUpdateBranchHead = false;
                return pendingMergeLinks;
            }

            bNeedUpdateBranchHead = true;

            if (options.HasFlag(CheckinOptions.SkipCheckMergeNeeded) &&
                options.HasFlag(CheckinOptions.ForceUpdateHead))
                return pendingMergeLinks;

            long headCset = DataQueryFactory.Get().GetLastChangesetOnBranch(orgId, repId, branchId);

            MergeNeededChecker.ConnectionType connectionType =
                MergeNeededChecker.CalculateConnection(orgId, repId, headCset, parentCset, branchId,
                                    pendingMergeLinks, MergeNeededChecker.DefaultConnectionsProvider);

            if (connectionType == MergeNeededChecker.ConnectionType.Descendant)
                return AddMergeLinkFromOldHead(headCset, pendingMergeLinks);

            // Only the Unconnected case gets past this point.
            if (connectionType != MergeNeededChecker.ConnectionType.Unconnected)
                return pendingMergeLinks;

            if (!options.HasFlag(CheckinOptions.SkipCheckMergeNeeded))
            {
                throw MergeNeededExceptionBuilder.BuildMergeNeededException(
                    orgId, repId, parentCset, headCset, trId);
            }

            // The changeset is still created, but the branch head stays where it was.
            bNeedUpdateBranchHead = false;
            return pendingMergeLinks;
        }

        /// <summary>
        /// An empty guid is replaced by a new one. A supplied guid is kept only if no changeset
        /// already uses it; otherwise the checkin fails with CHANGESET_ALREADY_EXISTS.
        /// </summary>
        static Guid ValidateChangesetGuidToWrite(uint orgId, RepId repId, Guid csetGuid)
        {
            if (csetGuid == Guid.Empty)
                return Guid.NewGuid();

            bool bChangesetExists = DataQueryFactory.Get().ChangesetExists(
                orgId, repId, csetGuid);

            if (!bChangesetExists)
                return csetGuid;

            throw new CmException("CHANGESET_ALREADY_EXISTS", csetGuid);
        }

        /// <summary>
        /// Loads the parent changeset's tree from the root path "/" and refuses to continue with a
        /// null tree.
        /// </summary>
        static TreeNode GetServerTree(uint orgId, RepId repId, long parentCset, Guid trId)
        {
            long ini = Environment.TickCount;

            TreeNode serverTree = DataQueryFactory.Get().GetChangesetTree(
                orgId, repId, parentCset, false, "/", trId);

            CmAssert.CheckNull(serverTree, "The loaded tree can't be null");

            LogCiPerf(repId, "Get server tree", 1, ini, ref mPerformance.mGetServerTreeTime);

            return serverTree;
        }

        /// <summary>
        /// Zero ticks (a ulong can't be negative) means "no client time", so the server's current
        /// time is used. Any other value is taken as raw DateTime ticks.
        /// </summary>
        static DateTime GetCheckinTimeStamp(ulong ciUtcTimeTicks)
        {
            if (ciUtcTimeTicks <= 0)
                return SystemDateTime.GetDateTime();

            return new DateTime((long)ciUtcTimeTicks);
        }

        static readonly ILog mLogCI = LogManager.GetLogger("Checkin");
        /// <summary>
        /// Public and static, so the timings from every checkin accumulate in one shared instance.
        /// </summary>
        public static readonly CheckinPerformance mPerformance = new CheckinPerformance();
    }
}
