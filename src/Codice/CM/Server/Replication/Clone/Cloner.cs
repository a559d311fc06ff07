/*
 * Builds a complete replication package for one repository by pulling every kind of object from
 * the backend and writing it through a PackageWriter. CreatePackage runs Clone, which goes through
 * a fixed sequence of fetch steps: changesets, revisions, branches, items, labels, links,
 * changeset serialization, move realizations, reviews, attributes, SEIDs, optional ACLs and
 * finally the GUID table, then closes the writer. The steps share state. mReplicatedObjects
 * gathers object ids, ACL ids and pending GUIDs, mCsetTranslator is used by the changeset, branch,
 * label and review steps, and mFinalStatusInfo collects counts. Cancel may come from another
 * thread: it sets a flag that Clone checks between steps, and WaitForCancel blocks until
 * CreatePackage signals that fetching has ended. When fetching is done, GetPackage hands out the
 * written file in segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    public class Cloner : IReplicator, ICancelableProcess, ITreeRevisionsReplicator
    {
        /// <summary>
        /// Factory that creates the package writer for the transaction and wires in the query
        /// objects from the factories. Both repInfo and replicationParams must be non-null.
        /// </summary>
        public static Cloner Build(
            uint orgId,
            RepositoryInfo repInfo,
            Guid trId,
            INameFromSeid nameFromSeid,
            ReplicationParameters replicationParams,
            int packageVersion)
        {
            CmAssert.AssertIsNotNull(repInfo);
            CmAssert.AssertIsNotNull(replicationParams);

            Serialization.Replication.PackageWriter writer =
                new Serialization.Replication.PackageWriter(trId,
                    Replicator.GetReplicationSource(repInfo, replicationParams.CreatePackage),
                    packageVersion);

            return new Cloner(orgId, repInfo.Id,
                nameFromSeid,
                ReplicatorQueryFactory.GetClonerQuery(),
                ReplicatorQueryFactory.GetChangesetTreeReplicator(),
                DataQueryFactory.GetAclQuery(),
                DataQueryFactory.GetSeidQuery(),
                replicationParams.FetchAcls,
                writer);
        }

        Cloner(
            uint orgId,
            RepId repId,
            INameFromSeid nameFromSeid,
            IClonerQuery clonerQuery,
            IBackendTreesFetcher backendTreesFetcher,
            IAclQuery aclQuery,
            ISeidQuery seidQuery,
            bool bFetchAcls,
            Serialization.Replication.PackageWriter packageWriter)
        {
            mOrgId = orgId;
            mRepId = repId;
            mNameFromSeid = nameFromSeid;
            mClonerQuery = clonerQuery;
            mbackendTreesFetcher = backendTreesFetcher;
            mAclQuery = aclQuery;
            mSeidQuery = seidQuery;
            // Wraps mSeidQuery in a cache for this org and repository. The per-type fetch steps
            // get the cached query, while FetchSEIDs uses the plain one.
            mCachedSeidQuery = new CachedSeidQuery(mOrgId, mRepId, mSeidQuery);
            mbFetchAcls = bFetchAcls;
            mPackageWriter = packageWriter;
        }

        /// <summary>
        /// Only meaningful after GetPackage, which sets the flag through its ref argument when the
        /// segment it read reached the end of the file.
        /// </summary>
        public bool IsLastSegment()
        {
            return mbIsLastSegment;
        }

        public ReplicationStatus GetStatus()
        {
            lock (mStatusLock) { return mStatus; }
        }

        /// <summary>
        /// Sets the cancel flag under mCancelLock so IsCanceled sees it at the next check in Clone.
        /// It also sets status to OperationAbandoned and cancels the writer. The fetch step already
        /// running is not interrupted; Clone stops only at its next check.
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
        /// The flag is checked under the same lock that CreatePackage uses to set it and pulse.
        /// This means a fetch that finished before this call returns at once instead of waiting for
        /// a pulse that already happened. Otherwise it waits at most MAX_WAIT_FOR_CANCEL
        /// milliseconds.
        /// </summary>
        public void WaitForCancel()
        {
            lock (mWaitCancelLock)
            {
                if (mbIsFetchFinished)
                    return;

                System.Threading.Monitor.Wait(mWaitCancelLock, MAX_WAIT_FOR_CANCEL);
            }
        }

        /// <summary>
        /// Runs the whole clone on the calling thread. On any exception the writer is cancelled and
        /// the exception is rethrown, including the integrity failures thrown by ReplicatedObjects.
        /// </summary>
        public void CreatePackage(Guid trId)
        {
            mLog.Info("Starting to clone");

            Log4NetThreadContext.Init();
            Log4NetThreadContext.InitRepId(mRepId);

            try
            {
                int time = Environment.TickCount;
                Clone(trId);
                mLog.InfoFormat("Time total clone {0} ms", Environment.TickCount - time);
            }
            catch (Exception)
            {
                mPackageWriter.Cancel();
                throw;
            }
            finally
            {
                // Runs on success, cancel and failure alike, so a caller blocked in WaitForCancel
                // is always released.
                lock (mWaitCancelLock)
                {
                    mbIsFetchFinished = true;
                    System.Threading.Monitor.Pulse(mWaitCancelLock);
                }

                Log4NetThreadContext.Clean();
            }

            // After a cancel, status stays OperationAbandoned as set by Cancel and is not moved to
            // FetchingFinished.
            if (IsCanceled())
                return;

            mStatus.Info = mFinalStatusInfo;
            SetStatus(EnumReplicationStatus.FetchingFinished);
        }

        public string GetPackageFile()
        {
            return mPackageWriter.GetFile();
        }

        /// <summary>
        /// Reads up to size bytes at offset from the package file, with the thread logging context
        /// set around the read.
        /// </summary>
        public byte[] GetPackage(long offset, int size)
        {
            Log4NetThreadContext.Init();
            Log4NetThreadContext.InitRepId(mRepId);

            try
            {
                return FilePackageReader.Read(
                    mPackageWriter.GetFile(), offset, size, ref mbIsLastSegment);
            }
            finally
            {
                Log4NetThreadContext.Clean();
            }
        }

        public void DisposeReplicator()
        {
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

        public void SetStatus(long progress)
        {
            lock (mStatusLock) { mStatus.Progress = progress; }
        }

        /// <summary>
        /// Progress during FetchingRevisions is the running count of trees read so far.
        /// SetStatus(long) only replaces Progress; the status set by Clone stays.
        /// </summary>
        public void NotifyNewReadTree()
        {
            ++mReadTrees;
            SetStatus(mReadTrees);
        }

        /// <summary>
        /// Counts the revision for the count written by FetchRevisions and registers it as a
        /// non-reference object owned by ownerId. GUID and aclId are not set here.
        /// ReplicatedObjects.Add queues an object for GUID resolution when its GUID is empty and
        /// ignores an id it already holds.
        /// </summary>
        public void ProcessRevision(RevisionInfo revInfo, int ownerId)
        {
            mRevsCount++;

            Serialization.Replication.ReplicatedObjectInfoPusher replicated =
                new Serialization.Replication.ReplicatedObjectInfoPusher();
            replicated.ObjectId = revInfo.Id;
            replicated.seidId = ownerId;
            replicated.bIsReference = false;
            mReplicatedObjects.Add(replicated);
        }

        public void ProcessRevisionReference(long revId)
        {
        }

        /// <summary>
        /// The order matters. FetchAcls needs the SEID list from FetchSEIDs and the ACL ids
        /// collected by every earlier step. FetchReplicatedObjects must come last so that every
        /// object registered before it can receive its GUID. ResolveParentChangesets runs only
        /// after branches, labels and links have used mCsetTranslator. When cancelled, Clone
        /// returns without closing the writer.
        /// </summary>
        void Clone(Guid trId)
        {
            SetStatus(EnumReplicationStatus.FetchingChangeSets);
            List<ChangesetInfo> changesets = RetrieveChangesets();
            FilterShelveChangesets(changesets);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingRevisions);
            // Only changesets flagged bIsComplete get their trees fetched. SerializeChangesets
            // later writes the whole filtered list, including incomplete ones.
            FetchRevisions(changesets.Where(c => c.bIsComplete).ToList(), trId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingBranches);
            FetchBranches();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingItems);
            FetchItems();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingLabels);
            FetchLabels();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingLinks);
            FetchLinks();

            if (IsCanceled())
                return;

            CloneChangesets.ResolveParentChangesets(changesets, mCsetTranslator);
            SerializeChangesets(changesets);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingMoveRealizations);
            FetchMoveRealizations();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReviews);
            FetchReviews();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingAttributes);
            FetchAttributes();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingSEIDs);
            List<ReplicatedSEID> seids = FetchSEIDs();

            if (IsCanceled())
                return;

            if (mbFetchAcls)
            {
                SetStatus(EnumReplicationStatus.FetchingACLs);
                FetchAcls(seids);
            }

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReferences);
            FetchReplicatedObjects();

            if (IsCanceled())
                return;

            mPackageWriter.Close();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift elements that are still to be visited. It
        /// drops every changeset whose BranchId is -1. For example, with branch ids [3, -1, 5, -1]
        /// the loop removes index 3, then index 1, and leaves [3, 5].
        /// </summary>
        static void FilterShelveChangesets(List<ChangesetInfo> changesets)
        {
            for (int i = changesets.Count - 1; i >= 0; --i)
            {
                if (changesets[i].BranchId == -1L)
                    changesets.RemoveAt(i);
            }
        }

        /// <summary>
        /// Writes the TreeNodes index entry and pushes the count offset before the trees are
        /// written. The revision total is known only after FetchChangesetTrees has returned, so
        /// WriteCount records mRevsCount afterwards. This object is passed in as the tree
        /// replicator that receives revisions.
        /// </summary>
        void FetchRevisions(List<ChangesetInfo> changesets, Guid trId)
        {
            mLog.Info("Fetching revisions");
            mPackageWriter.WriteIndexEntry(ObjectIndex.TreeNodes);
            mPackageWriter.PushCountOffset();
            mbackendTreesFetcher.FetchChangesetTrees(mOrgId, mRepId,
                changesets, this, mPackageWriter, -1L, trId);
            mPackageWriter.WriteCount(mRevsCount);
            mFinalStatusInfo.CreatedRevs = mRevsCount;
        }

        void FetchItems()
        {
            mLog.Info("Fetching items");
            CloneItems.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects, mPackageWriter,
                mFinalStatusInfo, this);
        }

        void FetchBranches()
        {
            mLog.Info("Fetching branch");
            CloneBranches.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects, mPackageWriter,
                mFinalStatusInfo, mCsetTranslator, this);
        }

        List<ChangesetInfo> RetrieveChangesets()
        {
            mLog.Debug("Fetching changesets");
            return CloneChangesets.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects,
                mCsetTranslator, this);
        }

        void FetchReviews()
        {
            mLog.Debug("Fetching reviews");
            CloneReviews.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects, mPackageWriter,
                mFinalStatusInfo, mCsetTranslator, this);
        }

        void FetchAttributes()
        {
            mLog.Debug("Fetching attributes");
            CloneAttributes.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects, mPackageWriter,
                mFinalStatusInfo, this);
        }

        void FetchLabels()
        {
            mLog.Info("Fetching labels");
            CloneLabels.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects, mPackageWriter,
                mFinalStatusInfo, mCsetTranslator, this);
        }

        void FetchLinks()
        {
            mLog.Info("Fetching links");
            CloneLinks.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects, mPackageWriter,
                mFinalStatusInfo, this);
        }

        /// <summary>
        /// Loads the ACLs for every distinct ACL id that earlier steps recorded through
        /// ReplicatedObjects.Add. It then resolves their SEIDs against the list just written by
        /// FetchSEIDs.
        /// </summary>
        void FetchAcls(List<ReplicatedSEID> seids)
        {
            mLog.Debug("Fecthing acls");

            List<Acl> acls = AclsRetriever.GetAcls(
                mOrgId, mRepId, mReplicatedObjects.AclIds, mAclQuery);

            AclsRetriever.ResolveSeids(acls, seids);

            mPackageWriter.SerializeACLs(acls);

            mFinalStatusInfo.CreatedACLs = acls.Count;
        }

        List<ReplicatedSEID> FetchSEIDs()
        {
            mLog.Debug("Fetching seids");

            List<ReplicatedSEID> seids = SeidsRetriever.RetrieveSEIDs(mOrgId, mRepId,
                mClonerQuery.GetSeidIdResolver(mOrgId), mNameFromSeid, mSeidQuery);

            mPackageWriter.SerializeSEIDs(seids);
            return seids;
        }

        void FetchMoveRealizations()
        {
            mLog.Debug("Fetching move realizations");
            CloneMoveRealizations.Fetch(
                mOrgId, mRepId, mClonerQuery, mCachedSeidQuery, mReplicatedObjects,
                mPackageWriter, mFinalStatusInfo, this);
        }

        /// <summary>
        /// Adds every entry of the repository's full GUID table. Objects already known without a
        /// GUID get it filled in; ids not seen before become reference entries. CheckGuidsIntegrity
        /// then throws if any object is still missing a GUID or if two objects share one, so
        /// nothing is serialized in that case.
        /// </summary>
        void FetchReplicatedObjects()
        {
            mLog.Debug("Fetching pending guids");

            Dictionary<Guid, long> guids = DataQueryFactory.Get().GetFullGuidTable(mOrgId, mRepId);
            foreach (KeyValuePair<Guid, long> guid in guids)
            {
                mReplicatedObjects.RegisterReplicatedObjectIfNeeded(mRepId, guid.Value, guid.Key);
            }

            mReplicatedObjects.CheckGuidsIntegrity();
            mPackageWriter.SerializeReplicatedObjects(mReplicatedObjects.Objects);
        }

        /// <summary>
        /// Starting a new phase resets Progress to 0, so progress counts restart for each step.
        /// </summary>
        void SetStatus(EnumReplicationStatus status)
        {
            lock (mStatusLock)
            {
                mStatus.Status = status;
                mStatus.Progress = 0;
            }
        }

        void SerializeChangesets(List<ChangesetInfo> changesets)
        {
            mPackageWriter.SerializeChangesets(changesets);
            mFinalStatusInfo.CreatedChangesets = changesets.Count;
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly ChangesetTranslator mCsetTranslator = new ChangesetTranslator();
        readonly ReplicatedObjects mReplicatedObjects = new ReplicatedObjects();
        readonly object mStatusLock = new object();
        readonly object mCancelLock = new object();

        readonly ReplicationStatus mStatus =
            new ReplicationStatus();

        readonly Serialization.Replication.PackageWriter mPackageWriter;
        readonly IClonerQuery mClonerQuery;
        readonly IBackendTreesFetcher mbackendTreesFetcher;
        /// <summary>
        /// Monitor.Wait takes milliseconds, so this caps WaitForCancel at two minutes.
        /// </summary>
        readonly int MAX_WAIT_FOR_CANCEL = 120000;

        readonly object mWaitCancelLock = new object();

        bool mbIsCancelled;
        bool mbIsFetchFinished;
        readonly ReplicatedDataInfo mFinalStatusInfo =
            new ReplicatedDataInfo();

        readonly INameFromSeid mNameFromSeid;
        readonly IAclQuery mAclQuery;
        readonly ISeidQuery mSeidQuery;
        readonly CachedSeidQuery mCachedSeidQuery;

        bool mbIsLastSegment;
        readonly bool mbFetchAcls;
        uint mRevsCount;
        long mReadTrees;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
