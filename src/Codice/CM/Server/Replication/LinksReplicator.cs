/*
 * Collects the link realizations of one branch for a replication package, adds related interval
 * realizations, and keeps only those tied to changesets replicated as complete. It then writes the
 * kept realizations, their link definitions and the revision merges of the kept ones. FetchLinks
 * drives each step in turn: query, record in mAddedLinkReals, filter in place, register with the
 * Replicator, serialize, and set the counts. mAddedLinkReals lives across calls, so every
 * realization fetched by an earlier FetchLinks, kept or not, is passed to later queries among the
 * recorded ids.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication
{
    internal class LinksReplicator
    {
        internal LinksReplicator(
            uint orgId,
            RepId repId,
            Replicator replicator,
            PackageWriter packageWriter,
            ReplicatedDataInfo finalStatusInfo,
            IReplicatorQuery replicatorQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatorChangesets changesets,
            ReplicatorProgress progress)
        {
            mOrgId = orgId;
            mRepId = repId;
            mPackageWriter = packageWriter;
            mFinalStatusInfo = finalStatusInfo;
            mReplicatorQuery = replicatorQuery;
            mCachedSeidQuery = cachedSeidQuery;
            mReplicator = replicator;
            mChangesets = changesets;
            mProgress = progress;
        }

        /// <summary>
        /// Runs the whole link phase for branch brId. The order matters: filtering removes entries
        /// from linkReals in place, so registration, link lookup, serialization and the final
        /// counts all see only the kept realizations.
        /// </summary>
        internal void FetchLinks(long brId)
        {
            mProgress.Reset();

            // StoreLinkRealizations uses Dictionary.Add, which throws if a returned id is already
            // recorded in mAddedLinkReals; the recorded ids are passed to the query.
            List<ReplicatedLinkRealization> linkReals =
                mReplicatorQuery.GetLinkRealizations(mOrgId, mRepId,
                    brId, mAddedLinkReals.Keys, mReplicator, mProgress);

            StoreLinkRealizations(linkReals);

            List<long> intervalIds = new List<long>();
            List<long> intervalRealSrcIds = new List<long>();
            GetIntervalLinkReals(linkReals, intervalIds, intervalRealSrcIds);

            // Interval realizations, found by id, and cherry-pick sources, found by source id,
            // bring in further realizations. The recorded keys passed here already include the
            // first batch.
            List<ReplicatedLinkRealization> intervalReals =
                mReplicatorQuery.GetRelatedIntervals(
                    mOrgId, mRepId, intervalIds, intervalRealSrcIds,
                    mAddedLinkReals.Keys, mReplicator, mProgress);

            StoreLinkRealizations(intervalReals);

            // Merged so that filtering can match a realization against an interval that came from
            // either query.
            linkReals.AddRange(intervalReals);

            // Removes the unkept entries from linkReals and returns the ids of the kept ones that
            // are not intervals; only these are asked for revision merges.
            List<long> filteredLinkReals = FilterLinkRealizations(linkReals);

            // Runs after filtering, so only kept realizations are registered, even though
            // mAddedLinkReals also holds the dropped ones.
            ProcessRelevantLinkRealizations(linkReals);

            // Distinct link ids of the kept realizations, so each link definition is fetched once.
            List<long> idList = BuildLinkIdsList(linkReals);

            List<LinkInfo> linkInfos = mReplicatorQuery.GetLinksById(
                mOrgId, mRepId, idList, mReplicator, mProgress);

            StoreLinks(linkInfos);

            List<ReplicatedRevisionMerge> revisionMerges =
                mReplicatorQuery.GetRevisionMerges(
                    mOrgId, mRepId, filteredLinkReals, mReplicator, mProgress);

            // Both revisions of every merge are queued for checking.
            foreach (ReplicatedRevisionMerge merge in revisionMerges)
            {
                mReplicator.AddObjectToCheck(merge.SrcRevId);
                mReplicator.AddObjectToCheck(merge.DstRevId);
            }

            mPackageWriter.SerializeLinks(linkInfos);
            mPackageWriter.SerializeLinkReals(linkReals);
            mPackageWriter.SerializeRevisionMerges(revisionMerges);

            mFinalStatusInfo.CreatedLinks = linkInfos.Count;
            mFinalStatusInfo.CreatedLinkReals = linkReals.Count;
            mFinalStatusInfo.CreatedRevisionMerges = revisionMerges.Count;
        }

        /// <summary>
        /// Records a pusher without ACL for each realization, with the owner translated through the
        /// seid cache; dropped realizations stay recorded here but are never registered.
        /// </summary>
        void StoreLinkRealizations(List<ReplicatedLinkRealization> linkRealizations)
        {
            foreach (ReplicatedLinkRealization curLinkReal in linkRealizations)
            {
                mAddedLinkReals.Add(
                    curLinkReal.Id,
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                        curLinkReal.Id,
                        curLinkReal.GUID,
                        (int)mCachedSeidQuery.GetRepositorySeidId(curLinkReal.Owner)));
            }
        }

        /// <summary>
        /// Unlike realizations, links are registered at once and carry their ACL.
        /// </summary>
        void StoreLinks(List<LinkInfo> links)
        {
            foreach (LinkInfo curLink in links)
            {
                ReplicatedObjectInfoPusher roip = ReplicatedObjectBuilder.
                    BuildReplicatedObjectInfoWithAcl(
                    curLink.Id,
                    curLink.GUID,
                    (int)mCachedSeidQuery.GetRepositorySeidId(curLink.Owner),
                    curLink.FIdAcl);

                mReplicator.AddReplicatedObject(roip);
            }
        }

        /// <summary>
        /// Sorts realizations by link kind. For plain intervals the realization's own id goes to
        /// intervalIds; for both cherry-pick interval kinds its SrcId goes to intervalRealSrcIds.
        /// Any other kind is skipped. The three links are looked up by name on every call.
        /// </summary>
        void GetIntervalLinkReals(
            IList<ReplicatedLinkRealization> linkReals,
            IList<long> intervalIds,
            IList<long> intervalRealSrcIds)
        {
            LinkInfo intervalLink = DataQueryFactory.Get().FindLinkByName(mOrgId, mRepId,
                "interval");

            LinkInfo intervalCherrypickLink = DataQueryFactory.Get().FindLinkByName(mOrgId, mRepId,
                "intervalcherrypick");

            LinkInfo intervalCherrypickSubtractiveLink = DataQueryFactory.Get().FindLinkByName(mOrgId, mRepId,
                "intervalcherrypicksubtractive");

            foreach (ReplicatedLinkRealization linkReal in linkReals)
            {
                if (linkReal.LinkId == intervalLink.Id)
                {
                    intervalIds.Add(linkReal.Id);
                    continue;
                }

                if (linkReal.LinkId == intervalCherrypickLink.Id ||
                    linkReal.LinkId == intervalCherrypickSubtractiveLink.Id)
                {
                    intervalRealSrcIds.Add(linkReal.SrcId);
                    continue;
                }
            }
        }

        /// <summary>
        /// Only realizations found in mAddedLinkReals are registered, and each registered one also
        /// queues its source and destination for checking.
        /// </summary>
        void ProcessRelevantLinkRealizations(
            IList<ReplicatedLinkRealization> relevantLinkReals)
        {
            foreach (ReplicatedLinkRealization curLinkReal in relevantLinkReals)
            {
                ReplicatedObjectInfoPusher roip;

                if (!mAddedLinkReals.TryGetValue(curLinkReal.Id, out roip))
                    continue;

                mReplicator.AddReplicatedObject(roip);

                mReplicator.AddObjectToCheck(curLinkReal.SrcId);
                mReplicator.AddObjectToCheck(curLinkReal.DstId);
            }
        }

        /// <summary>
        /// Works in two passes: it first decides which ids to keep, then deletes the rest from the
        /// caller's list, walking backwards so RemoveAt does not shift unvisited indices. An
        /// interval is never kept on its own, only when a kept realization has it as SrcId.
        /// Example: interval 10 and realization 11 with SrcId 10; if IsRelevantLink(11) is true,
        /// ids 10 and 11 survive, and the result is [11] because 10 is an interval.
        /// </summary>
        List<long> FilterLinkRealizations(IList linkReals)
        {
            Dictionary<long, object> keptLinkRealIds = new Dictionary<long, object>();
            Dictionary<long, ReplicatedLinkRealization> intervals = BuildIntervalsCache(
                mOrgId, mRepId, linkReals);

            foreach (ReplicatedLinkRealization curLinkReal in linkReals)
            {
                // Intervals are judged only through the realizations that point at them, and an id
                // seen twice is judged once.
                if (intervals.ContainsKey(curLinkReal.Id) ||
                    keptLinkRealIds.ContainsKey(curLinkReal.Id))
                    continue;

                if (IsRelevantLink(curLinkReal, intervals))
                {
                    keptLinkRealIds.Add(curLinkReal.Id, null);

                    if (intervals.ContainsKey(curLinkReal.SrcId) &&
                        !keptLinkRealIds.ContainsKey(curLinkReal.SrcId))
                    {
                        keptLinkRealIds.Add(curLinkReal.SrcId, null);
                    }
                }
            }

            for (int i = linkReals.Count - 1; i >= 0; i--)
            {
                ReplicatedLinkRealization linkReal =
                    linkReals[i] as ReplicatedLinkRealization;

                if (!keptLinkRealIds.ContainsKey(linkReal.Id))
                    linkReals.RemoveAt(i);
            }

            List<long> excludedLinkReals = new List<long>();

            foreach (ReplicatedLinkRealization linkReal in linkReals)
            {
                if (!intervals.ContainsKey(linkReal.Id))
                    excludedLinkReals.Add(linkReal.Id);
            }

            return excludedLinkReals;
        }

        /// <summary>
        /// Returns true when the destination changeset is replicated as complete. Otherwise it
        /// tests the source, but a source that is an interval is replaced by that interval's own
        /// destination and source. Example: DstId 7 is incomplete and SrcId 10 is an interval with
        /// SrcId 3 and DstId 4, so the result is whether changeset 4 or 3 is complete.
        /// </summary>
        bool IsRelevantLink(
            ReplicatedLinkRealization linkReal,
            Dictionary<long, ReplicatedLinkRealization> intervals)
        {
            if (mChangesets.IsReplicatedAsComplete(linkReal.DstId))
                return true;

            bool isSrcInterval = intervals.ContainsKey(linkReal.SrcId);

            if (!isSrcInterval)
            {
                if (mChangesets.IsReplicatedAsComplete(linkReal.SrcId))
                    return true;

                return false;
            }

            ReplicatedLinkRealization parentInterval = intervals[linkReal.SrcId];

            if (mChangesets.IsReplicatedAsComplete(parentInterval.DstId) ||
                mChangesets.IsReplicatedAsComplete(parentInterval.SrcId))
                return true;

            return false;
        }

        /// <summary>
        /// Maps id to realization for every realization of the "interval" link; when an id repeats,
        /// the first entry is kept.
        /// </summary>
        static Dictionary<long, ReplicatedLinkRealization>
            BuildIntervalsCache(uint orgId, RepId repId, IList intervalList)
        {
            Dictionary<long, ReplicatedLinkRealization> intervals =
                new Dictionary<long, ReplicatedLinkRealization>();

            LinkInfo intervalLink = DataQueryFactory.Get().
                FindLinkByName(orgId, repId, "interval");

            foreach (ReplicatedLinkRealization linkReal in intervalList)
            {
                if (linkReal.LinkId != intervalLink.Id)
                    continue;

                if (intervals.ContainsKey(linkReal.Id))
                    continue;

                intervals[linkReal.Id] = linkReal;
            }

            return intervals;
        }

        /// <summary>
        /// Keeps first-seen order; Contains makes each check linear in the size of the result.
        /// </summary>
        static List<long> BuildLinkIdsList(IList<ReplicatedLinkRealization> linkReals)
        {
            List<long> result = new List<long>();

            for (int i = 0; i < linkReals.Count; i ++)
            {
                long linkId = linkReals[i].LinkId;

                if (result.Contains(linkId))
                    continue;

                result.Add(linkId);
            }

            return result;
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly PackageWriter mPackageWriter;
        readonly ReplicatedDataInfo mFinalStatusInfo;
        readonly Replicator mReplicator;
        readonly IReplicatorQuery mReplicatorQuery;
        readonly CachedSeidQuery mCachedSeidQuery;
        readonly ReplicatorChangesets mChangesets;
        readonly ReplicatorProgress mProgress;

        /// <summary>
        /// Holds every realization fetched by any FetchLinks call, keyed by id with its prepared
        /// pusher. It grows across calls and supplies the recorded ids passed to later queries.
        /// </summary>
        Dictionary<long, ReplicatedObjectInfoPusher> mAddedLinkReals =
            new Dictionary<long, ReplicatedObjectInfoPusher>();
    }
}
