/*
 * Builds a replication package for one branch of a repository. It loads the branch's changesets,
 * then fetches revision trees, branches, items, labels, links, changesets, move realizations,
 * reviews, attributes, ACLs, referenced objects and SEIDs in a fixed order, writing each section
 * through one PackageWriter. Every fetched object goes into a dictionary keyed by object id. That
 * dictionary drives ACL collection, owner SEID loading, the duplicate-GUID check and the final
 * object list. Ids that are referenced but not yet fetched collect in a separate set and are
 * looked up near the end. Cancel, status polling and waiting use their own locks, so they can run
 * beside CreatePackage.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Passes itself into the query calls, the links replicator and the id converter. Through it
    /// they can check cancellation and queue referenced object ids with AddObjectToCheck.
    /// </summary>
    public class Replicator : IReplicator, ICancelableProcess, IObjectToCheckChecker
    {
        /// <summary>
        /// Asserts that the repository info and parameters are non-null and that the branch id is
        /// assigned. It then creates the package writer from the transaction id, a source
        /// description and the negotiated package version. The query objects come from the static
        /// factories.
        /// </summary>
        public static Replicator Build(
            uint orgId,
            RepositoryInfo repInfo,
            long brId,
            System.Guid trId,
            INameFromSeid nameFromSeid,
            ReplicationParameters replicationParams,
            int negotiatedPackageVersion)
        {
            CmAssert.AssertIsNotNull(repInfo);
            CmAssert.AssertTrue(brId != RepObjectInfo.UNASSIGNED_ID);
            CmAssert.AssertIsNotNull(replicationParams);

            // The writer exists before the instance, so Cancel, GetPackage and every fetch stage
            // share this one writer.
            PackageWriter packageWriter = new PackageWriter(trId,
                GetReplicationSource(repInfo, replicationParams.CreatePackage),
                negotiatedPackageVersion);

            return new Replicator(
                orgId,
                repInfo.Id,
                brId,
                nameFromSeid,
                ReplicatorQueryFactory.GetReplicatorQuery(),
                ReplicatorQueryFactory.GetChangesetTreeReplicator(),
                DataQueryFactory.GetAclQuery(),
                DataQueryFactory.GetSeidQuery(),
                replicationParams,
                packageWriter);
        }

        /// <summary>
        /// Reached only through Build; all collaborators are injected here and never replaced
        /// afterwards.
        /// </summary>
        private Replicator(
            uint orgId,
            RepId repId,
            long brId,
            INameFromSeid nameFromSeid,
            IReplicatorQuery replicatorQuery,
            IBackendTreesFetcher backendTreesFetcher,
            IAclQuery aclQuery,
            ISeidQuery seidQuery,
            ReplicationParameters replicationParams,
            PackageWriter packageWriter)
        {
            mOrgId = orgId;
            mRepId = repId;
            mBrId = brId;
            mNameFromSeid = nameFromSeid;
            mReplicatorQuery = replicatorQuery;
            mBackendTreesFetcher = backendTreesFetcher;
            mAclQuery = aclQuery;
            mSeidQuery = seidQuery;
            mReplicationParams = replicationParams;
            mPackageWriter = packageWriter;
            // Created last and handed this instance. LoadChangesets, FetchBranches, FetchLabels
            // and ResolveParentChangesets register changesets with it and ask it to map changeset
            // ids to object ids.
            mChangesetIdToObjIdConverter = new ChangesetIdToObjIdConverter(this);
        }

        /// <summary>
        /// Reflects the flag that FilePackageReader.Read set through its ref argument during the
        /// latest GetPackage call.
        /// </summary>
        public bool IsLastSegment()
        {
            return mbIsLastSegment;
        }

        /// <summary>
        /// Copies the current progress counter into the status under the status lock, so a poller
        /// sees status and progress from the same stage.
        /// </summary>
        public ReplicationStatus GetStatus()
        {
            lock (mStatusLock)
            {
                mStatus.Progress = mProgress.GetValue();
                return mStatus;
            }
        }

        /// <summary>
        /// Sets up the log context for this thread before anything else. Under the cancel lock it
        /// raises the flag, marks the status as abandoned and cancels the writer. Fetch only
        /// notices the flag between stages, so the stage already running finishes first.
        /// </summary>
        public void Cancel()
        {
            Log4NetThreadContext.Init();
            Log4NetThreadContext.InitRepId(mRepId);

            lock (mCancelLock)
            {
                mbIsCancelled = true;
                SetStatus(EnumReplicationStatus.OperationAbandoned);
                mPackageWriter.Cancel();
            }

            Log4NetThreadContext.Clean();
        }

        /// <summary>
        /// Returns at once if the fetch has already ended. Otherwise Monitor.Wait releases the lock
        /// and blocks until CreatePackage pulses or MAX_WAIT_FOR_CANCEL (120000 ms, two minutes)
        /// passes. Because the flag is read under the same lock that the pulse takes, a pulse
        /// cannot slip in between the check and the wait.
        /// </summary>
        public void WaitForCancel()
        {
            lock(mWaitCancelLock)
            {
                if (mbIsFetchFinished)
                    return;

                System.Threading.Monitor.Wait(mWaitCancelLock, MAX_WAIT_FOR_CANCEL);
            }
        }

        /// <summary>
        /// Runs the whole Fetch. On any exception it cancels the writer and rethrows. The finally
        /// block always signals completion, so WaitForCancel is released on success, failure and
        /// cancellation alike.
        /// </summary>
        public void CreatePackage(System.Guid trId)
        {
            try
            {
                Log4NetThreadContext.Init();
                Log4NetThreadContext.InitRepId(mRepId);

                Fetch(trId);
            }
            catch (Exception)
            {
                mPackageWriter.Cancel();
                throw;
            }
            finally
            {
                // Signal that the fetch is finished
                lock (mWaitCancelLock)
                {
                    mbIsFetchFinished = true;
                    // Pulse wakes one thread waiting in WaitForCancel; later callers see
                    // mbIsFetchFinished and return without waiting.
                    System.Threading.Monitor.Pulse(mWaitCancelLock);
                }

                Log4NetThreadContext.Clean();
            }

            // A cancelled fetch keeps the OperationAbandoned status set by Cancel instead of being
            // reported as finished.
            if (IsCanceled())
                return;
 
            // mFinalStatusInfo holds the counters filled by each stage and by the links
            // replicator.
            mStatus.Info = mFinalStatusInfo;
            SetStatus(EnumReplicationStatus.FetchingFinished);
        }

        public string GetPackageFile()
        {
            return mPackageWriter.GetFile();
        }

        /// <summary>
        /// Reads up to size bytes at offset from the package file. It expects CreatePackage to have
        /// finished writing that file, and it updates mbIsLastSegment for IsLastSegment.
        /// </summary>
        public byte[] GetPackage(long offset, int size)
        {
            Log4NetThreadContext.Init();
            Log4NetThreadContext.InitRepId(mRepId);

            try
            {
                return FilePackageReader.Read(mPackageWriter.GetFile(),
                    offset, size, ref mbIsLastSegment);
            }
            finally
            {
                Log4NetThreadContext.Clean();
            }
        }

        public void DisposeReplicator()
        {
            // Build always supplies a writer; this check only keeps disposal from failing if the
            // field is null.
            if (mPackageWriter == null)
                return;

            mPackageWriter.DisposeWriter();
        }

        public bool IsCanceled()
        {
            lock (mCancelLock)
            {
                return mbIsCancelled;
            }
        }

        /// <summary>
        /// Uses mObjectsToCheck as a set, with the key equal to the value. An id already replicated
        /// or already queued is ignored. UNASSIGNED_ID is not filtered here but skipped later in
        /// FetchUnconnected. An id queued now and replicated later also stays in the set until
        /// FetchUnconnected drops it.
        /// </summary>
        public void AddObjectToCheck(long objId)
        {
            if (mReplicatedObjects.ContainsKey(objId))
                return;

            if (mObjectsToCheck.ContainsKey(objId))
                return;

            mObjectsToCheck.Add(objId, objId);
        }

        /// <summary>
        /// The order matters. Revisions need the complete changesets from LoadChangesets, and they
        /// yield the branch and item ids used next. ProcessAllACLs queues creator objects, so it
        /// must precede FetchUnconnected. FetchSEIDs needs every replicated owner, the ACL entries
        /// and the reviews. SerializeACLs follows FetchSEIDs because that step rewrites the
        /// entries' SEIDs.
        /// </summary>
        void Fetch(System.Guid trId)
        {
            mLog.Info("Starting to fetch");
            // Environment.TickCount gives milliseconds and is used only for the timing messages in
            // the log.
            int iPreOpTime = Environment.TickCount;

            LoadChangesets(mOrgId, mRepId);

            int iStartFetch = Environment.TickCount;

            SetStatus(EnumReplicationStatus.FetchingRevisions);
            mLog.Info("Fetching revisions");
            TreesReplicator treesReplicator = new TreesReplicator(mRepId, mReplicatedObjects, mProgress);
            FetchRevisions(mOrgId, mRepId, treesReplicator, trId);

            mLog.InfoFormat("{0} revisions fetched in {1}ms",
                treesReplicator.ReadRevsCount, Environment.TickCount - iStartFetch);

            // The window for FetchMoveRealizations. It starts at the StartChangeset parameter's
            // timestamp, or at the earliest loaded changeset, and ends at the end date of the
            // loaded changesets.
            mStartingDate = GetStartingDate(mOrgId, trId);
            mEndDate = mChangesets.GetEndDate();

            // Each cancellation check returns without closing the writer. CreatePackage then skips
            // setting FetchingFinished.
            if (IsCanceled())
            {
                return;
            }

            SetStatus(EnumReplicationStatus.FetchingBranches);
            mLog.Info("Fetching branch");
            FetchBranches(mOrgId, mRepId, treesReplicator.RevisionBranchIds);

            if (IsCanceled())
            {
                return;
            }

            SetStatus(EnumReplicationStatus.FetchingItems);
            mLog.Info("Fetching items");
            FetchItems(mOrgId, mRepId, treesReplicator.RevisionItemIds);

            if (IsCanceled())
            {
                return;
            }

            SetStatus(EnumReplicationStatus.FetchingLabels);
            mLog.Info("Fetching labels");
            FetchLabels(mOrgId, mRepId, mBrId);

            if (IsCanceled())
            {
                return;
            }

            SetStatus(EnumReplicationStatus.FetchingLinks);
            mLog.Info("Fetching links");
            // Shared by the links replicator and FetchSEIDs, so a repository SEID id resolved once
            // can be reused.
            CachedSeidQuery cachedSeidQuery = new CachedSeidQuery(mOrgId, mRepId, mSeidQuery);
            // Gets this instance, the writer, the counters, the changesets and the progress, so
            // links add replicated objects and write their section just as the other stages do.
            LinksReplicator linksReplicator = new LinksReplicator(mOrgId, mRepId,
                this, mPackageWriter, mFinalStatusInfo,
                mReplicatorQuery, cachedSeidQuery, mChangesets, mProgress);

            linksReplicator.FetchLinks(mBrId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingChangeSets);
            mLog.Debug("Fetching changesets");

            FetchChangesets(mOrgId, mRepId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingMoveRealizations);
            mLog.Debug("Fetching move realizations in branch");
            FetchMoveRealizations(mOrgId, mRepId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReviews);
            mLog.Debug("Fetching reviews in branch");
            FetchReviews(mOrgId, mRepId, mBrId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingAttributes);
            mLog.Debug("Fetching attributes");
            FetchAttributes(mOrgId, mRepId, mBrId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingACLs);
            mLog.Debug("Fecthing acls");
            ProcessAllACLs();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReferences);
            mLog.Debug("Fetching unconnected objects");
            FetchUnconnected(mOrgId, mObjectsToCheck);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingSEIDs);
            mLog.Debug("Fetching seids");
            FetchSEIDs(mOrgId, cachedSeidQuery);

            // Must come after FetchSEIDs, which replaces the SEIDs of entries that belong to the
            // cloned ACLs stored in mACLs.
            SerializeACLs();

            // Throws on the first duplicate GUID before the object list is written. The catch in
            // CreatePackage then cancels the writer.
            CheckDuplicatedGuids();
            FetchReplicatedObjects();

            if (IsCanceled())
                return;

            // Reached only when no cancellation was seen after the last stage.
            mPackageWriter.Close();

            mLog.InfoFormat("Time total fetch {0} ms",
                Environment.TickCount - iPreOpTime);
        }

        /// <summary>
        /// Every stage change resets the progress to zero, so progress always counts work within
        /// the current stage only.
        /// </summary>
        void SetStatus(EnumReplicationStatus status)
        {
            lock (mStatusLock)
            {
                mStatus.Status = status;
                mStatus.Progress = 0;
                mProgress.Reset();
            }
        }

        /// <summary>
        /// Writes the TreeNodes index entry and pushes a count offset first, because the revision
        /// count is known only after the trees are fetched. WriteCount fills it in at the end. If
        /// no changeset is complete and the branch's last changeset belongs to another branch, that
        /// changeset is added as a base so its tree is included.
        /// </summary>
        void FetchRevisions(uint orgId, RepId repId,
            TreesReplicator treesReplicator, System.Guid trId)
        {
            mPackageWriter.WriteIndexEntry(ObjectIndex.TreeNodes);
            mPackageWriter.PushCountOffset();

            List<ChangesetInfo> completeChangesets = mChangesets.GetCompleteChangesets();

            bool bAddedBase = false;
            if (completeChangesets.Count == 0)
            {
                ChangesetInfo bcs = GetBranchChangeset(orgId, repId, mBrId, trId);
                if (bcs.BranchId != mBrId)
                {
                    completeChangesets.Add(bcs);
                    AddBranchBaseCset(bcs);
                    bAddedBase = true;
                }
            }

            mBackendTreesFetcher.FetchChangesetTrees(
                orgId,
                repId,
                completeChangesets,
                treesReplicator,
                mPackageWriter,
                mReplicationParams.BaseChangeset,
                trId);

            // Revision ids collected while walking the trees are queued for FetchUnconnected.
            // Changesets the trees refer to are registered with mChangesets.
            foreach (long rev in treesReplicator.RevisionIdsToCheck)
            {
                AddObjectToCheck(rev);
            }

            foreach (long csId in treesReplicator.ReferencedChangesets)
            {
                mChangesets.AddReferencedChangeset(csId);
            }

            uint uiReadRevsCount = treesReplicator.ReadRevsCount;

            // If the base changeset was added only for this fetch and produced no revisions, it is
            // removed again, both as a complete changeset and as a replicated object. For example,
            // with no complete changesets and a base that yields 0 revisions, neither appears in
            // the package.
            if (bAddedBase && uiReadRevsCount == 0)
                RemoveBranchBaseCset(
                    completeChangesets[0].ChangesetId);

            mPackageWriter.WriteCount(uiReadRevsCount);
            mFinalStatusInfo.CreatedRevs = uiReadRevsCount;
        }

        /// <summary>
        /// ProcessBranchBaseCset must run first, because it reads the changeset's Owner before
        /// clearing it.
        /// </summary>
        void AddBranchBaseCset(ChangesetInfo csInfo)
        {
            ProcessBranchBaseCset(csInfo);

            mChangesets.AddCompleteChangeset(csInfo);
            mChangesetIdToObjIdConverter.AddChangeset(csInfo);
        }

        /// <summary>
        /// Adds the base changeset straight to mReplicatedObjects, not through AddReplicatedObject.
        /// No ACL is queued, and Dictionary.Add throws if the id is already present. The owner is
        /// resolved to a repository SEID id first; then Owner is set to null on the shared
        /// ChangesetInfo.
        /// </summary>
        void ProcessBranchBaseCset(ChangesetInfo csInfo)
        {
            ReplicatedObjectInfoPusher baseCsetObj = new ReplicatedObjectInfoPusher();
            baseCsetObj.ObjectId = csInfo.Id;
            baseCsetObj.GUID = csInfo.GUID;
            baseCsetObj.seidId = mSeidQuery.GetRepositorySeidId(mOrgId, mRepId, csInfo.Owner);
            baseCsetObj.bIsReference = false;
            mReplicatedObjects.Add(csInfo.Id, baseCsetObj);

            csInfo.Owner = null;
        }

        /// <summary>
        /// Looked up by changeset number, but the replicated object is removed by the changeset's
        /// object id (csInfo.Id), which is the key used in ProcessBranchBaseCset.
        /// </summary>
        void RemoveBranchBaseCset(long csId)
        {
            ChangesetInfo csInfo = mChangesets.GetCompleteChangeset(csId);
            if (csInfo != null)
                mReplicatedObjects.Remove(csInfo.Id);

            mChangesets.RemoveCompleteChangeset(csId);
        }

        /// <summary>
        /// Reads only the items whose ids the revision trees referenced. Each one becomes a
        /// replicated object without an ACL, with its owner as a repository SEID id cast to int.
        /// </summary>
        void FetchItems(uint orgId, RepId repId, ICollection<long> itemIds)
        {
            mProgress.Reset();

            List<ItemInfo> itemInfos = mReplicatorQuery.GetBranchItems(orgId, repId, mBrId, itemIds, this, mProgress);

            foreach (ItemInfo item in itemInfos)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                    item.Id,
                    item.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, item.Owner)));
            }

            mPackageWriter.SerializeItems(itemInfos);
            mFinalStatusInfo.CreatedItems = itemInfos.Count;
        }

        /// <summary>
        /// Loads branches transitively up their parent chain. For example, revisions on branch 5,
        /// whose parent is 3, whose parent is 1, which has no parent: the first round loads 5 and
        /// queues 3, the second loads 3 and queues 1, the third loads 1 and ends. The result is
        /// sorted by id before it is written.
        /// </summary>
        void FetchBranches(uint orgId, RepId repId,
            Dictionary<long, object> revisionBranches)
        {
            // Copied, so the TreesReplicator's own dictionary is not changed by the loop below.
            Dictionary<long, object> branchesToLoad = new Dictionary<long, object>(revisionBranches);

            // The indexer rather than Add, so the target branch does not throw when the revisions
            // already referenced it.
            branchesToLoad[mBrId] = null;
            Dictionary<long, object> loadedBranches = new Dictionary<long, object>();
            List<BranchInfo> branches = new List<BranchInfo>();

            BranchCsetIdProxy branchCsetIdProxy = new BranchCsetIdProxy();
            Dictionary<long, IList<BranchInfo>> rootCsetId2BranchInfoList =
                new Dictionary<long, IList<BranchInfo>>();

            while (branchesToLoad.Count > 0)
            {
                List<BranchInfo> readBranches = mReplicatorQuery.
                    GetBranchesFromIds(orgId, repId, branchesToLoad.Keys, this);

                branches.AddRange(readBranches);

                // Cleared only after the query has returned, so the same dictionary can collect
                // the parents for the next round.
                branchesToLoad.Clear();

                foreach (BranchInfo branchInfo in readBranches)
                {
                    AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithAcl(
                        branchInfo.Id,
                        branchInfo.GUID,
                        (int)mSeidQuery.GetRepositorySeidId(orgId, repId, branchInfo.Owner),
                        branchInfo.FIdAcl));

                    loadedBranches.Add(branchInfo.Id, null);

                    mChangesetIdToObjIdConverter.TryConvertCsetIdToObjId<BranchInfo>(
                        branchInfo,
                        rootCsetId2BranchInfoList,
                        branchCsetIdProxy);
                }

                // A second pass, after the whole batch is in loadedBranches, so a parent read in
                // this same batch is not queued again.
                foreach (BranchInfo branchInfo in readBranches)
                {
                    if (branchInfo.ParentBranch == RepObjectInfo.UNASSIGNED_ID)
                        continue;

                    if (loadedBranches.ContainsKey(branchInfo.ParentBranch))
                        continue;

                    if (branchesToLoad.ContainsKey(branchInfo.ParentBranch))
                        continue;

                    branchesToLoad.Add(branchInfo.ParentBranch, null);
                }
            }

            // Converts the changeset ids gathered for all rounds in one batch, once every branch
            // has been read.
            mChangesetIdToObjIdConverter.ConvertCsetIdsToObjIds<BranchInfo>(
                orgId, repId, rootCsetId2BranchInfoList, branchCsetIdProxy);

            branches.Sort(new BranchIdComparer());

            mPackageWriter.SerializeBranches(branches);
            // CreatedBranches is set to a new empty list rather than to the branches just written.
            mFinalStatusInfo.CreatedBranches = new List<BranchInfo>();
        }

        /// <summary>
        /// Reads the labels of the branch and records each as a replicated object with its ACL.
        /// Their changeset ids are converted in one batch after the loop. The label ids are
        /// returned; Fetch does not use them.
        /// </summary>
        IList<long> FetchLabels(uint orgId, RepId repId, long brId)
        {
            mProgress.Reset();

            long iPreOp = Environment.TickCount;
            List<MarkerInfo> markers = mReplicatorQuery.GetBranchLabels(orgId, repId, brId, this, mProgress);
            mLog.DebugFormat("Time to fetch all markers {0} ms",
                Environment.TickCount - iPreOp);

            List<long> markerIds = new List<long>();

            MarkerCsetIdProxy markerCsetIdProxy = new MarkerCsetIdProxy();
            Dictionary<long, IList<MarkerInfo>> cset2MarkerInfoList =
                new Dictionary<long, IList<MarkerInfo>>();

            foreach (MarkerInfo markerInfo in markers)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithAcl(
                    markerInfo.Id,
                    markerInfo.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, markerInfo.Owner),
                    markerInfo.FIdAcl));

                markerIds.Add(markerInfo.Id);

                mChangesetIdToObjIdConverter.TryConvertCsetIdToObjId<MarkerInfo>(
                    markerInfo,
                    cset2MarkerInfoList,
                    markerCsetIdProxy);
            }

            mChangesetIdToObjIdConverter.ConvertCsetIdsToObjIds<MarkerInfo>(
                orgId, repId, cset2MarkerInfoList, markerCsetIdProxy);

            mPackageWriter.SerializeLabels(markers);
            mFinalStatusInfo.CreatedLabels = markers.Count;

            return markerIds;
        }

        /// <summary>
        /// Each review's target and each comment's revision are queued for FetchUnconnected.
        /// Comments are written before reviews. The reviews are kept in mReviewsToCheck so
        /// FetchSEIDs can load their assignees.
        /// </summary>
        void FetchReviews(uint orgId, RepId repId, long brId)
        {
            mProgress.Reset();

            long iPreOp = Environment.TickCount;
            List<ReviewInfo> reviews = mReplicatorQuery.
                GetBranchReviews(orgId, repId, brId, this, mProgress);

            foreach (ReviewInfo reviewInfo in reviews)
            {
                AddObjectToCheck(reviewInfo.TargetId);

                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                    reviewInfo.Id,
                    reviewInfo.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, reviewInfo.Owner)));
            }

            List<ReviewCommentInfo> reviewComments = GetCommentsForReviews(orgId, repId, reviews);

            foreach (ReviewCommentInfo commentInfo in reviewComments)
            {
                AddObjectToCheck(commentInfo.RevisionId);

                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                    commentInfo.Id,
                    commentInfo.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, commentInfo.Owner)));
            }

            mPackageWriter.SerializeReviewComments(reviewComments);
            mFinalStatusInfo.CreatedReviewComments = reviewComments.Count;
            mLog.DebugFormat("{0} reviewcomments retrieved", reviewComments.Count);

            mPackageWriter.SerializeReviews(reviews);
            mFinalStatusInfo.CreatedReviews = reviews.Count;

            mReviewsToCheck = reviews;

            mLog.DebugFormat("Time to fetch all reviews {0} ms",
                Environment.TickCount - iPreOp);
        }

        /// <summary>
        /// Returns an empty list without querying when there are no reviews; otherwise it reads the
        /// comments of all reviews in one call.
        /// </summary>
        List<ReviewCommentInfo> GetCommentsForReviews(
            uint orgId,
            RepId repId,
            List<ReviewInfo> reviews)
        {
            if (reviews == null || reviews.Count == 0)
                return new List<ReviewCommentInfo>();

            List<long> reviewIds = new List<long>();

            foreach (ReviewInfo reviewInfo in reviews)
            {
                reviewIds.Add(reviewInfo.Id);
            }

            return mReplicatorQuery.GetReviewComments(orgId, repId, reviewIds, this, mProgress);
        }

        /// <summary>
        /// Uses the timestamp of the StartChangeset changeset when the lookup finds it, and
        /// otherwise the start date held by mChangesets.
        /// </summary>
        DateTime GetStartingDate(uint orgId, System.Guid trId)
        {
            ChangesetInfo csInfo = DataQueryFactory.Get().FindChangesetByNumber(
                orgId,
                mRepId,
                mReplicationParams.StartChangeset,
                trId);

            if (csInfo != null)
                return csInfo.UtcTimeStamp;

            return mChangesets.GetStartDate();
        }

        /// <summary>
        /// Reads attribute realizations on the branch's objects and queues each realization's
        /// source object. It then reads only the distinct attributes they use, deduplicated by a
        /// linear List.Contains. Attributes carry an ACL; realizations do not. Attributes are
        /// written before their realizations.
        /// </summary>
        void FetchAttributes(uint orgId, RepId repId, long brId)
        {
            mProgress.Reset();

            List<long> attributeIds = new List<long>();
            List<ReplicatedAttributeRealization> attributeReals =
                mReplicatorQuery.GetAttributeRealizationsFromBranchObjects(
                    orgId, repId, brId, this, mProgress);

            foreach(ReplicatedAttributeRealization attrReal in attributeReals)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                    attrReal.Id,
                    attrReal.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, attrReal.Owner)));

                AddObjectToCheck(attrReal.SourceObject);

                if (!attributeIds.Contains(attrReal.AttributeId))
                    attributeIds.Add(attrReal.AttributeId);
            }

            List<AttributeInfo> attributes = mReplicatorQuery.GetAttributes(orgId, repId, attributeIds, this, mProgress);

            foreach(AttributeInfo attrInfo in attributes)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithAcl(
                    attrInfo.Id,
                    attrInfo.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, attrInfo.Owner),
                    attrInfo.FIdAcl));
            }

            mPackageWriter.SerializeAttributes(attributes);
            mPackageWriter.SerializeAttributeReals(attributeReals);

            mFinalStatusInfo.CreatedAttributeReals = attributeReals.Count;
            mFinalStatusInfo.CreatedAttributes = attributes.Count;
        }

        /// <summary>
        /// Every changeset of the branch is registered with the converter, added as a replicated
        /// object and marked as read. Its root revision is queued unless unassigned. A changeset
        /// counts as complete only if it is listed as missing or the operation creates a package.
        /// </summary>
        void LoadChangesets(uint orgId, RepId repId)
        {
            mProgress.Reset();

            List<ChangesetInfo> changesets = mReplicatorQuery.
                GetChangesets(orgId, repId, mBrId, this, mProgress);
 
            foreach (ChangesetInfo csInfo in changesets)
            {
                mChangesetIdToObjIdConverter.AddChangeset(csInfo);

                if (csInfo.RootRevId != RepObjectInfo.UNASSIGNED_ID)
                    AddObjectToCheck(csInfo.RootRevId);

                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                    csInfo.Id,
                    csInfo.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, csInfo.Owner)));

                if (IsMissingChangeset(csInfo.ChangesetId) || mReplicationParams.CreatePackage)
                    mChangesets.AddCompleteChangeset(csInfo);

                mChangesets.AddReadChangeset(csInfo);
            }
        }

        /// <summary>
        /// A null MissingCs list means no changeset is missing; otherwise the list is scanned
        /// linearly.
        /// </summary>
        bool IsMissingChangeset(long csetId)
        {
            if (mReplicationParams.MissingCs == null)
                return false;

            foreach (long id in mReplicationParams.MissingCs)
            {
                if (id == csetId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the changesets that mChangesets reports as still pending and adds them to the
        /// already-read list and to the replicated objects. It then clears bIsComplete on every
        /// changeset in that list.
        /// </summary>
        List<ChangesetInfo> GetPartialChangesets(uint orgId, RepId repId)
        {
            mProgress.Reset();

            List<long> changesetIdsToRead = mChangesets.GetPendingToReadChangesetIds();
            List<ChangesetInfo> alreadyRead = mChangesets.GetAlreadyReadChangesets();
            List<ChangesetInfo> partialChangesets = mReplicatorQuery.
                GetPartialChangesets(orgId, repId, changesetIdsToRead, this, mProgress);

            foreach (ChangesetInfo csInfo in partialChangesets)
            {
                alreadyRead.Add(csInfo);
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                    csInfo.Id,
                    csInfo.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, csInfo.Owner)));
            }

            foreach (ChangesetInfo csInfo in alreadyRead)
            {
                csInfo.bIsComplete = false;
            }

            return alreadyRead;
        }

        /// <summary>
        /// Combines the complete and partial changesets, resolves their parent references, then
        /// sorts them by ChangesetId before writing.
        /// </summary>
        void FetchChangesets(uint orgId, RepId repId)
        {
            List<ChangesetInfo> changesets = mChangesets.GetCompleteChangesets();
            changesets.AddRange(GetPartialChangesets(orgId, repId));

            ResolveParentChangesets(orgId, repId, changesets);

            changesets.Sort(new ChangesetComparer());

            mPackageWriter.SerializeChangesets(changesets);
            mFinalStatusInfo.CreatedChangesets = changesets.Count;
        }

        /// <summary>
        /// Loads the SEIDs of all replicated owners, then maps the SEIDs of the collected ACL
        /// entries to repository SEID ids. Next it adds review assignees that are not yet loaded,
        /// and finally writes one ReplicatedSEID per indexed id, with a name from mNameFromSeid.
        /// </summary>
        void FetchSEIDs(uint orgId, CachedSeidQuery cachedSeidQuery)
        {
            List<long> seidIds = GetSeidIdsFromReplicatedObjects(mReplicatedObjects);
            Dictionary<long, SEID> indexedSeids = new Dictionary<long,SEID>();
            LoadSeids(orgId, seidIds, indexedSeids);

            // Replace the SEID of the AclEntries (they have the replica context bound)
            foreach (AclEntry aclEntry in mAclEntriesToCheck)
            {
                SEID seid = aclEntry.Seid;

                // An entry whose SEID is already indexed is rewritten to the string form of its
                // repository SEID id, and so is one with a non-negative id that is added now. For
                // example, id 42 gives SEID("42", isGroup). A negative id leaves the entry
                // unchanged.
                long repSeidId = cachedSeidQuery.GetRepositorySeidId(seid);
                if (indexedSeids.ContainsValue(seid))
                {
                    aclEntry.Seid = new SEID(repSeidId.ToString(), seid.IsGroup);
                    continue;
                }

                if (repSeidId >= 0)
                {
                    indexedSeids.Add(repSeidId, seid);
                    aclEntry.Seid = new SEID(repSeidId.ToString(), seid.IsGroup);
                }
            }

            // Runs after the ACL entries, so SEID ids indexed there are not requested a second
            // time.
            seidIds = GetSeidIdsFromAssigneeOnReviews(mReviewsToCheck, indexedSeids);
            LoadSeids(orgId, seidIds, indexedSeids);

            List<ReplicatedSEID> replicatedSeids = new List<ReplicatedSEID>();
            foreach(long seidId in indexedSeids.Keys)
            {
                SEID seid = indexedSeids[seidId];
                CmAssert.AssertIsNotNull(seid);
                string sName = mNameFromSeid.GetNameFromSeid(seid);
                replicatedSeids.Add(new ReplicatedSEID(seidId, seid, sName));
            }

            mPackageWriter.SerializeSEIDs(replicatedSeids);
        }

        /// <summary>
        /// Collects the distinct owner SEID ids of replicated objects, skipping references and the
        /// value -1.
        /// </summary>
        List<long> GetSeidIdsFromReplicatedObjects(
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects)
        {
            List<long> seidIds = new List<long>();

            // Get all the owners of the replicated objects
            foreach (ReplicatedObjectInfoPusher objInfo in replicatedObjects.Values)
            {
                long seidId = objInfo.seidId;

                if (!objInfo.bIsReference && seidId != -1 && !seidIds.Contains(seidId))
                    seidIds.Add(objInfo.seidId);
            }
            return seidIds;
        }

        /// <summary>
        /// Collects distinct non-negative assignee ids that are not already indexed. This keeps
        /// LoadSeids from adding a key twice.
        /// </summary>
        List<long> GetSeidIdsFromAssigneeOnReviews(
            List<ReviewInfo> reviewsToCheck,
            Dictionary<long, SEID> indexedSeids)
        {
            List<long> seidsToLoad = new List<long>();

            foreach (ReviewInfo rev in mReviewsToCheck)
            {
                long assigneeId = rev.FIdAssignee;
                if (assigneeId >= 0 && !indexedSeids.ContainsKey(assigneeId)
                    && !seidsToLoad.Contains(assigneeId))
                {
                    seidsToLoad.Add(rev.FIdAssignee);
                }
            }

            return seidsToLoad;
        }

        /// <summary>
        /// Pairs ids and results by position, so it relies on the query returning one SEID per id
        /// in the same order. Dictionary.Add throws if an id is already indexed, which is why
        /// callers pass only new ids.
        /// </summary>
        void LoadSeids(uint orgId, List<long> seidIds, Dictionary<long,SEID> indexedSeids)
        {
            // Load all actual seids
            List<SEID> seids = mReplicatorQuery.GetSeidsFromIds(orgId, mRepId, seidIds);

            for (int i = 0; i < seidIds.Count; i++)
                indexedSeids.Add(seidIds[i], seids[i]);
        }

        /// <summary>
        /// Reads move realizations within the date window set in Fetch, passing the replicated
        /// objects collected so far. The source directory, the destination directory when assigned,
        /// and the item are queued for FetchUnconnected.
        /// </summary>
        void FetchMoveRealizations(uint orgId, RepId repId)
        {
            mProgress.Reset();

            List<ReplicatedMoveRealization> moveReals = mReplicatorQuery.
                GetMoveRealizations(orgId, repId, mStartingDate, mEndDate, mReplicatedObjects, this, mProgress);

            foreach (ReplicatedMoveRealization moveReal in moveReals)
            {
                AddObjectToCheck(moveReal.SrcDirRevId);
                if (moveReal.DstDirRevId != RepObjectInfo.UNASSIGNED_ID)
                    AddObjectToCheck(moveReal.DstDirRevId);

                AddObjectToCheck(moveReal.ItemId);

                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                    moveReal.Id,
                    moveReal.GUID,
                    (int)mSeidQuery.GetRepositorySeidId(orgId, repId, moveReal.Owner)));
            }

            mLog.DebugFormat("{0} moverealizations retrieved", moveReals.Count);
            mPackageWriter.SerializeMoveReals(moveReals);
            mFinalStatusInfo.CreatedMoveReals = moveReals.Count;
        }

        /// <summary>
        /// Resolves every queued id that is neither unassigned nor already replicated. The objects
        /// it returns are added directly, so no ACL is queued for them. Progress is then set to the
        /// total number of replicated objects.
        /// </summary>
        void FetchUnconnected(uint orgId, IDictionary<long, long> list)
        {
            List<long> unconnectedIds = new List<long>();

            foreach (long objId in list.Keys)
            {
                if (objId == RepObjectInfo.UNASSIGNED_ID)
                    continue;

                if (mReplicatedObjects.ContainsKey(objId))
                    continue;

                unconnectedIds.Add(objId);
            }

            List<ReplicatedObjectInfoPusher> replicatedObjects =
                mReplicatorQuery.GetUnconnectedObjects(
                    orgId, mRepId, unconnectedIds, this);

            foreach (ReplicatedObjectInfoPusher replObj in replicatedObjects)
            {
                mReplicatedObjects.Add(replObj.ObjectId, replObj);
            }

            mProgress.Set(mReplicatedObjects.Count);
        }

        /// <summary>
        /// Writes every replicated object in the dictionary's enumeration order.
        /// </summary>
        void FetchReplicatedObjects()
        {
            mPackageWriter.SerializeReplicatedObjects(
                new List<ReplicatedObjectInfoPusher>(mReplicatedObjects.Values));
        }

        /// <summary>
        /// Parents at UNASSIGNED_ID are skipped. A parent below it is negated and queued as an
        /// object to load instead of being converted. All others go through the converter in one
        /// batch at the end.
        /// </summary>
        void ResolveParentChangesets(
            uint orgId, RepId repId, List<ChangesetInfo> changesets)
        {
            ChangesetParentCsetIdProxy changesetParentCsetIdProxy =
                new ChangesetParentCsetIdProxy();
            Dictionary<long, IList<ChangesetInfo>> rootCsetId2ChangesetInfoList =
                new Dictionary<long, IList<ChangesetInfo>>();

            foreach (ChangesetInfo csInfo in changesets)
            {
                if (csInfo.ParentId == RepObjectInfo.UNASSIGNED_ID)
                    continue;

                if (csInfo.ParentId < RepObjectInfo.UNASSIGNED_ID)
                {
                    // That means that we have to load it anyway
                    csInfo.ParentId = -csInfo.ParentId;
                    AddObjectToCheck(csInfo.ParentId);
                    continue;
                }

                mChangesetIdToObjIdConverter.TryConvertCsetIdToObjId<ChangesetInfo>(
                    csInfo,
                    rootCsetId2ChangesetInfoList,
                    changesetParentCsetIdProxy);
            }

            mChangesetIdToObjIdConverter.ConvertCsetIdsToObjIds<ChangesetInfo>(
                orgId, repId, rootCsetId2ChangesetInfoList, changesetParentCsetIdProxy);
        }

        /// <summary>
        /// Records each ACL id once, with a null placeholder that ProcessAllACLs later fills;
        /// nothing is recorded when FetchAcls is off.
        /// </summary>
        void PushAclToProcess(long objId, long aclId)
        {
            if (!mReplicationParams.FetchAcls)
                return;

            if (mACLs.ContainsKey(aclId))
                return;

            mACLs[aclId] = null;
        }

        /// <summary>
        /// Resolves each recorded ACL id, dropping unassigned ids, ones that fail to load, and ones
        /// ProcessAcl rejects. Progress counts the ACLs handled. Parent ACLs outside the package
        /// are then used to queue their creator objects. With FetchAcls off, the map is cleared and
        /// CreatedACLs is left unset.
        /// </summary>
        void ProcessAllACLs()
        {
            if (!mReplicationParams.FetchAcls)
            {
                mACLs.Clear();
                return;
            }

            IAclQuery aclReader = mAclQuery;

            int iProgress = 0;

            Dictionary<long, Acl> notReplicatedParents = new Dictionary<long,Acl>();

            // Iterate on a copy of the collection to avoid modification while enumeration breaks
            IList<long> aclIds = new List<long>(mACLs.Keys);
            foreach (long aclId in aclIds)
            {
                mProgress.Set(iProgress++);

                if (aclId == RepObjectInfo.UNASSIGNED_ID)
                {
                    mACLs.Remove(aclId);
                    continue;
                }

                Acl acl = GetACL(mOrgId, mRepId, aclId, aclReader);

                acl = ProcessAcl(acl, notReplicatedParents);

                if (acl == null)
                {
                    mACLs.Remove(aclId);
                    continue;
                }
                
                mACLs[aclId] = acl;
            }

            AddNotReplicatedParentAclsCreators(mOrgId, mRepId, notReplicatedParents, aclReader);
            mFinalStatusInfo.CreatedACLs = mACLs.Count;
        }

        /// <summary>
        /// Writes the processed ACLs only when FetchAcls is on; ProcessAllACLs has already removed
        /// the ids it dropped.
        /// </summary>
        void SerializeACLs()
        {
            if (!mReplicationParams.FetchAcls)
                return;

            mPackageWriter.SerializeACLs(new List<Acl>(mACLs.Values));
        }

        /// <summary>
        /// For each parent ACL not in the package, it reads the ACL. If it is missing, it logs it
        /// together with the child ACL id. If the creator is a repository object, that object is
        /// queued so FetchUnconnected adds it.
        /// </summary>
        void AddNotReplicatedParentAclsCreators(
            uint orgId, RepId repId,
            Dictionary<long, Acl> notReplicatedParents,
            IAclQuery aclReader)
        {
            foreach (KeyValuePair<long, Acl> pair in notReplicatedParents)
            {
                Acl acl = aclReader.GetRepAcl(orgId, repId, pair.Key);

                if (acl == null)
                {
                    mLog.InfoFormat("The parent ACL {0} of ACL {1} can't be found",
                        pair.Key, pair.Value.AclId);

                    continue;
                }

                if (!(acl.CreatorObject is SOTRepObject))
                    continue;

                SOTRepObject creatorObj = (SOTRepObject)acl.CreatorObject;

                AddObjectToCheck(creatorObj.ObjId);
            }
        }

        /// <summary>
        /// Stops the replica on the first GUID shared by two replicated objects. The message names
        /// both object ids and is logged as fatal before the exception.
        /// </summary>
        void CheckDuplicatedGuids()
        {
            Dictionary<System.Guid, ReplicatedObjectInfoPusher> objGuids =
                new Dictionary<System.Guid, ReplicatedObjectInfoPusher>();

            foreach(ReplicatedObjectInfoPusher obj in mReplicatedObjects.Values)
            {
                if (objGuids.ContainsKey(obj.GUID))
                {
                    string sErrorMsg = string.Format(
                        "Replica has found a duplicated GUID and will be stopped. ObjId {0} and ObjId {1} have the same GUID {2}. Aborting",
                        obj.ObjectId,
                        objGuids[obj.GUID].ObjectId,
                        obj.GUID);

                    mLog.Fatal(sErrorMsg);

                    throw new Exception(sErrorMsg);
                }
                
                objGuids.Add(obj.GUID, obj);
            }
        }

        /// <summary>
        /// Any exception from the read is logged and turned into null. ProcessAcl then returns null
        /// and ProcessAllACLs drops the id.
        /// </summary>
        Acl GetACL(uint orgId, RepId repId, long aclId, IAclQuery aclReader)
        {
            try
            {
                return aclReader.GetRepAcl(orgId, repId, aclId);
            }
            catch (Exception)
            {
                mLog.ErrorFormat("The aclid {0} (rep:{1}) could not be resolved", aclId, repId);
            }

            return null;
        }

        /// <summary>
        /// Returns null for a missing ACL or one created by the repository server. Otherwise it
        /// works on a clone, collects its entries for SEID rewriting and replaces the creator with
        /// a replicated form. For an object creator, it queues the object and records inherited
        /// parent ACLs that are not already in mACLs.
        /// </summary>
        Acl ProcessAcl(Acl acl, Dictionary<long, Acl> notReplicatedParents)
        {
            if (acl == null)
                return null;

            // Unassigned ACLs from copy branch
            if (acl.CreatorObject is SOTRepositoryServer)
                return null;

            // Make a clone of the ACL to not modify the ACL
            acl = acl.Clone() as Acl;

            if (acl.Entries != null)
            {
                foreach (AclEntry entry in acl.Entries)
                {
                    mAclEntriesToCheck.Add(entry);
                }
            }

            if (acl.CreatorObject is SOTRepository)
            {
                acl.CreatorObject = new SOTReplicatedRepository();
                // ACLs created by the repository itself return here, without any inheritance
                // processing.
                return acl;
            }

            // Asserts that the remaining creator is a SOTRepObject, which the cast below requires.
            CmAssert.AssertFalse(!(acl.CreatorObject is SOTRepObject));

            SOTRepObject repObject = (SOTRepObject)acl.CreatorObject;
            AddObjectToCheck(repObject.ObjId);

            acl.CreatorObject = new SOTReplicatedRepObject(repObject.ObjId);

            if (acl.Inheritance == null)
                return acl;

            foreach (AclInheritanceEntry aclInheritanceEntry in acl.Inheritance)
            {
                if (mACLs.ContainsKey(aclInheritanceEntry.AclId))
                    continue;

                if (notReplicatedParents.ContainsKey(aclInheritanceEntry.AclId))
                    continue;

                // The value stored is the child ACL, which AddNotReplicatedParentAclsCreators uses
                // only to log a parent that cannot be found.
                notReplicatedParents.Add(aclInheritanceEntry.AclId, acl);
            }

            return acl;
        }

        /// <summary>
        /// The first object recorded for an id wins, and its ACL is queued only on that first
        /// addition.
        /// </summary>
        internal void AddReplicatedObject(ReplicatedObjectInfoPusher replicated)
        {
            if (mReplicatedObjects.ContainsKey(replicated.ObjectId))
                return;

            mReplicatedObjects.Add(replicated.ObjectId, replicated);
            PushAclToProcess(replicated.ObjectId, replicated.aclId);
        }

        /// <summary>
        /// Copies the repository name, GUID, server and id into the source description that heads
        /// the package, together with the package flag.
        /// </summary>
        internal static ReplicationOperationInfo GetReplicationSource(
            RepositoryInfo repInfo, bool bIsPackage)
        {
            ReplicationSourceInfo sourceInfo = new ReplicationSourceInfo();
            sourceInfo.RepositoryName = repInfo.Name;
            sourceInfo.GUID = repInfo.GUID;

            sourceInfo.Server = repInfo.Server;

            ReplicationOperationInfo replInfo = new
                ReplicationOperationInfo();

            replInfo.Source = sourceInfo;
            replInfo.RepId = repInfo.Id;
            replInfo.bPackage = bIsPackage;

            return replInfo;
        }

        /// <summary>
        /// Finds the number of the last changeset on the branch, then loads that changeset within
        /// the given transaction.
        /// </summary>
        ChangesetInfo GetBranchChangeset(uint orgId,
            RepId repId, long brId, System.Guid trId)
        {
            long csId = DataQueryFactory.Get().
                GetLastChangesetOnBranch(orgId, repId, brId);

            return DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, csId, trId);
        }

        /// <summary>
        /// Sorts branches in ascending object id. Comparing instead of subtracting keeps the result
        /// correct for any pair of long ids.
        /// </summary>
        class BranchIdComparer : IComparer<BranchInfo>
        {
            int IComparer<BranchInfo>.Compare(BranchInfo x, BranchInfo y)
            {
                if (x.Id < y.Id)
                    return -1;

                if (x.Id > y.Id)
                    return 1;

                return 0;
            }
        }

        /// <summary>
        /// Sorts by changeset number (ChangesetId), not by object id.
        /// </summary>
        class ChangesetComparer : IComparer<ChangesetInfo>
        {
            int IComparer<ChangesetInfo>.Compare(ChangesetInfo x, ChangesetInfo y)
            {
                if (x.ChangesetId < y.ChangesetId)
                    return -1;

                if (x.ChangesetId > y.ChangesetId)
                    return 1;

                return 0;
            }
        }

        uint mOrgId;
        RepId mRepId;
        long mBrId;
        /// <summary>
        /// Every object going into the package, keyed by object id; the values are written last by
        /// FetchReplicatedObjects.
        /// </summary>
        Dictionary<long, ReplicatedObjectInfoPusher> mReplicatedObjects =
            new Dictionary<long, ReplicatedObjectInfoPusher>();
        /// <summary>
        /// ACL id to processed ACL; the value is null until ProcessAllACLs fills it.
        /// </summary>
        Dictionary<long, Acl> mACLs = new Dictionary<long, Acl>();

        /// <summary>
        /// Ids referenced but not yet fetched, used as a set; FetchUnconnected resolves them.
        /// </summary>
        Dictionary<long, long> mObjectsToCheck = new Dictionary<long, long>();
        /// <summary>
        /// Entries of the cloned ACLs whose SEIDs FetchSEIDs rewrites before SerializeACLs.
        /// </summary>
        List<AclEntry> mAclEntriesToCheck = new List<AclEntry>();

        ReplicationParameters mReplicationParams;

        /// <summary>
        /// Set by FetchReviews and read by FetchSEIDs for assignee ids.
        /// </summary>
        List<ReviewInfo> mReviewsToCheck;

        ReplicatorChangesets mChangesets = new ReplicatorChangesets();

        IReplicatorQuery mReplicatorQuery;
        IBackendTreesFetcher mBackendTreesFetcher;

        IAclQuery mAclQuery;
        ISeidQuery mSeidQuery;

        ChangesetIdToObjIdConverter mChangesetIdToObjIdConverter;

        DateTime mStartingDate;
        DateTime mEndDate;

        /// <summary>
        /// Guarded by mCancelLock; written by Cancel and read through IsCanceled between stages.
        /// </summary>
        bool mbIsCancelled = false;
        /// <summary>
        /// Guards mStatus and the progress reset in SetStatus and GetStatus.
        /// </summary>
        object mStatusLock = new object();
        ReplicationStatus mStatus = new ReplicationStatus();

        ReplicatedDataInfo mFinalStatusInfo = new ReplicatedDataInfo();

        /// <summary>
        /// Shared with the queries and the helper replicators, which advance it during each stage.
        /// </summary>
        ReplicatorProgress mProgress = new ReplicatorProgress();

        object mCancelLock = new object();
        /// <summary>
        /// Guards mbIsFetchFinished and is the monitor used by WaitForCancel and CreatePackage.
        /// </summary>
        object mWaitCancelLock = new object();
        // For the canceled package operation countdown
        const int MAX_WAIT_FOR_CANCEL = 120000;

        /// <summary>
        /// Set only in the finally block of CreatePackage.
        /// </summary>
        bool mbIsFetchFinished = false;

        INameFromSeid mNameFromSeid;

        /// <summary>
        /// Written through the ref argument of FilePackageReader.Read in GetPackage.
        /// </summary>
        bool mbIsLastSegment;

        PackageWriter mPackageWriter;
        /// <summary>
        /// Shared by all instances and logs under the "Replication" logger name.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Replication");
    }
}
