/*
 * Replays the link data of a replication package into the destination repository in three passes:
 * link types, then link realizations, then revision merges. Each pass reads its objects from the
 * package reader and resolves source object ids through the shared ObjectTranslator, skipping
 * items whose destination counterpart already exists. WriteLinkRealizations must run before
 * WriteRevisionMerges, because it fills the map from realization id to destination changeset that
 * revision merges are filtered by. It must also run before GetMergeLinks, which returns the merge
 * pairs it collected. Changeset lookups are cached per object id across all passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    class LinksPusher
    {
        /// <summary>
        /// Seeds the changeset cache with the changesets passed in, keyed by their Id. A null list
        /// leaves the cache empty, and two entries with the same Id make Dictionary.Add throw.
        /// </summary>
        internal LinksPusher(
            UInt32 orgId,
            RepId repId,
            ReplicationProgress progress,
            PackageReader reader,
            TimestampAdjuster timestampAdjuster,
            CommentAdjuster commentAdjuster,
            ReplicatedDataInfo replicatedDataInfo,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            SeidTranslator seidTranslator,
            List<ChangesetInfo> newChangesets,
            long repositoryAclId)
        {
            mOrgId = orgId;
            mRepId = repId;

            mProgress = progress;
            mPackageReader = reader;
            mTimestampAdjuster = timestampAdjuster;
            mCommentAdjuster = commentAdjuster;
            mReplicatedDataInfo = replicatedDataInfo;
            mObjectTranslator = objTranslator;
            mCsetTranslator = csetTranslator;
            mSeidTranslator = seidTranslator;
            mRepositoryAcl = repositoryAclId;

            if (newChangesets == null)
                return;

            foreach (ChangesetInfo cset in newChangesets)
                mChangesetsByObjectId.Add(cset.Id, cset);
        }

        internal void WriteLinks(Guid trId)
        {
            IList links = mPackageReader.ReadObjects(ObjectIndex.Links);
            // Timestamps and comments are adjusted on the whole list before any link is written,
            // so the stored values are the adjusted ones.
            mTimestampAdjuster.Adjust(links);
            mCommentAdjuster.Adjust(links);

            mProgress.SetTotal(links.Count);

            foreach (LinkInfo link in links)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher dstLinkFromSrcRepObjId = 
                    mObjectTranslator.GetSrcObj(
                        link.Id);

                // Every link in the package must have been registered in the translator; a missing
                // one aborts the whole pass with a CmException rather than being skipped.
                if (PusherObjectOperator.IsNull(ref dstLinkFromSrcRepObjId))
                   ThrowMissingLinkError(link);

                // Links whose GUID ReconcileObjectIds already found in the destination are not
                // created again.
                if (dstLinkFromSrcRepObjId.bExists)
                    continue;

                // Reuses the reconciled destination id, or allocates a fresh one and records it in
                // the translator.
                Int64 dstLinkObjId = mObjectTranslator.GetDstObjectId(
                    link.Id, dstLinkFromSrcRepObjId);
                SEID dstOwner = mSeidTranslator.GetDstProtectedRepObjOwner(
                    dstLinkFromSrcRepObjId.seidId);

                DataStoreFactory.Get().CreateLink(
                    mOrgId,
                    mRepId,
                    dstLinkObjId,
                    link.Name,
                    link.Comment,
                    (ulong)link.UtcTimeStamp.Ticks,
                    dstLinkFromSrcRepObjId.GUID,
                    mRepositoryAcl,
                    dstOwner,
                    trId);

                mReplicatedDataInfo.CreatedLinks++;
            }
        }

        internal void WriteLinkRealizations(Guid trId)
        {
            // Reset on each call, so GetMergeLinks reports merges from the latest run only; an
            // empty package still leaves an empty, non-null list.
            mMergeLinks = new List<ReplicatedMergeLink>();

            IList linkRealizations = mPackageReader.ReadObjects(ObjectIndex.LinkReals);
            mTimestampAdjuster.Adjust(linkRealizations);
            mCommentAdjuster.Adjust(linkRealizations);

            if (linkRealizations == null || linkRealizations.Count == 0)
                return;

            // The type GUIDs are looked up by name in the destination's link list and must be set
            // before IsLinkType classifies any realization.
            InitializeMergeTypeGuids();

            // Interval realizations are indexed by their own id up front because an interval
            // cherry-pick names its interval through SrcId, and the cache lets that lookup succeed
            // regardless of list order.
            Dictionary<long, ReplicatedLinkRealization> intervalLinkRealsBySrcId =
               BuildIntervalsCache(linkRealizations);

            mProgress.SetTotal(linkRealizations.Count);

            foreach (ReplicatedLinkRealization linkReal in linkRealizations)
            {
                mProgress.Increment();

                ProcessLinkRealization(
                    linkReal, intervalLinkRealsBySrcId, trId);
            }
        }

        /// <summary>
        /// Runs one realization through a chain of checks; any failing check drops it, with logging
        /// only inside the checks. Only realizations that pass every check get a changeset mapping
        /// and are stored. For example, an interval cherry-pick whose interval realization is not
        /// in the cache is dropped at the third check, while one whose interval was stored earlier
        /// continues.
        /// </summary>
        void ProcessLinkRealization(
            ReplicatedLinkRealization link,
            Dictionary<long, ReplicatedLinkRealization> intervals,
            Guid trId)
        {
            if (!CheckLinkRealization(link))
                return;

            if (!AreLinkedObjectsValid(link))
                return;

            // For interval cherry-picks the referenced interval realization is stored first if
            // needed, so the cherry-pick is not written pointing at an object absent from the
            // destination.
            if (IsIntervalMergeType(link) &&
                !ProcessIntervalLinkRealization(link, intervals, trId))
                return;

            if (!IsLinkBetweenCompleteChangesets(link))
                return;

            if (IsMergeLink(link))
                ProcessMergeLink(link);

            // The mapping must exist before WriteRevisionMerges runs; realizations without it have
            // their revision merges dropped.
            RegisterLinkIdDestinationCsetMapping(link);

            StoreLinkRealization(link, trId);
        }

        /// <summary>
        /// Translates each package revision merge into destination ids and saves them in one batch.
        /// A merge is kept only when its realization got a destination changeset during
        /// WriteLinkRealizations, so realizations that were skipped or already existed contribute
        /// nothing. Revision ids unknown to the translator become -1 through GetDestinationId.
        /// </summary>
        internal void WriteRevisionMerges(Guid trId)
        {
            IList packageRevisionMerges = mPackageReader.ReadObjects(
                ObjectIndex.RevisionMerges);
            if (packageRevisionMerges == null || packageRevisionMerges.Count == 0)
                return;

            List<RevisionMergeData> revisionMergesData =
                new List<RevisionMergeData>();
            foreach (ReplicatedRevisionMerge revisionMerge in packageRevisionMerges)
            {
                long cset = GetDestinationCsetIdFromLinkId(revisionMerge.LinkRealId);
                if (cset != -1)
                {
                    RevisionMergeData revMergeData = new RevisionMergeData();
                    revMergeData.Type = revisionMerge.Type;
                    revMergeData.SourceRevisionId = GetDestinationId(
                        revisionMerge.SrcRevId);
                    revMergeData.DestinationRevisionId = GetDestinationId(
                        revisionMerge.DstRevId);
                    revMergeData.LinkRealizationId = GetDestinationId(
                        revisionMerge.LinkRealId);
                    revMergeData.DestinationChangesetId = cset;

                    revisionMergesData.Add(revMergeData);
                }
            }

            if (revisionMergesData.Count == 0)
                return;

            DataStoreFactory.GetBlockStore().SaveRevisionMerges(
                mOrgId, mRepId, revisionMergesData, trId);
        }

        /// <summary>
        /// Creates one realization in the destination from the translated ids of its link type,
        /// source and destination objects; the realization itself gets its reconciled id or a newly
        /// allocated one. A missing link type is logged and the realization is skipped without
        /// being counted.
        /// </summary>
        void StoreLinkRealization(
            ReplicatedLinkRealization linkInfo, Guid trId)
        {
            ReplicatedObjectInfoPusher srcObj =
                mObjectTranslator.GetSrcObj(
                    linkInfo.SrcId);

            ReplicatedObjectInfoPusher dstObj =
                mObjectTranslator.GetSrcObj(
                    linkInfo.DstId);

            ReplicatedObjectInfoPusher srcLinkObj =
                mObjectTranslator.GetSrcObj(
                    linkInfo.LinkId);

            if (PusherObjectOperator.IsNull(ref srcLinkObj))
            {
                mLog.ErrorFormat("Link {0} doesn't exist!!!", linkInfo.LinkId);
                return;
            }

            ReplicatedObjectInfoPusher dstLinkFromSrcRepObjId =
                mObjectTranslator.GetSrcObj(
                    linkInfo.Id);

            Int64 dstLinkRealObjId = mObjectTranslator.GetDstObjectId(
                linkInfo.Id, dstLinkFromSrcRepObjId);
            // The owner is taken from the realization itself, not from the link type object.
            SEID dstOwner = mSeidTranslator.GetDstProtectedRepObjOwner(
                dstLinkFromSrcRepObjId.seidId);

            DataStoreFactory.Get().CreateLinkRealization(
                mOrgId,
                mRepId,
                dstLinkRealObjId,
                srcLinkObj.ObjectId,
                srcObj.ObjectId,
                dstObj.ObjectId,
                (UInt64)linkInfo.UtcTimeStamp.Ticks,
                dstLinkFromSrcRepObjId.GUID,
                dstOwner,
                trId);

            mReplicatedDataInfo.CreatedLinkReals++;
        }

        /// <summary>
        /// Ensures the interval realization named by a cherry-pick's SrcId exists in the
        /// destination. Returns true when it already existed or was stored now, and false when it
        /// is missing from the package or translator or fails the object and changeset checks.
        /// After storing, its info is marked as existing and written back to the translator, so a
        /// second cherry-pick over the same interval returns true at the bExists check without
        /// storing it again.
        /// </summary>
        bool ProcessIntervalLinkRealization(
            ReplicatedLinkRealization link,
            Dictionary<long, ReplicatedLinkRealization> intervals,
            Guid trId)
        {
            ReplicatedLinkRealization interval;
            if (!intervals.TryGetValue(link.SrcId, out interval))
                return false;

            ReplicatedObjectInfoPusher intervalObj = mObjectTranslator.GetSrcObj(
                interval.Id);

            if (PusherObjectOperator.IsNull(ref intervalObj))
            {
                mLog.ErrorFormat("Interval link realization {0} doesn't exist!!!",
                    interval.Id);
                return false;
            }
            if (intervalObj.bExists)
                return true;

            if (!AreLinkedObjectsValid(interval))
                return false;

            if (!IsLinkBetweenCompleteChangesets(interval))
                return false;

            StoreLinkRealization(interval, trId);
            intervalObj.bExists = true;
            mObjectTranslator.Add(interval.Id, intervalObj);

            return true;
        }

        /// <summary>
        /// For interval types only the destination must be a complete changeset, since their SrcId
        /// names an interval realization rather than a changeset; other types need both ends
        /// complete.
        /// </summary>
        bool IsLinkBetweenCompleteChangesets(ReplicatedLinkRealization linkReal)
        {
            if (!IsCompleteChangeset(linkReal.DstId))
                return false;

            if (IsIntervalMergeType(linkReal))
                return true;

            return IsCompleteChangeset(linkReal.SrcId);
        }

        bool IsIntervalMergeType(ReplicatedLinkRealization linkReal)
        {
            return IsLinkType(linkReal, mIntervalCherryPickGuid) ||
                IsLinkType(linkReal, mSubstractiveIntervalCherryPickGuid);
        }

        /// <summary>
        /// Asks the changeset translator first; otherwise resolves the source id to a destination
        /// object id and uses bIsComplete from the cached or queried changeset. Unknown objects and
        /// object ids with no changeset count as incomplete.
        /// </summary>
        bool IsCompleteChangeset(long srcId)
        {
            if (mCsetTranslator.IsSourceChangesetObjIdComplete(srcId))
                return true;

            ReplicatedObjectInfoPusher csetObj = mObjectTranslator.GetSrcObj(srcId);

            if (PusherObjectOperator.IsNull(ref csetObj))
                return false;

            ChangesetInfo cset = GetChangesetInfoFromObjectId(csetObj.ObjectId);

            if (cset == null)
                return false;

            return cset.bIsComplete;
        }

        /// <summary>
        /// Collects realizations of the interval type keyed by their Id; duplicate ids would make
        /// Dictionary.Add throw.
        /// </summary>
        Dictionary<long, ReplicatedLinkRealization> BuildIntervalsCache(
            IList packageLinkReals)
        {
            Dictionary<long, ReplicatedLinkRealization> result =
                new Dictionary<long, ReplicatedLinkRealization>();

            foreach (ReplicatedLinkRealization linkReal in packageLinkReals)
            {
                if (IsLinkType(linkReal, mIntervalGuid))
                    result.Add(linkReal.Id, linkReal);
            }

            return result;
        }

        /// <summary>
        /// Returns the list built by the last WriteLinkRealizations call; before any call it is the
        /// empty list from the field initializer.
        /// </summary>
        internal List<ReplicatedMergeLink> GetMergeLinks()
        {
            return mMergeLinks;
        }

        /// <summary>
        /// Returns true only for a realization that is new in the destination and is not itself an
        /// interval; intervals are stored solely through the cherry-picks that reference them. A
        /// realization that already exists is not stored again, but if it is a merge its changeset
        /// pair is still added to the merge list.
        /// </summary>
        bool CheckLinkRealization(ReplicatedLinkRealization linkInfo)
        {
            if (IsLinkType(linkInfo, mIntervalGuid))
                return false;

            ReplicatedObjectInfoPusher linkObj = mObjectTranslator.GetSrcObj(
                linkInfo.Id);
            if (PusherObjectOperator.IsNull(ref linkObj))
            {
                mLog.ErrorFormat("Link (LinkRealization) {0} doesn't exist!!!",
                    linkInfo.Id);
                return false;
            }
            if (!linkObj.bExists)
                return true;

            if (IsMergeLink(linkInfo))
                ProcessMergeLink(linkInfo);

            return false;
        }

        /// <summary>
        /// Decides whether one end of a realization can be linked. A reference object with no real
        /// destination counterpart is skipped at debug level. An object with no destination id yet
        /// gets one through CalculateObjectId, and obj is reloaded by ref so the caller sees the
        /// new id.
        /// </summary>
        bool IsValidLinkedObject(
            Int64 id,
            Guid linkGuid,
            ref ReplicatedObjectInfoPusher obj,
            string logName)
        {
            if (PusherObjectOperator.IsNull(ref obj))
            {
                mLog.ErrorFormat("LinkRealization {0} {1} doesn't exist!!!",
                    logName, id);
                return false;
            }
            if (obj.bIsReference && !obj.bExists)
            {
                mLog.DebugFormat(
                    "The {0} object linked by link {1} doesn't exist. Skipping link",
                    logName, linkGuid);
                return false;
            }
            if (obj.ObjectId != -1)
                return true;

            mObjectTranslator.CalculateObjectId(id);
            obj = mObjectTranslator.GetSrcObj(id);
            // CalculateObjectId leaves the id at -1 when the entry is null or flagged as existing
            // or as a reference.
            if (obj.ObjectId != -1)
                return true;

            mLog.InfoFormat(
                "IMPOSSIBLE: The {0} object linked by link {1} doesn't exist. Skipping link",
                logName, linkGuid);

            return false;
        }

        /// <summary>
        /// Records a merge as a pair of changeset GUIDs; if either end cannot be resolved to a
        /// GUID, nothing is added.
        /// </summary>
        void ProcessMergeLink(ReplicatedLinkRealization merge)
        {
            ReplicatedMergeLink replMerge = new ReplicatedMergeLink();

            Guid srcGUID = GetChangesetGuidFromSourceObjectId(merge.SrcId);
            if (srcGUID == Guid.Empty)
                return;

            replMerge.SrcCsetGUID = srcGUID;

            Guid dstGUID = GetChangesetGuidFromSourceObjectId(merge.DstId);

            if (dstGUID == Guid.Empty)
                return;

            replMerge.DstCsetGUID = dstGUID;
            mMergeLinks.Add(replMerge);
        }

        /// <summary>
        /// The destination end is checked before the source end, so only the first failing end is
        /// logged.
        /// </summary>
        bool AreLinkedObjectsValid(ReplicatedLinkRealization linkInfo)
        {
            ReplicatedObjectInfoPusher dstObj =
                mObjectTranslator.GetSrcObj(linkInfo.DstId);
            if (!IsValidLinkedObject(
                linkInfo.DstId, linkInfo.GUID, ref dstObj, "dst"))
                return false;

            ReplicatedObjectInfoPusher srcObj =
                mObjectTranslator.GetSrcObj(linkInfo.SrcId);
            if (!IsValidLinkedObject(linkInfo.SrcId, 
                linkInfo.GUID, ref srcObj, "src"))
                return false;

            return true;
        }

        /// <summary>
        /// Compares the GUID of the realization's link type object with a type GUID set by
        /// InitializeMergeTypeGuids; a link type unknown to the translator matches no type.
        /// </summary>
        bool IsLinkType(ReplicatedLinkRealization linkReal, Guid type)
        {
            ReplicatedObjectInfoPusher linkObj = mObjectTranslator.GetSrcObj(
                linkReal.LinkId);

            if (PusherObjectOperator.IsNull(ref linkObj))
                return false;

            return linkObj.GUID == type;
        }

        bool IsMergeLink(ReplicatedLinkRealization linkReal)
        {
            return IsLinkType(linkReal, mMergeLinkGuid);
        }

        void ThrowMissingLinkError(LinkInfo link)
        {
            mLog.ErrorFormat("Link {0} (id:{1}) doesn't exist!!!", link.Name, link.Id);
            throw new CmException(
                "REPLICATION_LINK_CANTBELINKED", link.Name, link.Id);
        }

        /// <summary>
        /// Prefers the changeset translator's GUID, falling back to the object's own GUID only when
        /// that object already exists in the destination.
        /// </summary>
        Guid GetChangesetGuidFromSourceObjectId(long objId)
        {
            Guid result =
                mCsetTranslator.GetGuidFromSourceObjectId(objId);

            if (result != Guid.Empty)
                return result;

            ReplicatedObjectInfoPusher objInfo = mObjectTranslator.GetSrcObj(objId);

            if (!objInfo.bExists)
                return Guid.Empty;

            return objInfo.GUID;
        }

        /// <summary>
        /// Maps the source realization id to the destination changeset id of its DstId end, trying
        /// the changeset translator first and then the changeset found by destination object id. If
        /// neither yields a changeset, no mapping is stored.
        /// </summary>
        void RegisterLinkIdDestinationCsetMapping(
            ReplicatedLinkRealization linkReal)
        {
            long dstCsetId =
                mCsetTranslator.GetDestinationChangesetIdFromSourceObjectId(
                    linkReal.DstId);

            if (dstCsetId == -1)
            {
                ReplicatedObjectInfoPusher dstObjInfo =
                    mObjectTranslator.GetSrcObj(linkReal.DstId);

                ChangesetInfo cset = GetChangesetInfoFromObjectId(
                    dstObjInfo.ObjectId);

                if (cset == null)
                    return;

                dstCsetId = cset.ChangesetId;
            }

            mLinkRealIdDstCsetMapping[linkReal.Id] = dstCsetId;
        }

        /// <summary>
        /// Scans the destination's link types and keeps the GUIDs of the four names used to
        /// classify realizations; a name that is not found leaves its field unchanged.
        /// </summary>
        void InitializeMergeTypeGuids()
        {
            List<LinkInfo> links = DataQueryFactory.Get().GetLinkList(
                mOrgId, mRepId);

            foreach (LinkInfo linkType in links)
            {
                switch (linkType.Name)
                {
                    case "merge": mMergeLinkGuid = linkType.GUID; break;
                    case "intervalcherrypick":
                        mIntervalCherryPickGuid = linkType.GUID;
                        break;
                    case "intervalcherrypicksubtractive":
                        mSubstractiveIntervalCherryPickGuid = linkType.GUID;
                        break;
                    case "interval": mIntervalGuid = linkType.GUID; break;
                }
            }
        }

        /// <summary>
        /// Returns -1 for ids the translator does not know; otherwise the destination object id,
        /// which can itself still be -1 if none was assigned.
        /// </summary>
        long GetDestinationId(long srcId)
        {
            ReplicatedObjectInfoPusher objInfo = mObjectTranslator.GetSrcObj(srcId);

            if (PusherObjectOperator.IsNull(ref objInfo))
                return -1;

            return objInfo.ObjectId;
        }

        long GetDestinationCsetIdFromLinkId(long linkId)
        {
            long dstCsetId;
            if (mLinkRealIdDstCsetMapping.TryGetValue(linkId, out dstCsetId))
                return dstCsetId;

            return -1;
        }

        /// <summary>
        /// Looks up the changeset by destination object id and queries the data store only on a
        /// cache miss. Null results are cached too, so a missing changeset is queried once per
        /// object id. A found changeset also has its GUID-to-id pair cached in the changeset
        /// translator if not already there.
        /// </summary>
        ChangesetInfo GetChangesetInfoFromObjectId(long objId)
        {
            ChangesetInfo result;
            if (mChangesetsByObjectId.TryGetValue(objId, out result))
                return result;

            result = DataQueryFactory.Get().FindChangesetByObjectId(
                mOrgId, mRepId, objId);
            mChangesetsByObjectId[objId] = result;

            if (result == null)
                return result;

            if (mCsetTranslator.IsDestinationChangesetIdCached(result.GUID))
                return result;

            mCsetTranslator.CacheDstCsetId(
                result.GUID, result.ChangesetId);
            return result;
        }

        readonly UInt32 mOrgId;
        RepId mRepId;

        ReplicationProgress mProgress;
        PackageReader mPackageReader;
        TimestampAdjuster mTimestampAdjuster;
        CommentAdjuster mCommentAdjuster;
        ReplicatedDataInfo mReplicatedDataInfo;
        ObjectTranslator mObjectTranslator;
        ChangesetTranslator mCsetTranslator;
        SeidTranslator mSeidTranslator;

        /// <summary>
        /// Keyed by the object id used in lookups; values may be null for ids already known to have
        /// no changeset.
        /// </summary>
        Dictionary<long, ChangesetInfo> mChangesetsByObjectId =
            new Dictionary<long, ChangesetInfo>();
        List<ReplicatedMergeLink> mMergeLinks =
            new List<ReplicatedMergeLink>();

        /// <summary>
        /// Source realization id to destination changeset id, filled by
        /// RegisterLinkIdDestinationCsetMapping and read by WriteRevisionMerges.
        /// </summary>
        Dictionary<long, long> mLinkRealIdDstCsetMapping =
            new Dictionary<long, long>();

        long mRepositoryAcl;

        Guid mMergeLinkGuid;
        Guid mIntervalCherryPickGuid;
        Guid mSubstractiveIntervalCherryPickGuid;
        Guid mIntervalGuid;

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Replication");
    }
}
