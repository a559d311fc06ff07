/*
 * Removes, in place, link realizations whose link or linked objects are not found in the
 * repository's stored rows. It gathers the link ids that exist and marks those whose link name is
 * an interval cherry-pick kind. It then splits the realizations' endpoints into changeset object
 * ids and interval ids, where an interval is itself a link realization. Existing changesets, and
 * intervals whose two endpoint changesets both exist, go into one set. Each realization is kept
 * only if its link exists and both its source and destination are in that set.
 */
using System.Collections.Generic;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

using Codice.CM.Common;

namespace DatalayerFs.DataQueries
{
    internal static class IncompleteLinkRealizationRowFilter
    {
        internal static void FilterIncomplete(
            uint orgId,
            RepId repId,
            List<LinkRealizationRow> linkReals,
            StorageFiles storageFiles)
        {
            // An empty list returns before any storage file is read.
            if (linkReals.Count == 0)
                return;

            HashSet<int> existingLinkIds = new HashSet<int>();
            HashSet<int> linkIdsWithIntervalSrc = new HashSet<int>();

            FillLinksInfo(
                orgId, repId, linkReals, storageFiles, existingLinkIds, linkIdsWithIntervalSrc);

            HashSet<int> csObjIds = new HashSet<int>();
            HashSet<int> intervalIds = new HashSet<int>();

            FillInvolvedCsetsAndIntervals(
                linkReals, linkIdsWithIntervalSrc, csObjIds, intervalIds);

            HashSet<int> exisistingLinkedObjects = GetExistingLinkedObjects(
                orgId, repId, csObjIds, intervalIds, storageFiles);

            // Walks backwards so RemoveAt does not shift the entries still to be checked.
            for (int i = linkReals.Count - 1; i >= 0; i--)
            {
                LinkRealizationRow linkReal = linkReals[i];
                if (!IsCompleted(ref linkReal, exisistingLinkedObjects, existingLinkIds))
                    linkReals.RemoveAt(i);
            }
        }

        /// <summary>
        /// Fills existingLinkIds with every stored link among those referenced, and
        /// linkIdsWithIntervalSrc with the ones whose name is an interval cherry-pick kind. Link
        /// rows carry a name offset rather than a name, so the names file is scanned for the
        /// offsets of the two interval names and each row's NameOffset is matched against them.
        /// </summary>
        static void FillLinksInfo(
            uint orgId,
            RepId repId,
            List<LinkRealizationRow> linkReals,
            StorageFiles storageFiles,
            HashSet<int> existingLinkIds,
            HashSet<int> linkIdsWithIntervalSrc)
        {
            HashSet<int> involvedLinks = new HashSet<int>();
            foreach (LinkRealizationRow linkReal in linkReals)
                involvedLinks.Add(linkReal.LinkId);

            List<LinkRow> linkRows = LinkReader.Read(
                new FindByLinkIds(involvedLinks), storageFiles.GetRepositoryLinksFile(orgId, repId));

            HashSet<string> linkNamesWithIntervalSrc = new HashSet<string>();
            linkNamesWithIntervalSrc.Add("intervalcherrypick");
            linkNamesWithIntervalSrc.Add("intervalcherrypicksubtractive");

            HashSet<long> namesOffsetsOfIntervalLinks = NameReader.ReadOffsets(
                (string val) => linkNamesWithIntervalSrc.Contains(val),
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            foreach (LinkRow linkRow in linkRows)
            {
                existingLinkIds.Add(linkRow.Id);

                if (namesOffsetsOfIntervalLinks.Contains(linkRow.NameOffset))
                    linkIdsWithIntervalSrc.Add(linkRow.Id);
            }
        }

        /// <summary>
        /// Intervals are read first, and their endpoint changesets are added to csObjIds before the
        /// changeset file is read, so a single read covers both direct and interval endpoints. For
        /// example, an interval 100 spanning changesets 10 and 20 and a destination 50: if 10, 20
        /// and 50 exist the result is {10, 20, 50, 100}; if 20 is missing, 100 is not added.
        /// </summary>
        static HashSet<int> GetExistingLinkedObjects(
            uint orgId,
            RepId repId,
            HashSet<int> csObjIds,
            HashSet<int> intervalIds,
            StorageFiles storageFiles)
        {
            List<LinkRealizationRow> intervals = GetIntervals(
                orgId, repId, storageFiles, intervalIds);

            AddIntervalInvolvedCsets(intervals, csObjIds);

            HashSet<int> exisistingCsetObjIds = GetExistingCsetObjIds(
                orgId, repId, csObjIds, storageFiles);

            AddCompletedIntervals(intervals, exisistingCsetObjIds);

            return exisistingCsetObjIds;
        }

        /// <summary>
        /// The result set holds changeset ids and completed interval ids together, so the same
        /// membership test serves whether the source is a changeset or an interval.
        /// </summary>
        static bool IsCompleted(
            ref LinkRealizationRow link,
            HashSet<int> exisistingLinkedObjects,
            HashSet<int> existingLinks)
        {
            return existingLinks.Contains(link.LinkId)
                && exisistingLinkedObjects.Contains(link.SrcId)
                && exisistingLinkedObjects.Contains(link.DstId);
        }

        /// <summary>
        /// An interval counts as existing only when both its source and destination are already in
        /// the set; its own id is then added to that same set.
        /// </summary>
        static void AddCompletedIntervals(
            List<LinkRealizationRow> intervals,
            HashSet<int> exisistingObjects)
        {
            foreach (LinkRealizationRow interval in intervals)
            {
                if (exisistingObjects.Contains(interval.SrcId)
                    && exisistingObjects.Contains(interval.DstId))
                    exisistingObjects.Add(interval.Id);
            }
        }

        static HashSet<int> GetExistingCsetObjIds(
            uint orgId,
            RepId repId,
            HashSet<int> csObjIds,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> changesetRows = ChangesetReader.Read(
                new FindByChangesetObjectIds(csObjIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            HashSet<int> existingCsetObjIds = new HashSet<int>();

            foreach (ChangesetRow row in changesetRows)
                existingCsetObjIds.Add(row.Id);

            return existingCsetObjIds;
        }

        static void FillInvolvedCsetsAndIntervals(
            List<LinkRealizationRow> linkReals,
            HashSet<int> linkIdsWithIntervalSrc,
            HashSet<int> csObjIds,
            HashSet<int> intervalIds)
        {
            foreach (LinkRealizationRow linkReal in linkReals)
            {
                // Every destination is treated as a changeset; a source is treated as an interval
                // only when its link is one of the interval cherry-pick kinds.
                csObjIds.Add(linkReal.DstId);

                if (linkIdsWithIntervalSrc.Contains(linkReal.LinkId))
                    intervalIds.Add(linkReal.SrcId);
                else
                    csObjIds.Add(linkReal.SrcId);
            }
        }

        static List<LinkRealizationRow> GetIntervals(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            HashSet<int> intervalIds)
        {
            // Returns an empty list instead of reading the link realizations file when no interval
            // sources were found.
            if (intervalIds.Count == 0)
                return new List<LinkRealizationRow>(0);

            return LinkRealizationReader.Read(
                new FindByLinkRealizationIds(intervalIds),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));
        }

        static void AddIntervalInvolvedCsets(
            List<LinkRealizationRow> intervals,
            HashSet<int> csObjIds)
        {
            foreach (LinkRealizationRow interval in intervals)
            {
                csObjIds.Add(interval.SrcId);
                csObjIds.Add(interval.DstId);
            }
        }
    }
}
