/*
 * Moves each replicated branch's head in the destination repository to a source changeset that
 * descends from the branch's current destination head. Callers first register source branches
 * through AddExistingBranch and the changesets completed per branch through
 * AddCompletedChangesetInBranch, then call UpdateBranchHeads. Only branches that received
 * completed changesets are touched. For each one, the source branch head is checked first against
 * a graph built from the replicated changesets and merge links, then against one built from
 * destination data. Failing that, alternative heads from a head search are tried. The chosen GUID
 * is translated to a destination changeset id and written through the data store.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;
using Codice.CM.Server.Merge;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Implements the resolver by delegating to the changeset translator, so that
    /// ReplicationConnectionsData.Build can receive this object and map source object ids to GUIDs
    /// while building the graphs.
    /// </summary>
    internal class HeadsPusher : ISourceChangesetIdToGuidResolver
    {
        internal HeadsPusher(
            uint orgId,
            RepId repId,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator)
        {
            mOrgId = orgId;
            mRepId = repId;
            mObjectTranslator = objTranslator;
            mCsetTranslator = csetTranslator;
        }

        public Guid GetGuidFromSourceObjectId(long srcObjId)
        {
            return mCsetTranslator.GetGuidFromSourceObjectId(srcObjId);
        }

        /// <summary>
        /// Records a completed changeset under its source branch and stores its parent as a GUID. A
        /// parent unknown to the object translator becomes Guid.Empty.
        /// </summary>
        internal void AddCompletedChangesetInBranch(
            ChangesetInfo csInfo, long referenceDstId)
        {
            List<ReplicatedChangesetInfo> csetsInBranch;

            if (!mCompleteChangesetsInBranch.TryGetValue(csInfo.BranchId, out csetsInBranch))
            {
                csetsInBranch = new List<ReplicatedChangesetInfo>();
                mCompleteChangesetsInBranch.Add(csInfo.BranchId, csetsInBranch);
            }

            ReplicatedObjectInfoPusher parentCset = mObjectTranslator.GetSrcObj(csInfo.ParentId);
            Guid parentGuid = PusherObjectOperator.IsNull(ref parentCset) ?
                Guid.Empty : parentCset.GUID;

            // -1 means no reference id. Other values are kept so GetDestinationChangesets can hand
            // the mapping to ChangesetsOnBranchFiller.
            if (referenceDstId != -1)
                mReferenceIdMappings.Add(referenceDstId, csInfo.GUID);

            csetsInBranch.Add(ReplicatedChangesetInfoBuilder.Build(csInfo, parentGuid));
        }

        internal void AddExistingBranch(BranchInfo brInfo)
        {
            // Indexer assignment, so registering the same source branch twice keeps the last
            // BranchInfo instead of throwing.
            mExistingSrcBranches[brInfo.Id] = brInfo;
        }

        internal void UpdateBranchHeads(List<ReplicatedMergeLink> mergeLinks, Guid trId)
        {
            foreach(long srcBrId in mExistingSrcBranches.Keys)
            {
                // Skipping branches with no completed changesets also guarantees that the
                // mCompleteChangesetsInBranch[srcBrId] lookups further down always find an entry.
                if (!mCompleteChangesetsInBranch.ContainsKey(srcBrId))
                    continue;

                UpdateBranchHead(srcBrId, mergeLinks, trId);
            };
        }

        void UpdateBranchHead(long srcBrId, List<ReplicatedMergeLink> mergeLinks, Guid trId)
        {
            mLog.InfoFormat("Going to update the head of the branch with source brId = {0}", srcBrId);

            BranchInfo dstBr = GetDestinationBranch(srcBrId, trId);
            if (dstBr == null)
            {
                mLog.ErrorFormat("The branch head of branch {0} cannot be updated, because the branch doesn't exist", srcBrId);
                return;
            }

            // If the destination branch has no head (Changeset -1), or its head cannot be loaded,
            // the branch gets the source head directly, without any ancestry check.
            ChangesetInfo dstHeadCset = FindChangesetWithGuidByNumber(dstBr.Changeset, trId);
            if (dstHeadCset == null)
            {
                SetNewBranchHead(dstBr, srcBrId, trId);
                return;
            }

            if(dstHeadCset.GUID != Guid.Empty)
                mCsetTranslator.CacheDstCsetId(dstHeadCset.GUID, dstHeadCset.ChangesetId);

            UpdateBranchHead(dstBr, dstHeadCset, srcBrId, mergeLinks, trId);
        }

        BranchInfo GetDestinationBranch(long srcBrId, Guid trId)
        {
            ReplicatedObjectInfoPusher brSrc = mObjectTranslator.GetSrcObj(srcBrId);
            if (PusherObjectOperator.IsNull(ref brSrc))
                return null;

            BranchInfo dstBr = DataQueryFactory.Get().GetBranchInfo(mOrgId, mRepId, brSrc.ObjectId, trId);
            // The destination branch takes the source object's GUID. GetConnectedSrcHead later
            // uses that GUID to query destination changesets and merge links for the branch.
            dstBr.GUID = brSrc.GUID;

            return dstBr;
        }

        void SetNewBranchHead(BranchInfo dstBr, long srcBrId, Guid trId)
        {
            mLog.InfoFormat("The branch does not have a current head in destination (changesetid = {0})",
                dstBr.Changeset);

            Guid srcHeadGuid = GetHeadGuidFromSourceBrId(srcBrId);
            if (srcHeadGuid == Guid.Empty)
            {
                mLog.WarnFormat("It could not update the branch head because the source head does not exist in dst.");
                return;
            }

            UpdateBranchHead(dstBr.Id, srcHeadGuid, trId);
        }

        void UpdateBranchHead(
            BranchInfo dstBr,
            ChangesetInfo dstHeadCset,
            long srcBrId,
            List<ReplicatedMergeLink> mergeLinks,
            Guid trId)
        {
            Guid connectedSrcHead = GetConnectedSrcHead(dstBr.GUID, dstHeadCset, srcBrId, mergeLinks);
            // Guid.Empty means no candidate descends from the current destination head, so the
            // head is left unchanged.
            if (connectedSrcHead == Guid.Empty)
                return;

            UpdateBranchHead(dstBr.Id, connectedSrcHead, trId);
        }

        /// <summary>
        /// Picks the source changeset that becomes the new head. Example: the destination head is
        /// A, the source head is C, and the replicated changesets hold A→B→C; the first check
        /// returns C without touching destination data. If the source head is not a descendant in
        /// either graph, HeadSearcher supplies the candidates, minus the source head itself. The
        /// last candidate descending from A wins, checked first in the replicated graph and then in
        /// the destination graph.
        /// </summary>
        Guid GetConnectedSrcHead(
            Guid dstBrGuid,
            ChangesetInfo dstHeadCset,
            long srcBrId,
            List<ReplicatedMergeLink> mergeLinks)
        {
            List<ReplicatedChangesetInfo> srcCsetsInBranch = mCompleteChangesetsInBranch[srcBrId];
            Guid brHead = GetHeadGuidFromSourceBrId(srcBrId);
            ReplicationConnectionsData data = ReplicationConnectionsData.Build(
                dstHeadCset, srcCsetsInBranch, mergeLinks, this);

            /*
             * First of all, we create the connected revisions from the replication data.
             */
            ConnectedRevisions<Guid, ReplicatedMergeLink> connectedReplicated = GetReplicatedConnectedRevisions(data);
            // Built lazily because it needs destination queries. It is created only when the
            // replicated graph cannot prove descent, and it is reused in the final fallback.
            ConnectedRevisions<Guid, ReplicatedMergeLink> connectedMainDestBr = null;

            /*
             * It's quite probable that everything went right if the branch head in source
             * points to a cset that is descendant of the last cset in dst.
             * In this case, we don't need to fetch additional data.
             */
            if (brHead != Guid.Empty)
            {
                if (connectedReplicated.IsChangesetParentOf(dstHeadCset.GUID, brHead, false))
                    return brHead;

                connectedMainDestBr = GetDestinationConnectedRevisions(srcBrId, dstBrGuid);

                if (connectedMainDestBr.IsChangesetParentOf(dstHeadCset.GUID, brHead, false))
                    return brHead;
            }

            /*
             * Oh god, there are weird cases. If that has happened, we need to find out what are the
             * possible replacing heads, if there are any.
             */
            IList<Guid> srcHeads = GetAlternativeSourceHeads(data, brHead);
            // No alternative head exists, so the caller leaves the branch head untouched.
            if (srcHeads.Count == 0)
                return Guid.Empty;

            Guid connectedHead = GetConnectedHead(dstHeadCset, srcHeads, connectedReplicated);
            if (connectedHead != Guid.Empty)
                return connectedHead;

            // The ?? reuses the destination graph if the check above built it. When brHead was
            // empty, the graph is built here for the first time.
            return GetConnectedHead(dstHeadCset, srcHeads,
                connectedMainDestBr ?? GetDestinationConnectedRevisions(srcBrId, dstBrGuid));
        }

        IList<Guid> GetAlternativeSourceHeads(
            ReplicationConnectionsData replicatedData, Guid brHead)
        {
            HeadSearcher headSearcher = new HeadSearcher(replicatedData);

            IList<Guid> alternativeHeads = headSearcher.GetHeads();
            // The source head was already tested in both graphs, so it is dropped from the
            // candidates. When brHead is Guid.Empty, only an empty entry would be removed.
            alternativeHeads.Remove(brHead);
            return alternativeHeads;
        }

        ConnectedRevisions<Guid, ReplicatedMergeLink> GetDestinationConnectedRevisions(
            long srcBrId, Guid dstBrGuid)
        {
            // Graph over the destination branch, built from the branch's changesets and the merge
            // links stored for the branch GUID.
            ReplicationConnectionsData dstData = ReplicationConnectionsData.Build(
                GetDestinationChangesets(srcBrId, dstBrGuid),
                DataQueryFactory.Get().GetMergeLinksOnBranch(mOrgId, mRepId, dstBrGuid));

            ConnectedRevisionsReplicationProvider provider =
                new ConnectedRevisionsReplicationProvider(dstData);

            return new ConnectedRevisions<Guid, ReplicatedMergeLink>(provider);
        }

        IList<ReplicatedChangesetInfo> GetDestinationChangesets(long srcBrId, Guid dstBrGuid)
        {
            Common.Replication.ReplicatedChangesetInfo[] replDstCsets =
                DataQueryFactory.Get().GetReplicatedChangesetsOnBranch(mOrgId, mRepId, dstBrGuid);

            // Combines the destination rows with the changesets completed for this source branch
            // and the reference-id mappings collected in AddCompletedChangesetInBranch.
            return ChangesetsOnBranchFiller.CalculateChangesetsOnBranch(
                replDstCsets, mCompleteChangesetsInBranch[srcBrId], mReferenceIdMappings);
        }

        ConnectedRevisions<Guid, ReplicatedMergeLink> GetReplicatedConnectedRevisions(ReplicationConnectionsData replicatedData)
        {
            ConnectedRevisionsReplicationProvider provider =
                new ConnectedRevisionsReplicationProvider(replicatedData);

            return new ConnectedRevisions<Guid, ReplicatedMergeLink>(provider);
        }

        Guid GetConnectedHead(
            ChangesetInfo dstHeadCset, IList<Guid> srcHeads, ConnectedRevisions<Guid, ReplicatedMergeLink> connected)
        {
            List<Guid> connectedHeads = new List<Guid>();
            foreach(Guid srcHead in srcHeads)
            {
                if (connected.IsChangesetParentOf(dstHeadCset.GUID, srcHead, false))
                    connectedHeads.Add(srcHead);
            }

            if (connectedHeads.Count == 0)
                return Guid.Empty;

            // With several connected candidates, the last one in HeadSearcher's order wins. For
            // example, with candidates [X, Y, Z] where X and Z descend from the head, Z is
            // returned.
            return connectedHeads[connectedHeads.Count - 1];
        }

        void UpdateBranchHead(long brId, Guid srcHead, Guid trId)
        {
            // The source GUID is turned into a destination changeset id by the translator. The
            // logged value is exactly what gets stored as the branch head.
            long destinationChangesetIdFromGuid = mCsetTranslator.GetDestinationChangesetIdFromGuid(srcHead);

            mLog.InfoFormat("It will set the branch head with the source one (changesetid = {0})",
                destinationChangesetIdFromGuid);

            DataStoreFactory.Get().UpdateBranchHead(
                mOrgId, mRepId, brId, destinationChangesetIdFromGuid, trId);
        }

        Guid GetHeadGuidFromSourceBrId(long srcBrId)
        {
            BranchInfo brFromSrcId = GetSourceBranchFromSourceBrId(srcBrId);
            if (brFromSrcId == null)
                return Guid.Empty;

            // The source branch's Changeset holds a source object id. The changeset translator is
            // tried first and the object translator is the fallback; if neither knows the id, the
            // result is Guid.Empty.
            Guid brHead = mCsetTranslator.GetGuidFromSourceObjectId(brFromSrcId.Changeset);
            if (brHead != Guid.Empty)
                return brHead;

            ReplicatedObjectInfoPusher objSrc = mObjectTranslator.GetSrcObj(brFromSrcId.Changeset);
            if (PusherObjectOperator.IsNull(ref objSrc))
                return Guid.Empty;

            return objSrc.GUID;
        }

        ChangesetInfo FindChangesetWithGuidByNumber(long csetId, Guid trId)
        {
            // -1 marks a branch without a head, so no query is made.
            if (csetId == -1)
                return null;

            ChangesetInfo cset = DataQueryFactory.Get().FindChangesetByNumber(mOrgId, mRepId, csetId, trId);
            if (cset == null)
                return null;

            // The GUID is fetched separately by object id and assigned, because
            // GetConnectedSrcHead compares heads by GUID.
            cset.GUID = DataQueryFactory.Get().GetGuidFromObjectId(mOrgId, mRepId,
                cset.Id, ObjectType.ChangeSet);

            return cset;
        }

        BranchInfo GetSourceBranchFromSourceBrId(long srcBrId)
        {
            BranchInfo srcBr;
            // Only branches registered through AddExistingBranch resolve. Any other id yields
            // null, which callers turn into an empty head GUID.
            if (!mExistingSrcBranches.TryGetValue(srcBrId, out srcBr))
            {
                mLog.DebugFormat("The branch with source brId = {0} was not found", srcBrId);
                return null;
            }

            mLog.DebugFormat(
                "Going to resolve the cs:{0} for the source brId = {1}",
                srcBr.Changeset, srcBrId);

            return srcBr;
        }

        /// <summary>
        /// Source branches keyed by source branch id, filled by AddExistingBranch.
        /// UpdateBranchHeads walks its keys.
        /// </summary>
        Dictionary<long, BranchInfo> mExistingSrcBranches = new Dictionary<long, BranchInfo>();
        /// <summary>
        /// Completed replicated changesets grouped by source branch id, in the order
        /// AddCompletedChangesetInBranch received them.
        /// </summary>
        Dictionary<long, List<ReplicatedChangesetInfo>> mCompleteChangesetsInBranch =
            new Dictionary<long, List<ReplicatedChangesetInfo>>();

        /// <summary>
        /// Maps destination reference ids to changeset GUIDs, passed on to
        /// ChangesetsOnBranchFiller.
        /// </summary>
        Dictionary<long, Guid> mReferenceIdMappings = new Dictionary<long, Guid>();

        uint mOrgId;
        RepId mRepId;
        ObjectTranslator mObjectTranslator;
        ChangesetTranslator mCsetTranslator;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
