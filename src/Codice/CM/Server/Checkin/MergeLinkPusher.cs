/*
 * Turns a checkin's pending merge links into link realizations whose destination is the new
 * changeset, and returns their ids in input order. Each pending link is dispatched on its merge
 * type. Plain merges, cherrypicks and subtractive cherrypicks link the source changeset straight
 * to the destination. Interval variants first get or create an "interval" realization from the
 * base changeset to the source changeset, then link that interval to the destination. Two caches
 * live for one CreateMergeLinks call and are shared by every link in it: link ids by link name,
 * and interval realizations by their two ends. All realizations made in one call share the same
 * timestamp, author, user and transaction.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    internal static class MergeLinkPusher
    {
        internal static long[] CreateMergeLinks(
            uint orgId,
            RepId repId,
            long dstCsetObjId,
            PendingMergeLink[] pendingMergeLinks,
            DateTime timestamp,
            SEID author,
            Guid trId,
            SEID user)
        {
            // result[i] is the realization id created for pendingMergeLinks[i]. An empty input
            // returns an empty array without any data access.
            long[] result = new long[pendingMergeLinks.Length];

            // Both caches are shared across the loop, so three cherrypicks in one call look up the
            // "cherrypick" link by name only once.
            Dictionary<string, long> indexedLinks = new Dictionary<string, long>();
            List<Interval> knownIntervals = new List<Interval>();

            for (int i = 0; i < pendingMergeLinks.Length; i++)
                result[i] = CreateMergeLink(
                    orgId,
                    repId,
                    dstCsetObjId,
                    pendingMergeLinks[i],
                    timestamp,
                    indexedLinks,
                    knownIntervals,
                    author,
                    trId,
                    user);

            return result;
        }

        static long CreateMergeLink(
            uint orgId,
            RepId repId,
            long dstCsetObjId,
            PendingMergeLink mergeLink,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals,
            SEID author,
            Guid trId,
            SEID user)
        {
            // Interval variants also receive knownIntervals, while the other types only need the
            // link-name cache.
            switch (mergeLink.MergeType)
            {
                case MergeType.Cherrypicking:
                    return CreateCherrypickLink(
                        orgId, repId, mergeLink, dstCsetObjId, timestamp, indexedLinks, author, trId, user);
                case MergeType.IntervalCherrypick:
                    return CreateIntervalCherrypickLink(
                        orgId, repId, mergeLink, dstCsetObjId, timestamp, indexedLinks, knownIntervals, author, trId, user);
                case MergeType.CherrypickSubtractive:
                    return CreateCherrypickSubtractiveLink(
                        orgId, repId, mergeLink, dstCsetObjId, timestamp, indexedLinks, author, trId, user);
                case MergeType.IntervalCherrypickSubtractive:
                    return CreateIntervalCherrypickSubtractive(
                        orgId, repId, mergeLink, dstCsetObjId, timestamp, indexedLinks, knownIntervals, author, trId, user);
                case MergeType.Merge:
                    return CreateRegularMergeLink(
                        orgId, repId, mergeLink, dstCsetObjId, timestamp, indexedLinks, author, trId, user);
            }

            // Reached only for a merge type the switch does not handle.
            throw new CmException("MERGE_TYPE_NOT_FOUND");
        }

        static long CreateRegularMergeLink(
            uint orgId,
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            SEID author,
            Guid trId,
            SEID user)
        {
            // Plain merge, cherrypick and subtractive cherrypick differ only in the link name;
            // each links the source changeset object to the destination changeset object.
            long srcChangesetObjId = GetSrcChangesetObjId(orgId, repId, mergeLink, trId);

            return LinkObjects(
                orgId, repId, "merge", srcChangesetObjId, dstCsetObjId, timestamp, indexedLinks, author, trId, user);
        }

        static long CreateCherrypickLink(
            uint orgId,
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            SEID author,
            Guid trId,
            SEID user)
        {
            long srcChangesetObjId = GetSrcChangesetObjId(orgId, repId, mergeLink, trId);

            return LinkObjects(
                orgId, repId, "cherrypick", srcChangesetObjId, dstCsetObjId, timestamp, indexedLinks, author, trId, user);
        }

        static long CreateIntervalCherrypickLink(
            uint orgId,
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals,
            SEID author,
            Guid trId,
            SEID user)
        {
            // Changeset numbers carried by the pending link are turned into object ids, because
            // LinkObjects connects object ids.
            long baseChangesetObjId = GetBaseChangesetObjId(orgId, repId, mergeLink, trId);
            long srcChangesetObjId = GetSrcChangesetObjId(orgId, repId, mergeLink, trId);

            // The base changeset becomes the interval's source and the source changeset becomes
            // its destination. The resulting interval id, not a changeset id, is then the source
            // of the final link.
            long intervalId = GetOrCreateIntervalLink(
                orgId,
                repId,
                baseChangesetObjId,
                srcChangesetObjId,
                timestamp,
                indexedLinks,
                knownIntervals,
                author,
                trId,
                user);

            return LinkObjects(orgId, repId, "intervalcherrypick", intervalId,
                dstCsetObjId, timestamp, indexedLinks, author, trId, user);
        }

        static long CreateCherrypickSubtractiveLink(
            uint orgId,
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            SEID author,
            Guid trId,
            SEID user)
        {
            long srcChangesetObjId = GetSrcChangesetObjId(orgId, repId, mergeLink, trId);

            return LinkObjects(
                orgId, repId, "cherrypicksubtractive", srcChangesetObjId,
                dstCsetObjId, timestamp, indexedLinks, author, trId, user);
        }

        static long CreateIntervalCherrypickSubtractive(
            uint orgId,
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals,
            SEID author,
            Guid trId,
            SEID user)
        {
            long baseChangesetObjId = GetBaseChangesetObjId(orgId, repId, mergeLink, trId);
            long srcChangesetObjId = GetSrcChangesetObjId(orgId, repId, mergeLink, trId);

            long intervalId = GetOrCreateIntervalLink(
                orgId,
                repId,
                baseChangesetObjId,
                srcChangesetObjId,
                timestamp,
                indexedLinks,
                knownIntervals,
                author,
                trId,
                user);

            // Built the same way as the interval cherrypick, differing only in the link name of
            // the final realization.
            return LinkObjects(orgId, repId, "intervalcherrypicksubtractive", intervalId,
                dstCsetObjId, timestamp, indexedLinks, author, trId, user);
        }

        static long GetBaseChangesetObjId(
            uint orgId, RepId repId, 
            PendingMergeLink mergeLink, Guid trId)
        {
            // Looks up the changeset by number within transaction trId and returns its stored
            // object id.
            ChangesetInfo baseCset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, mergeLink.BaseChangesetId, trId);

            CmAssert.CheckNull(baseCset,
                "MergeLink: The starting interval changeset does not exist");

            return baseCset.Id;
        }

        static long GetSrcChangesetObjId(
            uint orgId, RepId repId,
            PendingMergeLink mergeLink, Guid trId)
        {
            ChangesetInfo sourceCset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, mergeLink.SourceChangesetId, trId);

            CmAssert.CheckNull(sourceCset,
                "MergeLink: The source changeset does not exist");

            return sourceCset.Id;
        }

        static long GetOrCreateIntervalLink(
            uint orgId, RepId repId,
            long srcObjId, long dstObjId, DateTime timeStamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals, SEID author, Guid trId, SEID user)
        {
            // Lookups run in this order: the in-memory list for this call, then a stored
            // "interval" realization with the same ends, and only then a new realization.
            // Whichever is used is added to knownIntervals. A second interval link with the same
            // base and source in the same call therefore reuses it without querying.
            Interval interval = FindInterval(srcObjId, dstObjId, knownIntervals);

            if (!interval.IsMissing)
                return interval.IntervalId;

            LinkRealizationInfo linkRealization =
                DataQueryFactory.Get().FindLinkRealization(
                    orgId, repId, srcObjId, dstObjId, "interval");

            if (linkRealization != null)
            {
                knownIntervals.Add(new Interval(
                    linkRealization.Id, srcObjId, dstObjId));

                return linkRealization.Id;
            }

            long newIntervalId = LinkObjects(
                orgId, repId, "interval", srcObjId, dstObjId, timeStamp, indexedLinks,
                author, trId, user);

            knownIntervals.Add(new Interval(
                newIntervalId, srcObjId, dstObjId));

            return newIntervalId;
        }

        static Interval FindInterval(
            long srcObjId, long dstObjId, List<Interval> knownIntervals)
        {
            // Linear search matching both ends. With no match it returns Interval.Missing, whose
            // IntervalId is -1.
            foreach (Interval interval in knownIntervals)
            {
                if (interval.SrcId != srcObjId)
                    continue;

                if (interval.DstId != dstObjId)
                    continue;

                return interval;
            }

            return Interval.Missing;
        }

        static long LinkObjects(
            uint orgId, RepId repId, string linkName, long srcObjId, long dstObjId, DateTime timestamp,
            Dictionary<string, long> indexedLinks, SEID author, Guid trId, SEID user)
        {
            long linkId;

            // A link name is resolved once per CreateMergeLinks call. An unknown name throws
            // LK_NOT_FOUND, which also stops the remaining links.
            if (!indexedLinks.TryGetValue(linkName, out linkId))
            {
                LinkInfo linkInfo = DataQueryFactory.Get().FindLinkByName(orgId, repId, linkName);

                if (linkInfo == null)
                    throw new CmException("LK_NOT_FOUND", linkName);

                linkId = linkInfo.Id;

                indexedLinks.Add(linkName, linkId);
            }

            // Runs before every realization, interval ones included, with the acting user and the
            // given author.
            CreateImportAuthor.ForRepId(orgId, repId, user, author);

            // The realization stores the timestamp as its tick count cast to ulong, and is
            // attributed to author when one is given, otherwise to user.
            return SecurityManager.SecurityFactory.GetObjectCreator().CreateLinkRealization(
                orgId, repId, linkId, srcObjId, dstObjId, (ulong)(timestamp.Ticks),
                author != null ? author : user, trId);
        }

        /// <summary>
        /// Identifies an interval realization by its two ends. Only IntervalId -1 marks "not
        /// found"; default(Interval) has IntervalId 0 and does not count as missing.
        /// </summary>
        struct Interval
        {
            internal long SrcId;
            internal long DstId;
            internal long IntervalId;

            internal bool IsMissing
            {
                get { return IntervalId == -1; }
            }

            internal Interval(long id, long src, long dst)
            {
                IntervalId = id;
                SrcId = src;
                DstId = dst;
            }

            internal static readonly Interval Missing = new Interval(-1, -1, -1);
        }
    }
}
