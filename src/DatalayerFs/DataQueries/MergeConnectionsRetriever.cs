/*
 * Builds a repository's merge graph from its changesets, links, link-name and link-realization
 * files. GetMergeConnections first maps each complete changeset's row id to its changeset number.
 * GetLinkNames then resolves link ids to names, so each realization can be classed as a merge
 * type. IsLinkNeeded filters those types by the merge options, and GetLinkList or ExplodeInterval
 * routes the kept ones into the plain, cherry-pick or subtractive list. A realization whose ends
 * are not loaded changesets is dropped. The interval exploder is built lazily, at most once per
 * call.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Merge;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Loads the merge graph of a repository: its complete changesets and its merge links, each
    /// end given as a changeset number. Interval cherry-picks are expanded into one link per
    /// changeset of the interval.
    /// </summary>
    internal class MergeConnectionsRetriever
    {
        /// <summary>
        /// Binds the retriever to one organization and repository; every file below is opened
        /// through mStorageFiles with these two ids.
        /// </summary>
        internal MergeConnectionsRetriever(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            mOrgId = orgId;
            mRepId = repId;
            mStorageFiles = storageFiles;
        }

        /// <summary>
        /// Plain merge links are always loaded. A subtractive operation takes every kind; any
        /// other drops subtractive links and takes cherry-pick links only for a cherry-pick.
        /// </summary>
        internal MergeConnectionsData GetMergeConnections(MergeOptions options)
        {
            // Shelves are loaded too, so a merge from a shelve finds its changeset in the graph.
            List<ChangesetRow> rows = ChangesetReader.Read(
                new FindOnlyCompleteChangesets(true),
                mStorageFiles.GetRepositoryChangesetsFile(mOrgId, mRepId));

            // Both collections are sized to the row count. csetNumbers maps a changeset row id to
            // its changeset number, which turns link ends (row ids) into the numbers that
            // MergeLink carries.
            List<MergeChangeset> changesets = new List<MergeChangeset>(rows.Count);
            Dictionary<int, long> csetNumbers = new Dictionary<int, long>(rows.Count);

            foreach (ChangesetRow row in rows)
            {
                MergeChangeset cset = new MergeChangeset();
                cset.Id = row.Id;
                cset.CsetId = row.ChangesetId;
                cset.ParentId = row.ParentId;
                cset.BranchId = row.BranchId;
                cset.UtcTicks = (ulong)row.TimeStamp;

                changesets.Add(cset);
                csetNumbers[row.Id] = row.ChangesetId;
            }

            MergeConnectionsData result = new MergeConnectionsData();
            result.Changesets = changesets;

            List<MergeLink> links = new List<MergeLink>();
            List<MergeLink> cherryPickLinks = new List<MergeLink>();
            List<MergeLink> cherryPickSubtractiveLinks = new List<MergeLink>();

            // The lists are attached before they are filled, so the result sees every link added
            // below. A list whose kinds IsLinkNeeded filters out stays empty rather than null.
            result.Links = links;
            result.CherryPickLinks = cherryPickLinks;
            result.CherryPickSubtractiveLinks = cherryPickSubtractiveLinks;

            Dictionary<int, string> linkNames = GetLinkNames();

            List<LinkRealizationRow> linkReals = LinkRealizationReader.ReadAll(
                mStorageFiles.GetRepositoryLinkRealizationsFile(mOrgId, mRepId));

            // First pass: interval realizations are indexed by their own realization id, because
            // an interval cherry-pick names one of them as its source instead of a changeset.
            // Every realization is scanned before the second pass starts, so an interval row may
            // come after the link that uses it.
            Dictionary<int, LinkRealizationRow> intervals = new Dictionary<int, LinkRealizationRow>();
            foreach (LinkRealizationRow linkReal in linkReals)
            {
                string name;
                if (linkNames.TryGetValue(linkReal.LinkId, out name) && name == "interval")
                    intervals[linkReal.Id] = linkReal;
            }

            IntervalExploder intervalExploder = null;

            foreach (LinkRealizationRow linkReal in linkReals)
            {
                string name;
                MergeType mergeType;
                // A realization whose link has no name is skipped, and so is one whose name
                // MergeLinkNames does not map to a merge type.
                if (!linkNames.TryGetValue(linkReal.LinkId, out name) ||
                    !MergeLinkNames.TryGetMergeType(name, out mergeType))
                    continue;

                if (!IsLinkNeeded(mergeType, options))
                    continue;

                long dst;
                // A destination outside the loaded complete changesets drops the link, so every
                // kept link ends in a changeset of result.Changesets.
                if (!csetNumbers.TryGetValue(linkReal.DstId, out dst))
                    continue;

                switch (mergeType)
                {
                    case MergeType.IntervalCherrypick:
                    case MergeType.IntervalCherrypickSubtractive:
                        // The exploder is built only when an interval link survives the filters,
                        // so a graph without interval links never builds one.
                        if (intervalExploder == null)
                            intervalExploder = new IntervalExploder(changesets);

                        List<MergeLink> target = mergeType == MergeType.IntervalCherrypick ?
                            cherryPickLinks : cherryPickSubtractiveLinks;

                        // Each changeset the exploder returns gets its own link to the same
                        // destination, and an unresolvable interval adds nothing. Example: if it
                        // returns 11, 12 and 13 for base 10 and end 13, the links 11→dst, 12→dst
                        // and 13→dst are added.
                        foreach (long src in ExplodeInterval(
                            intervalExploder, linkReal.SrcId, intervals, csetNumbers))
                        {
                            target.Add(BuildLink(src, dst));
                        }
                        break;

                    default:
                        long source;
                        // A plain link whose source is not a loaded changeset is dropped, just as
                        // a missing destination is.
                        if (!csetNumbers.TryGetValue(linkReal.SrcId, out source))
                            break;

                        GetLinkList(mergeType, links, cherryPickLinks, cherryPickSubtractiveLinks)
                            .Add(BuildLink(source, dst));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The checks run in order, and the subtractive-options check comes before the one that
        /// rejects subtractive kinds. Example: a CherrypickSubtractive link under cherry-pick
        /// options passes neither of the first two checks and returns false at the third. Under
        /// subtractive options it returns true at the second.
        /// </summary>
        static bool IsLinkNeeded(MergeType mergeType, MergeOptions options)
        {
            if (mergeType == MergeType.Merge)
                return true;

            if (MergeOptionsChecker.IsSubstractive(options))
                return true;

            if (mergeType == MergeType.IntervalCherrypickSubtractive ||
                mergeType == MergeType.CherrypickSubtractive)
                return false;

            return MergeOptionsChecker.IsCherrypick(options);
        }

        static List<MergeLink> GetLinkList(
            MergeType mergeType,
            List<MergeLink> links,
            List<MergeLink> cherryPickLinks,
            List<MergeLink> cherryPickSubtractiveLinks)
        {
            // Interval kinds are handled before this is called. Merge, and any kind not matched
            // here, goes to the plain links list.
            if (mergeType == MergeType.Cherrypicking)
                return cherryPickLinks;

            if (mergeType == MergeType.CherrypickSubtractive)
                return cherryPickSubtractiveLinks;

            return links;
        }

        /// <summary>
        /// The source of an interval link is an "interval" realization going from the base
        /// changeset to the end changeset; the base itself is not part of the interval.
        /// </summary>
        static List<long> ExplodeInterval(
            IntervalExploder exploder,
            int intervalId,
            Dictionary<int, LinkRealizationRow> intervals,
            Dictionary<int, long> csetNumbers)
        {
            LinkRealizationRow interval;
            long baseCset;
            long endCset;

            // Any missing piece gives an empty list, so the caller adds no links rather than
            // failing. The source id must be an indexed interval, and both its base and its end
            // must be loaded changesets.
            if (!intervals.TryGetValue(intervalId, out interval) ||
                !csetNumbers.TryGetValue(interval.SrcId, out baseCset) ||
                !csetNumbers.TryGetValue(interval.DstId, out endCset))
                return new List<long>();

            // A null from the exploder also becomes an empty list, so the caller can always
            // enumerate the result.
            return exploder.GetIntervalChangesets(baseCset, endCset) ?? new List<long>();
        }

        static MergeLink BuildLink(long src, long dst)
        {
            MergeLink link = new MergeLink();
            link.SrcCsetId = src;
            link.DstCsetId = dst;
            return link;
        }

        Dictionary<int, string> GetLinkNames()
        {
            List<LinkRow> links = LinkReader.ReadAll(
                mStorageFiles.GetRepositoryLinksFile(mOrgId, mRepId));

            // Names are read in one batch by offset. The loop below pairs names with links by
            // position, so ReadNamesList must give one name per offset, in the same order.
            List<long> nameOffsets = new List<long>(links.Count);
            foreach (LinkRow link in links)
                nameOffsets.Add(link.NameOffset);

            List<string> names = NameReader.ReadNamesList(
                nameOffsets, mStorageFiles.GetRepositoryLinkNamesFile(mOrgId, mRepId));

            Dictionary<int, string> result = new Dictionary<int, string>(links.Count);
            // A link id that appears twice keeps the later name, since the indexer overwrites.
            for (int i = 0; i < links.Count; i++)
                result[links[i].Id] = names[i];

            return result;
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly StorageFiles mStorageFiles;
    }
}
