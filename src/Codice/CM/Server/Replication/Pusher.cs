/*
 * Imports a package in a fixed sequence of stages run by DoPush: objects and SEIDs are reconciled,
 * a replication log entry is saved, ACLs and changesets are reconciled, and then references,
 * branches, items, revisions, changesets, labels, links, move realizations, reviews, attributes
 * and ACLs are written before the branch heads are updated. The stages share translators built
 * during reconciliation, so each later stage depends on the earlier ones having filled them. The
 * cancel flag is checked between stages, and when it is set DoPush returns without running the
 * remaining stages. Status and basic info are read and written under mStatusLock; Push signals the
 * end of the run on mWaitCancelLock so WaitForCancel can return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Imports a replication package written by PackageWriter into a repository. The objects are
    /// matched to the destination by GUID first; the ones missing there get destination ids and
    /// are written through the block store and the data store, and the branch heads are moved
    /// last. The file data of the new revisions arrives afterwards through InsertDataPacket, which
    /// maps source revision ids to destination ones through Translate.
    /// Status, cancel and the pushed revisions may be asked from other threads.
    /// </summary>
    public class Pusher : IObjectTranslator
    {
        /// <summary>
        /// Only stores the arguments and builds the SEID, timestamp and comment adjusters; the
        /// package is not opened until Push runs.
        /// </summary>
        public Pusher(
            uint orgId,
            RepId repId,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            mOrgId = orgId;
            mRepId = repId;
            mPackageFile = packageFile;
            mTrId = trId;
            mUser = user;
            mClientMachine = clientMachine;

            mSeidTranslator = new SeidTranslator(translationMode, translationTable);
            mTimestampAdjuster = new TimestampAdjuster(timespan);
            // No comment limit: comments are kept as they come.
            mCommentAdjuster = new CommentAdjuster(0);

            mStatus.Status = EnumReplicationStatus.OperationStartingPush;
        }

        /// <summary>
        /// Read under the same lock DoPush uses when it fills repository, log entry and branch
        /// data, so a reader on another thread never sees a half-written field.
        /// </summary>
        public ReplicationOperationBasicInfo ReplicationOperationBasicInfo
        {
            get
            {
                lock (mStatusLock)
                {
                    return mBasicInfo;
                }
            }
        }

        /// <summary>
        /// Progress is refreshed from mProgress on every call, and the same status object that
        /// SetStatus keeps changing is returned.
        /// </summary>
        public ReplicationStatus GetStatus()
        {
            lock (mStatusLock)
            {
                mStatus.Progress = mProgress.GetProgress();
                return mStatus;
            }
        }

        public void Push()
        {
            // The logging context belongs to the calling thread, so it is set up here and cleaned
            // in the finally block.
            Log4NetThreadContext.Init();
            Log4NetThreadContext.InitRepId(mRepId);

            try
            {
                int iniTime = Environment.TickCount;
                DoPush();
                mLog.InfoFormat("Time total push {0} ms", Environment.TickCount - iniTime);
            }
            finally
            {
                // Runs even when DoPush throws or returns early after a cancel, so WaitForCancel
                // never waits for a push that has already ended. Monitor.Pulse wakes only one
                // waiting thread.
                lock (mWaitCancelLock)
                {
                    mbIsPushFinished = true;
                    Monitor.Pulse(mWaitCancelLock);
                }

                Log4NetThreadContext.Clean();
            }
        }

        /// <summary>
        /// Cancel only raises the flag; DoPush notices it at its next check between stages.
        /// </summary>
        public void Cancel()
        {
            lock (mCancelLock)
            {
                // Push polls the flag between steps, so a step already running finishes first.
                mbIsCancelled = true;
            }

            // Once the status is abandoned, SetStatus ignores every later status change, including
            // PushingFinished.
            SetStatus(EnumReplicationStatus.OperationAbandoned);
        }

        /// <summary>
        /// The finished flag is tested under the same lock Push uses before pulsing, so a pulse
        /// sent before this call cannot be missed. Monitor.Wait gives up after MAX_WAIT_FOR_CANCEL
        /// milliseconds, two minutes, and the method returns the same way whether Push finished or
        /// not.
        /// </summary>
        public void WaitForCancel()
        {
            lock (mWaitCancelLock)
            {
                if (mbIsPushFinished)
                    return;

                Monitor.Wait(mWaitCancelLock, MAX_WAIT_FOR_CANCEL);
            }
        }

        /// <summary>
        /// The file revisions created by the import, with their source ids, so their data can be
        /// read from the source and sent here.
        /// </summary>
        public List<RevisionInfo> GetSrcFileRevisions()
        {
            // Holds only file revisions, because WriteRevisions does not add directories to
            // mPushedFiles, and the list stays empty until that stage runs. The revisions carry
            // source ids; the destination ids are in each PushedFile.
            List<RevisionInfo> result = new List<RevisionInfo>(mPushedFiles.Count);

            foreach (PushedFile pushedFile in mPushedFiles)
                result.Add(pushedFile.SrcRevInfo);

            return result;
        }

        public List<PushedFile> GetPushedFiles()
        {
            // The field itself is returned, so a caller holding it sees WriteRevisions keep adding
            // to it on the push thread.
            return mPushedFiles;
        }

        /// <summary>
        /// Maps a source object id of the package to its destination id, -1 when it is unknown.
        /// </summary>
        public long Translate(long objId)
        {
            // The translator exists only after ReconcileObjects runs, so any earlier call, or a
            // call for an id missing from the package, yields -1.
            if (mObjTranslator == null)
                return -1;

            ReplicatedObjectInfoPusher obj = mObjTranslator.GetSrcObj(objId);
            if (PusherObjectOperator.IsNull(ref obj))
                return -1;

            // Returns the ObjectId of the stored entry, which CreateReferences replaces with the
            // new reference row's id; TranslateObjectId instead asks the translator through
            // GetDstObjectId.
            return obj.ObjectId;
        }

        void DoPush()
        {
            // The reader is closed in the finally block whatever happens, but the package file is
            // disposed only after an uncanceled run that did not throw.
            PackageReader reader = new PackageReader(mPackageFile);

            try
            {
                lock (mStatusLock)
                {
                    // Assigned under the status lock because ReplicationOperationBasicInfo may be
                    // read at the same time from another thread.
                    mBasicInfo.repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(mOrgId, mRepId);
                }

                SetStatus(EnumReplicationStatus.ReconcilingObjects);
                ReconcileObjects(reader);

                if (IsCanceled())
                    return;

                // Saved only after reconciliation and its cancel check, so a push canceled during
                // reconciliation writes no log entry.
                long replicationLogId = SaveReplicationLog(reader.GetSource());
                lock (mStatusLock)
                {
                    mBasicInfo.replicationLogEntryId = replicationLogId;
                }

                // These builders all take the log id, so they can only be created once the log
                // entry exists.
                mRepObjBuilder = new RepObjectReplicated(
                    replicationLogId, mSeidTranslator, mObjTranslator, mAclTranslator);
                mReferenceBuilder = new ReferenceBuilder(mOrgId, mRepId, replicationLogId);
                mHeadsPusher = new HeadsPusher(mOrgId, mRepId, mObjTranslator, mCsetTranslator);

                SetStatus(EnumReplicationStatus.ReconcilingACLs);
                // ACLs are reconciled here, while ids are being matched, but they are kept and
                // only written by WriteAcls near the end, after the objects they belong to have
                // been written.
                IList acls = ReconcileAcls(reader);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingReferences);
                List<DataObjectBase> references = new List<DataObjectBase>();
                // Filled by ChangesetsReconciler with changesets the destination already holds but
                // must complete; WriteBranches and CompleteChangesets both read it later.
                Dictionary<long, ChangesetInfo> changesetsToComplete =
                    new Dictionary<long, ChangesetInfo>();
                IList changesets = ReconcileChangesets(reader, changesetsToComplete, references);
                // CreateReferences appends to the same list the reconciler filled, so one
                // SaveReferences call writes both sets of references.
                CreateReferences(references);

                DataStoreFactory.GetBlockStore().SaveReferences(
                    mOrgId, mRepId, references, mTrId, mProgress);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingBranches);
                // Branches are written before items, revisions and changesets, whose BranchId
                // fields are translated through the object translator.
                List<BranchInfo> pushedBranches = WriteBranches(reader, changesets, changesetsToComplete);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingItems);
                // Items come before revisions because each new revision translates its ItemId.
                WriteItems(reader, replicationLogId);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingRevisions);
                WriteRevisions(reader, replicationLogId);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingChangeSets);
                // Changesets come after revisions because they translate RootRevId, and completing
                // changesets needs those translated root revisions too.
                List<ChangesetInfo> newChangesets = WriteChangesets(changesets, replicationLogId);
                CompleteChangesets(changesetsToComplete);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingLabels);
                // Labels get the same timestamp and comment adjustments as the other objects
                // before they are written.
                IList labels = reader.ReadObjects(ObjectIndex.Labels);
                mTimestampAdjuster.Adjust(labels);
                mCommentAdjuster.Adjust(labels);
                LabelsWriter.WriteLabels(
                    mOrgId, mRepId, labels, mTrId,
                    mObjTranslator, mCsetTranslator, mRepObjBuilder,
                    mReplicatedData, mProgress);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingLinks);
                LinksPusher linksPusher = new LinksPusher(
                    mOrgId, mRepId, mProgress, reader,
                    mTimestampAdjuster, mCommentAdjuster, mReplicatedData,
                    mObjTranslator, mCsetTranslator, mSeidTranslator,
                    newChangesets, mAclTranslator.GetDstRepositoryAclId());
                // Links, link realizations and revision merges are written in that order; the
                // merge links collected here feed the branch head update at the end of the push.
                linksPusher.WriteLinks(mTrId);
                linksPusher.WriteLinkRealizations(mTrId);
                linksPusher.WriteRevisionMerges(mTrId);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingMoveRealizations);
                WriteMoveRealizations(reader);

                if (IsCanceled())
                    return;

                WriteReviews(reader, replicationLogId);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingAttributes);
                WriteAttributes(reader, replicationLogId);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.PushingACLs);
                WriteAcls(acls);

                if (IsCanceled())
                    return;

                SetStatus(EnumReplicationStatus.ProcessingBranches);
                // Heads are moved last, once every changeset and merge link they may point at
                // exists.
                mHeadsPusher.UpdateBranchHeads(linksPusher.GetMergeLinks(), mTrId);

                SetBasicInfoBranches(pushedBranches, changesets);
            }
            finally
            {
                // A return inside the try block still passes through here, so the reader is closed
                // on cancel as well as on error.
                reader.Close();
            }

            // A cancel that arrives during the last stages skips the disposal and the finished
            // status, so the package file is kept.
            if (IsCanceled())
                return;

            // The package has been imported whole, so its file is no longer needed.
            reader.DisposePackage();

            lock (mStatusLock)
            {
                // The counters gathered by every stage become the status information callers
                // receive at the end.
                mStatus.Info = mReplicatedData;
            }

            SetStatus(EnumReplicationStatus.PushingFinished);
        }

        void ReconcileObjects(PackageReader reader)
        {
            // Each replicated object is stored under its source id; mSrcObjIds keeps the same ids
            // in package order for CreateReferences.
            IList replicatedObjects = reader.ReadObjects(ObjectIndex.ReplicatedObjects);

            mObjTranslator = new ObjectTranslator(mOrgId, mRepId, replicatedObjects.Count);
            mProgress.SetTotal(replicatedObjects.Count);

            foreach (ReplicatedObjectInfoPusher replObj in replicatedObjects)
            {
                mObjTranslator.Add(replObj.ObjectId, replObj);
                mSrcObjIds.Add(replObj.ObjectId);
                mProgress.Increment();
            }

            // SEIDs are registered before they are created in the store, so their destination
            // versions are known when CreateSeidsForPush runs.
            foreach (ReplicatedSEID seid in reader.ReadObjects(ObjectIndex.SEIDs))
                mSeidTranslator.AddSeid(mOrgId, seid);

            // The pushed users exist in the repository before the objects they own are written.
            DataStoreFactory.GetSeidStore().CreateSeidsForPush(
                mOrgId, mRepId, new List<SEID>(mSeidTranslator.GetDstSeids()));

            // ReconcileObjectIds builds the changeset translator, and the null-owner protection
            // that follows needs both translators, so the order of these two calls matters.
            mCsetTranslator = mObjTranslator.ReconcileObjectIds();
            mSeidTranslator.SetTranslatorForNullOwnerProtection(mObjTranslator, mCsetTranslator);

            mAclTranslator = new AclTranslator(mOrgId, mRepId);
        }

        /// <summary>
        /// The package source is stored once per server and repository; each import gets its own
        /// log entry, which every object it writes is tied to.
        /// </summary>
        long SaveReplicationLog(ReplicationOperationInfo replInfo)
        {
            // With no package source info, a source with no server, repository or GUID is saved
            // for this log entry.
            ReplicationSourceInfo sourceInfo = replInfo == null ? null : replInfo.Source;

            ReplicationSource source = new ReplicationSource();

            if (sourceInfo != null)
            {
                source.Server = sourceInfo.Server;
                source.Repository = sourceInfo.RepositoryName;
                source.GUID = sourceInfo.GUID;

                ReplicationSourceInfo existing = DataQueryFactory.Get().GetReplicationSourceInfo(
                    mOrgId, mRepId, sourceInfo.GUID);

                if (existing != null)
                    source.ObjId = existing.Id;
            }

            // An ObjId of -1 means no stored source matched, so the new one is saved; its ObjId is
            // read right after for the log entry.
            if (source.ObjId == -1)
                DataStoreFactory.Get().SaveReplicationSource(mOrgId, mRepId, source);

            ReplicationLog log = new ReplicationLog();
            log.Owner = mUser;
            log.FidReplicationSource = source.ObjId;
            log.bPackage = replInfo != null && replInfo.bPackage;

            DataStoreFactory.Get().SaveReplicationLog(mOrgId, mRepId, log, mTrId);

            // The id is read from the log object after SaveReplicationLog, and every later stage
            // ties its objects to it.
            return log.ObjId;
        }

        IList ReconcileAcls(PackageReader reader)
        {
            IList acls = reader.ReadACLs();

            // Creators of an unknown kind can't be tied to anything in the destination.
            for (int i = acls.Count - 1; i >= 0; i--)
            {
                // The loop runs from the end, so RemoveAt only shifts entries that have already
                // been checked.
                if (((Acl)acls[i]).CreatorObject == null)
                    acls.RemoveAt(i);
            }

            // Cached under the source ids; reconciling then rewrites AclId in place.
            foreach (Acl acl in acls)
                mAclTranslator.CacheSrcAcl(acl);

            // Also fills mAclsToMerge with the ACLs the destination already has, which WriteAcls
            // merges instead of creating.
            AclsReconciler.ReconcileAcls(
                mOrgId, mRepId, acls, mAclsToMerge,
                mAclTranslator, mObjTranslator, mProgress);

            return acls;
        }

        IList ReconcileChangesets(
            PackageReader reader,
            Dictionary<long, ChangesetInfo> changesetsToComplete,
            List<DataObjectBase> references)
        {
            IList changesets = reader.ReadObjects(ObjectIndex.Changesets);
            mTimestampAdjuster.Adjust(changesets);
            mCommentAdjuster.Adjust(changesets);

            mProgress.SetTotal(changesets.Count);

            ChangesetsReconciler.ReconcileChangesets(
                mOrgId, mRepId, changesets, changesetsToComplete, references,
                mObjTranslator, mCsetTranslator, mHeadsPusher, mReferenceBuilder);

            return changesets;
        }

        /// <summary>
        /// Objects the package carries only as references, and that the destination doesn't have
        /// at all, get a reference row so the objects written later can point at them.
        /// </summary>
        void CreateReferences(List<DataObjectBase> references)
        {
            foreach (long srcObjId in mSrcObjIds)
            {
                ReplicatedObjectInfoPusher replObj = mObjTranslator.GetSrcObj(srcObjId);

                // Skips full objects, objects the destination already has, and objects that
                // already have a reference row.
                if (!replObj.bIsReference || replObj.bExists || replObj.bExistsReference)
                    continue;

                DataObjectBase reference = mReferenceBuilder.CreateReference(replObj);
                references.Add(reference);

                // The reference's ObjId is read as soon as it is created, before SaveReferences
                // runs. Marking bExistsReference makes the later writers also list the object for
                // FixReferences once its real data is written.
                replObj.ObjectId = reference.ObjId;
                replObj.bExistsReference = true;
                // Stores the changed entry under the same source id.
                mObjTranslator.Add(srcObjId, replObj);
            }
        }

        List<BranchInfo> WriteBranches(
            PackageReader reader,
            IList newChangesets,
            Dictionary<long, ChangesetInfo> changesetsToComplete)
        {
            IList branches = reader.ReadObjects(ObjectIndex.Branches);
            mTimestampAdjuster.Adjust(branches);
            mCommentAdjuster.Adjust(branches);

            // Branches that get complete changesets, whether new or already known.
            HashSet<long> completedCsetBranches = new HashSet<long>();
            // Every changeset read from the package is checked, not only the new ones; only
            // complete ones mark their branch.
            foreach (ChangesetInfo csInfo in newChangesets)
            {
                if (csInfo.bIsComplete)
                    completedCsetBranches.Add(csInfo.BranchId);
            }

            foreach (ChangesetInfo csInfo in changesetsToComplete.Values)
                completedCsetBranches.Add(csInfo.BranchId);

            return BranchesWriter.WriteBranches(
                mOrgId, mRepId, branches, mTrId, mUser, mClientMachine,
                mObjTranslator, mCsetTranslator, mRepObjBuilder, mHeadsPusher,
                mReplicatedData, completedCsetBranches, mProgress);
        }

        void WriteItems(PackageReader reader, long replicationLogId)
        {
            IList items = reader.ReadObjects(ObjectIndex.Items);
            mTimestampAdjuster.Adjust(items);
            mCommentAdjuster.Adjust(items);

            List<ItemInfo> newItems = new List<ItemInfo>();
            List<RepObjectInfo> fixedReferences = new List<RepObjectInfo>();

            foreach (ItemInfo srcItem in items)
            {
                ReplicatedObjectInfoPusher replItem = mObjTranslator.GetSrcObj(srcItem.Id);

                // Items missing from the package's object list, or already present in the
                // destination, are not written.
                if (PusherObjectOperator.IsNull(ref replItem) || replItem.bExists)
                    continue;

                ItemInfo item = new ItemInfo();
                item.Type = srcItem.Type;
                item.Name = srcItem.Name;
                mRepObjBuilder.FillRepObject(
                    item, replItem, srcItem.Id, srcItem.Name, srcItem.Comment, srcItem.UtcTimeStamp);

                // An item that had a reference row goes into both lists: it is saved, and then its
                // reference is fixed to point at it.
                if (replItem.bExistsReference)
                    fixedReferences.Add(item);

                newItems.Add(item);
            }

            // The progress total is reset to the number of items actually written, not the number
            // read.
            mProgress.SetTotal(newItems.Count);

            DataStoreFactory.GetBlockStore().SaveItems(
                mOrgId, mRepId, newItems, replicationLogId, mTrId, mProgress);

            DataStoreFactory.GetBlockStore().FixReferences(
                mOrgId, mRepId, fixedReferences, ObjectType.Item, replicationLogId, mTrId, mProgress);

            mReplicatedData.CreatedItems += newItems.Count;
        }

        /// <summary>
        /// Revisions new to the destination are written with destination ids for themselves, their
        /// item, branch, parent revision and changeset, and so are the children of new
        /// directories. New file revisions are kept, so their data can be brought afterwards.
        /// </summary>
        void WriteRevisions(PackageReader reader, long replicationLogId)
        {
            IList children;
            // The reader also returns the directory children of the package through the out
            // parameter.
            IList revisions = reader.ReadTreeNodes(out children);
            mTimestampAdjuster.Adjust(revisions);

            List<RevisionInfo> newRevisions = new List<RevisionInfo>();
            List<RepObjectInfo> fixedReferences = new List<RepObjectInfo>();
            HashSet<long> newDirectories = new HashSet<long>();

            mProgress.SetTotal(revisions.Count);

            foreach (RevisionInfo srcRev in revisions)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher replRev = mObjTranslator.GetSrcObj(srcRev.Id);

                if (PusherObjectOperator.IsNull(ref replRev) || replRev.bExists)
                    continue;

                RevisionInfo rev = new RevisionInfo();
                rev.Type = srcRev.Type;
                rev.Size = srcRev.Size;
                rev.Hash = srcRev.Hash;
                rev.RepId = mRepId;
                // Ids missing from the translator become -1; for example a revision with no parent
                // revision keeps ParentId -1.
                rev.ItemId = TranslateObjectId(srcRev.ItemId);
                rev.BranchId = TranslateObjectId(srcRev.BranchId);
                rev.ParentId = TranslateObjectId(srcRev.ParentId);
                rev.Changeset = mCsetTranslator.GetDestinationCsetIdFromSourceCsetId(srcRev.Changeset);

                mRepObjBuilder.FillRevisionRepObject(
                    rev, replRev, srcRev.Id, srcRev.Comment, srcRev.UtcTimeStamp, srcRev.Changeset);
                rev.FIdAcl = mAclTranslator.GetAclId(replRev, true);

                newRevisions.Add(rev);

                if (replRev.bExistsReference)
                    fixedReferences.Add(rev);

                // Directories are remembered by their source id because the package's child
                // entries still refer to source revision ids.
                if (rev.Type == EnumRevisionType.enDirectory)
                {
                    newDirectories.Add(srcRev.Id);
                    continue;
                }

                PushedFile pushedFile = new PushedFile();
                pushedFile.SrcRevInfo = srcRev;
                // The destination id is taken from rev right after FillRevisionRepObject, before
                // SaveRevisions is called.
                pushedFile.DstRevId = rev.Id;
                mPushedFiles.Add(pushedFile);
            }

            DataStoreFactory.GetBlockStore().SaveRevisions(
                mOrgId, mRepId, newRevisions, fixedReferences, replicationLogId, mTrId, mProgress);

            List<ChildItem> newChildren = new List<ChildItem>();
            foreach (ChildItem child in children)
            {
                // Only children of directories written by this push are saved; directories the
                // destination already had keep their existing children.
                if (!newDirectories.Contains(child.DirectoryRevisionId))
                    continue;

                // The ids are translated in place on the child objects the reader returned.
                child.DirectoryRevisionId = TranslateObjectId(child.DirectoryRevisionId);

                if (!(child is ChildXlink))
                    child.FileRevisionId = TranslateObjectId(child.FileRevisionId);

                newChildren.Add(child);
            }

            mProgress.SetTotal(newChildren.Count);

            // SaveChildItems is not called when no new directory has children.
            if (newChildren.Count > 0)
            {
                DataStoreFactory.GetBlockStore().SaveChildItems(
                    mOrgId, mRepId, newChildren, mProgress);
            }

            mReplicatedData.CreatedRevs += newRevisions.Count;
        }

        /// <summary>
        /// ChangesetsReconciler left only the changesets missing in the destination in the list,
        /// with their destination numbers and parents already mapped.
        /// </summary>
        List<ChangesetInfo> WriteChangesets(IList changesets, long replicationLogId)
        {
            List<ChangesetInfo> newChangesets = new List<ChangesetInfo>();
            List<RepObjectInfo> fixedReferences = new List<RepObjectInfo>();

            foreach (ChangesetInfo srcCset in changesets)
            {
                ReplicatedObjectInfoPusher replCset = mObjTranslator.GetSrcObj(srcCset.Id);

                ChangesetInfo cset = new ChangesetInfo();
                // The changeset number and the parent go through the changeset translator; the
                // branch and the root revision go through the object translator.
                cset.ChangesetId = mCsetTranslator.GetDestinationCsetIdFromSourceCsetId(
                    srcCset.ChangesetId);
                cset.ParentId = mCsetTranslator.GetDestinationParentIdFromSourceObjectId(
                    srcCset.ParentId);
                cset.BranchId = TranslateObjectId(srcCset.BranchId);
                cset.RootRevId = TranslateObjectId(srcCset.RootRevId);
                cset.bIsComplete = srcCset.bIsComplete;
                cset.RepId = mRepId;

                // Changesets get an empty name; only the comment and timestamp come from the
                // source.
                mRepObjBuilder.FillRepObject(
                    cset, replCset, srcCset.Id, string.Empty, srcCset.Comment, srcCset.UtcTimeStamp);

                if (replCset.bExistsReference)
                    fixedReferences.Add(cset);

                newChangesets.Add(cset);
            }

            mProgress.SetTotal(newChangesets.Count);

            DataStoreFactory.GetBlockStore().SaveChangesets(
                mOrgId, mRepId, newChangesets, fixedReferences, replicationLogId, mTrId, mProgress);

            mReplicatedData.CreatedChangesets += newChangesets.Count;

            return newChangesets;
        }

        /// <summary>
        /// Changesets the destination held incomplete become complete once their tree has arrived.
        /// </summary>
        void CompleteChangesets(Dictionary<long, ChangesetInfo> changesetsToComplete)
        {
            foreach (ChangesetInfo srcCset in changesetsToComplete.Values)
            {
                ReplicatedObjectInfoPusher replCset = mObjTranslator.GetSrcObj(srcCset.Id);
                if (PusherObjectOperator.IsNull(ref replCset))
                    continue;

                ChangesetInfo dstCset = DataQueryFactory.Get().FindChangesetByObjectId(
                    mOrgId, mRepId, replCset.ObjectId);

                // Skips changesets that are missing from the destination or were already
                // completed.
                if (dstCset == null || dstCset.bIsComplete)
                    continue;

                // The root revision id is translated from the source id and is -1 when the
                // translator does not know it.
                DataStoreFactory.Get().UpdateChangesetAsComplete(
                    mOrgId, mRepId, dstCset.Id, TranslateObjectId(srcCset.RootRevId), mTrId);
            }
        }

        void WriteMoveRealizations(PackageReader reader)
        {
            IList moveReals = reader.ReadObjects(ObjectIndex.MoveReals);
            mTimestampAdjuster.Adjust(moveReals);

            mProgress.SetTotal(moveReals.Count);

            foreach (ReplicatedMoveRealization moveReal in moveReals)
            {
                mProgress.Increment();

                // Move realizations are written one at a time, with their item and directory
                // revisions translated and their owner taken from the SEID translator.
                ReplicatedObjectInfoPusher replMove = mObjTranslator.GetSrcObj(moveReal.Id);
                if (PusherObjectOperator.IsNull(ref replMove) || replMove.bExists)
                    continue;

                DataStoreFactory.Get().CreateMoveRealization(
                    mOrgId,
                    mRepId,
                    TranslateObjectId(moveReal.ItemId),
                    moveReal.SrcCMPath,
                    TranslateObjectId(moveReal.SrcDirRevId),
                    moveReal.DstCMPath,
                    TranslateObjectId(moveReal.DstDirRevId),
                    moveReal.UtcTimeStamp.Ticks,
                    replMove.GUID,
                    mSeidTranslator.GetDstProtectedRepObjOwner(replMove.seidId),
                    mTrId);

                mReplicatedData.CreatedMoveReals++;
            }
        }

        void WriteReviews(PackageReader reader, long replicationLogId)
        {
            IList reviews = reader.ReadObjects(ObjectIndex.Reviews);
            mTimestampAdjuster.Adjust(reviews);

            List<ReviewInfo> appliedReviews = new List<ReviewInfo>();

            foreach (ReviewInfo srcReview in reviews)
            {
                ReplicatedObjectInfoPusher replReview = mObjTranslator.GetSrcObj(srcReview.Id);
                if (PusherObjectOperator.IsNull(ref replReview) || replReview.bExists)
                    continue;

                // The destination id for the review is fetched once and used both to create it and
                // to rewrite srcReview below.
                long dstId = mObjTranslator.GetDstObjectId(srcReview.Id, replReview);
                long targetId = TranslateObjectId(srcReview.TargetId);

                DataStoreFactory.Get().CreateReview(
                    mOrgId,
                    mRepId,
                    dstId,
                    srcReview.Title,
                    targetId,
                    srcReview.StatusId,
                    mSeidTranslator.GetDstSeid(srcReview.FIdAssignee),
                    (int)srcReview.TargetType,
                    srcReview.UtcTimeStamp,
                    srcReview.UtcModifiedTimeStamp,
                    replicationLogId,
                    replReview.GUID,
                    srcReview.MergeRequestStatus,
                    TranslateObjectId(srcReview.MergeDestinationBranchId),
                    mSeidTranslator.GetDstProtectedRepObjOwner(replReview.seidId),
                    mTrId);

                // srcReview is rewritten in place, so the triggers are notified with destination
                // ids.
                srcReview.Id = dstId;
                srcReview.TargetId = targetId;
                appliedReviews.Add(srcReview);

                mReplicatedData.CreatedReviews++;
            }

            IList comments = reader.ReadObjects(ObjectIndex.ReviewComments);
            mTimestampAdjuster.Adjust(comments);

            // Comments are written for any review, new or existing; a review id the translator
            // does not know becomes -1.
            foreach (ReviewCommentInfo srcComment in comments)
            {
                ReplicatedObjectInfoPusher replComment = mObjTranslator.GetSrcObj(srcComment.Id);
                if (PusherObjectOperator.IsNull(ref replComment) || replComment.bExists)
                    continue;

                DataStoreFactory.Get().CreateReviewComment(
                    mOrgId,
                    mRepId,
                    TranslateObjectId(srcComment.ReviewId),
                    TranslateObjectId(srcComment.RevisionId),
                    srcComment.LocationSpec,
                    srcComment.Comment,
                    (ulong)srcComment.UtcTimeStamp.Ticks,
                    replicationLogId,
                    replComment.GUID,
                    mSeidTranslator.GetDstProtectedRepObjOwner(replComment.seidId),
                    mTrId);

                mReplicatedData.CreatedReviewComments++;
            }

            // Called after both loops, even when no review was created.
            MergebotTriggerNotify.BranchesReviewsChanged(mOrgId, mRepId, appliedReviews, mTrId);
        }

        void WriteAttributes(PackageReader reader, long replicationLogId)
        {
            IList attributes = reader.ReadObjects(ObjectIndex.Attributes);
            mTimestampAdjuster.Adjust(attributes);
            mCommentAdjuster.Adjust(attributes);

            foreach (AttributeInfo srcAttr in attributes)
            {
                ReplicatedObjectInfoPusher replAttr = mObjTranslator.GetSrcObj(srcAttr.Id);
                if (PusherObjectOperator.IsNull(ref replAttr) || replAttr.bExists)
                    continue;

                DataStoreFactory.Get().CreateAttribute(
                    mOrgId,
                    mRepId,
                    mObjTranslator.GetDstObjectId(srcAttr.Id, replAttr),
                    srcAttr.Name,
                    srcAttr.Comment,
                    (ulong)srcAttr.UtcTimeStamp.Ticks,
                    replAttr.GUID,
                    mAclTranslator.GetAclId(replAttr, false),
                    mSeidTranslator.GetDstProtectedRepObjOwner(replAttr.seidId),
                    replicationLogId,
                    mTrId);

                mReplicatedData.CreatedAttributes++;
            }

            IList attributeReals = reader.ReadObjects(ObjectIndex.AttributeReals);
            mTimestampAdjuster.Adjust(attributeReals);

            List<ReplicatedAttributeRealization> appliedAttReals =
                new List<ReplicatedAttributeRealization>();

            foreach (ReplicatedAttributeRealization attReal in attributeReals)
            {
                ReplicatedObjectInfoPusher replAttReal = mObjTranslator.GetSrcObj(attReal.Id);
                if (PusherObjectOperator.IsNull(ref replAttReal) || replAttReal.bExists)
                    continue;

                long dstAttrId = TranslateObjectId(attReal.AttributeId);
                long dstSrcObjId = TranslateObjectId(attReal.SourceObject);

                // A realization whose attribute or target object cannot be translated is logged
                // and skipped, and is not counted.
                if (dstAttrId == -1 || dstSrcObjId == -1)
                {
                    mLog.ErrorFormat(
                        "The attribute realization {0} can't be linked (attribute {1}, object {2})",
                        attReal.Id, attReal.AttributeId, attReal.SourceObject);
                    continue;
                }

                DataStoreFactory.Get().CreateAttributeRealization(
                    mOrgId,
                    mRepId,
                    dstAttrId,
                    dstSrcObjId,
                    attReal.Value,
                    (ulong)attReal.UtcTimeStamp.Ticks,
                    replAttReal.GUID,
                    mSeidTranslator.GetDstProtectedRepObjOwner(replAttReal.seidId),
                    replicationLogId,
                    mTrId);

                appliedAttReals.Add(attReal);
                mReplicatedData.CreatedAttributeReals++;
            }

            // The object translator is passed along with the realizations, which still carry
            // source ids.
            MergebotTriggerNotify.BranchesAttributesChanged(
                mOrgId, mRepId, appliedAttReals, mObjTranslator, mTrId);
        }

        /// <summary>
        /// New ACLs are created with destination creators, inheritance and SEIDs. ACLs of objects
        /// the destination already had are merged into the ACL those objects have there.
        /// </summary>
        void WriteAcls(IList acls)
        {
            mProgress.SetTotal(acls.Count);

            foreach (Acl acl in acls)
            {
                mProgress.Increment();

                TranslateAclEntries(acl);
                TranslateAclInheritance(acl);

                // AclId was rewritten in place during reconciliation, so this lookup uses the id
                // the reconciler stored. When the stored ACL cannot be found, the entry is skipped
                // without a log message.
                if (mAclsToMerge.ContainsKey(acl.AclId))
                {
                    Acl dstAcl = DataQueryFactory.GetAclQuery().GetRepAcl(mOrgId, mRepId, acl.AclId);
                    if (dstAcl == null)
                        continue;

                    dstAcl.Merge(acl);
                    DataStoreFactory.GetAclStore().UpdateAcl(mOrgId, dstAcl, mTrId);
                    continue;
                }

                // The repository ACL is never created here.
                if (acl.CreatorObject is SOTReplicatedRepository)
                    continue;

                SOTReplicatedRepObject creator = acl.CreatorObject as SOTReplicatedRepObject;
                if (creator == null)
                    continue;

                // The creator is rebuilt as an object of this repository, with its id translated
                // from the source.
                acl.CreatorObject = new SOTRepObject(mRepId, TranslateObjectId(creator.ObjId));
                DataStoreFactory.GetAclStore().CreateAcl(mOrgId, acl, mTrId);

                mReplicatedData.CreatedACLs++;
            }
        }

        /// <summary>
        /// The package writes each entry's SEID as the source SEID id in text.
        /// </summary>
        void TranslateAclEntries(Acl acl)
        {
            if (acl.Entries == null)
                return;

            List<AclEntry> entries = new List<AclEntry>(acl.Entries.Length);

            foreach (AclEntry entry in acl.Entries)
            {
                long srcSeidId;
                // Entries whose SEID data is not a number are kept unchanged; numeric ones that
                // cannot be translated are dropped with a warning.
                if (!long.TryParse(entry.Seid.Data, out srcSeidId))
                {
                    entries.Add(entry);
                    continue;
                }

                SEID dstSeid = mSeidTranslator.GetDstSeid(srcSeidId);
                if (dstSeid == null)
                {
                    mLog.WarnFormat("The SEID {0} of ACL {1} can't be translated. Skipping entry",
                        srcSeidId, acl.AclId);
                    continue;
                }

                entry.Seid = dstSeid;
                entries.Add(entry);
            }

            // The ACL ends up with a new array, possibly shorter than the original.
            acl.Entries = entries.ToArray();
        }

        void TranslateAclInheritance(Acl acl)
        {
            if (acl.Inheritance == null)
                return;

            foreach (AclInheritanceEntry parent in acl.Inheritance)
            {
                // Looked up in the source ACLs cached by ReconcileAcls, whose AclId already holds
                // the destination id.
                Acl parentAcl = mAclTranslator.GetAcl(parent.AclId);

                // Parents outside the package fall back to the repository ACL.
                parent.AclId = parentAcl != null ?
                    parentAcl.AclId : mAclTranslator.GetDstRepositoryAclId();
            }
        }

        /// <summary>
        /// The branch reported to triggers is the one that received complete changesets, resolved
        /// by GUID among the branches just written and the stored ones.
        /// </summary>
        void SetBasicInfoBranches(List<BranchInfo> pushedBranches, IList changesets)
        {
            lock (mStatusLock)
            {
                mBasicInfo.branches = pushedBranches;
            }

            Guid brGuid = Guid.Empty;
            // The last complete changeset in list order decides. Example: complete changesets on
            // branch X and then on branch Y report Y.
            foreach (ChangesetInfo cset in changesets)
            {
                if (!cset.bIsComplete)
                    continue;

                ReplicatedObjectInfoPusher replBr = mObjTranslator.GetSrcObj(cset.BranchId);
                if (PusherObjectOperator.IsNull(ref replBr))
                    continue;

                brGuid = replBr.GUID;
            }

            // With no complete changeset that can be resolved, the last branch written is used
            // instead.
            if (brGuid == Guid.Empty && pushedBranches.Count > 0)
                brGuid = pushedBranches[pushedBranches.Count - 1].GUID;

            // With neither a complete changeset nor a written branch, brInfo is left unset.
            if (brGuid == Guid.Empty)
                return;

            BranchInfo brInfo = PushedBranchesResolver.ResolveBranchInfo(
                mOrgId, mRepId, brGuid, pushedBranches, mTrId);

            lock (mStatusLock)
            {
                mBasicInfo.brInfo = brInfo;
            }
        }

        long TranslateObjectId(long srcObjId)
        {
            // -1 passes through unchanged, so an absent reference such as a missing parent stays
            // absent.
            if (srcObjId == -1)
                return -1;

            ReplicatedObjectInfoPusher obj = mObjTranslator.GetSrcObj(srcObjId);
            if (PusherObjectOperator.IsNull(ref obj))
                return -1;

            return mObjTranslator.GetDstObjectId(srcObjId, obj);
        }

        bool IsCanceled()
        {
            lock (mCancelLock)
            {
                return mbIsCancelled;
            }
        }

        /// <summary>
        /// Each new stage starts with its progress at zero; the stage sets its own total
        /// afterwards.
        /// </summary>
        void SetStatus(EnumReplicationStatus status)
        {
            lock (mStatusLock)
            {
                // After a cancel the status stays abandoned.
                if (mStatus.Status == EnumReplicationStatus.OperationAbandoned)
                    return;

                mStatus.Status = status;
                mStatus.Progress = 0;
                mProgress.SetTotal(0);
            }
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly string mPackageFile;
        readonly Guid mTrId;
        readonly SEID mUser;
        readonly string mClientMachine;

        readonly SeidTranslator mSeidTranslator;
        readonly TimestampAdjuster mTimestampAdjuster;
        readonly CommentAdjuster mCommentAdjuster;

        ObjectTranslator mObjTranslator;
        ChangesetTranslator mCsetTranslator;
        AclTranslator mAclTranslator;
        RepObjectReplicated mRepObjBuilder;
        ReferenceBuilder mReferenceBuilder;
        HeadsPusher mHeadsPusher;

        readonly List<long> mSrcObjIds = new List<long>();
        /// <summary>
        /// Filled by AclsReconciler and looked up by AclId in WriteAcls.
        /// </summary>
        readonly Dictionary<long, long> mAclsToMerge = new Dictionary<long, long>();
        readonly List<PushedFile> mPushedFiles = new List<PushedFile>();

        readonly ReplicatedDataInfo mReplicatedData = new ReplicatedDataInfo();
        readonly ReplicationProgress mProgress = new ReplicationProgress();

        ReplicationOperationBasicInfo mBasicInfo;
        readonly ReplicationStatus mStatus = new ReplicationStatus();
        readonly object mStatusLock = new object();

        bool mbIsCancelled;
        readonly object mCancelLock = new object();

        bool mbIsPushFinished;
        readonly object mWaitCancelLock = new object();

        /// <summary>
        /// Milliseconds, passed to Monitor.Wait: two minutes.
        /// </summary>
        const int MAX_WAIT_FOR_CANCEL = 120000;

        /// <summary>
        /// One logger shared by every Pusher instance.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
