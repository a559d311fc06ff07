/*
 * Answers link and link realization queries for one repository by reading rows from its link and
 * realization files and turning them into info objects. Link rows get their names by offset from
 * the link names file and their comments from CommentReader. Realization rows get the name of
 * their link, plus placeholder source and destination objects that hold only ids. Generic queries
 * build a find condition from a predicate tree, read every matching row, paginate in memory and
 * then fill in the ends: linked objects for plain realizations, changesets for merge realizations.
 * A merge whose source is an interval realization is resolved to the changeset that ends that
 * interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Static queries over a repository's links (the named link types, such as "merge" or
    /// "interval") and link realizations (one link between a source and a destination object).
    /// </summary>
    internal static class LinkQuery
    {
        internal static LinkInfo FindLinkInfoById(
            uint orgId, RepId repId, int linkId,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            // BuildLinkInfos returns one entry per row, so FirstOrDefault gives null when no link
            // has the id.
            return BuildLinkInfos(orgId, repId, LinkReader.Read(
                    new FindByLinkId(linkId), storageFiles.GetRepositoryLinksFile(orgId, repId)),
                storageFiles, seidCache, blobIndexCache).FirstOrDefault();
        }

        internal static LinkInfo FindLinkInfoByName(
            uint orgId, RepId repId, string linkName,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            LinkRow link = FindLinkByName(orgId, repId, linkName, storageFiles);

            // Without this check, the empty row would be turned into an info and returned.
            if (LinkRow.IsEmpty(ref link))
                return null;

            return BuildLinkInfos(orgId, repId, new List<LinkRow> { link },
                storageFiles, seidCache, blobIndexCache)[0];
        }

        /// <summary>
        /// LinkRow.Empty, whose Id is -1, when no link has the name.
        /// </summary>
        internal static LinkRow FindLinkByName(
            uint orgId, RepId repId, string linkName, StorageFiles storageFiles)
        {
            // The name must match exactly, case included.
            return LinkReader.ReadFirst(
                FindByLinkNameCondition.Build(orgId, repId, name => name == linkName, storageFiles),
                storageFiles.GetRepositoryLinksFile(orgId, repId));
        }

        internal static List<LinkInfo> GetAllLinks(
            uint orgId, RepId repId,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            return BuildLinkInfos(orgId, repId,
                LinkReader.ReadAll(storageFiles.GetRepositoryLinksFile(orgId, repId)),
                storageFiles, seidCache, blobIndexCache);
        }

        internal static List<LinkInfo> GetLinksById(
            uint orgId, RepId repId, List<int> linkIds, ICancelableProcess cancelableProcess,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            List<LinkRow> links = LinkReader.Read(
                new FindByLinkIds(linkIds), storageFiles.GetRepositoryLinksFile(orgId, repId));

            // Cancellation is checked once, after the read and before names and comments are
            // loaded; a cancelled call returns an empty list instead of throwing.
            if (cancelableProcess.IsCanceled())
                return new List<LinkInfo>();

            return BuildLinkInfos(orgId, repId, links, storageFiles, seidCache, blobIndexCache);
        }

        internal static IList FindLinks(
            uint orgId, RepId repId, GenericCondition genericCondition,
            uint paginationLimit, uint paginationOffset,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            // Each leaf predicate of the generic condition becomes a row condition through
            // BuildLinkCondition, and an unsupported field makes that method throw
            // NotSupportedException.
            IFindCondition<LinkRow> condition =
                GenericConditionBuilder<LinkRow>.BuildFindCondition(
                    genericCondition,
                    predicate => BuildLinkCondition(orgId, repId, predicate, storageFiles));

            // Every matching row is read first and only then sliced, so the whole file is scanned
            // whatever the page size.
            List<LinkRow> links = Paginate(
                LinkReader.Read(condition, storageFiles.GetRepositoryLinksFile(orgId, repId)),
                paginationLimit, paginationOffset);

            return BuildLinkInfos(orgId, repId, links, storageFiles, seidCache, blobIndexCache);
        }

        internal static LinkRealizationInfo FindLinkRealizationById(
            uint orgId, RepId repId, int linkRealId,
            StorageFiles storageFiles, SeidCache seidCache)
        {
            return BuildRealizationInfos<LinkRealizationInfo>(orgId, repId,
                ReadRealizations(orgId, repId, new FindByLinkRealizationIds(new HashSet<int> { linkRealId }), storageFiles),
                storageFiles, seidCache).FirstOrDefault();
        }

        internal static LinkRealizationInfo FindLinkRealization(
            uint orgId, RepId repId, int srcId, int dstId, string linkName,
            StorageFiles storageFiles, SeidCache seidCache)
        {
            return FindLinkRealizationsFromXToY(
                orgId, repId, srcId, dstId, linkName, storageFiles, seidCache).FirstOrDefault();
        }

        internal static List<LinkRealizationInfo> FindLinkRealizationsFromXToY(
            uint orgId, RepId repId, int srcId, int dstId, string linkName,
            StorageFiles storageFiles, SeidCache seidCache)
        {
            // An unknown link name gives Id -1, so only rows whose LinkId is -1 could match.
            int linkId = FindLinkByName(orgId, repId, linkName, storageFiles).Id;

            return BuildRealizationInfos<LinkRealizationInfo>(orgId, repId,
                ReadRealizations(orgId, repId, new PredicateCondition<LinkRealizationRow>(
                    (ref LinkRealizationRow r) => r.LinkId == linkId && r.SrcId == srcId && r.DstId == dstId),
                    storageFiles),
                storageFiles, seidCache);
        }

        internal static List<LinkRealizationInfo> FindLinkRealizationsToObj(
            uint orgId, RepId repId, int dstId, string linkName,
            StorageFiles storageFiles, SeidCache seidCache)
        {
            // Same lookup of the link id by name as in FindLinkRealizationsFromXToY, here paired
            // with a destination condition.
            int linkId = FindLinkByName(orgId, repId, linkName, storageFiles).Id;

            return BuildRealizationInfos<LinkRealizationInfo>(orgId, repId,
                ReadRealizations(orgId, repId, new FindByLinkRealizationDst(dstId, linkId), storageFiles),
                storageFiles, seidCache);
        }

        /// <summary>
        /// The source and destination objects carry the comment, owner and date of the linked
        /// changesets or link realizations; a realization whose ends are neither is dropped.
        /// </summary>
        internal static IList FindLinkRealizations(
            uint orgId, RepId repId, GenericCondition genericCondition,
            uint paginationLimit, uint paginationOffset,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            IFindCondition<LinkRealizationRow> condition =
                GenericConditionBuilder<LinkRealizationRow>.BuildFindCondition(
                    genericCondition,
                    predicate => BuildLinkRealizationCondition(orgId, repId, predicate, storageFiles));

            // Paging happens before FillLinkedObjects drops realizations whose ends aren't found,
            // so a page can hold fewer items than the limit.
            List<LinkRealizationInfo> result = BuildRealizationInfos<LinkRealizationInfo>(orgId, repId,
                Paginate(ReadRealizations(orgId, repId, condition, storageFiles), paginationLimit, paginationOffset),
                storageFiles, seidCache);

            FillLinkedObjects(orgId, repId, result, storageFiles, seidCache, blobIndexCache);

            return result;
        }

        internal static IList FindMergeLinkRealizations(
            uint orgId, RepId repId, GenericCondition genericCondition,
            uint paginationLimit, uint paginationOffset,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            // The condition built from the predicates passes through AddMergeLinksCondition before
            // the read. Here the predicates go through MergeFindConditionBuilder rather than
            // BuildLinkRealizationCondition.
            IFindCondition<LinkRealizationRow> condition = MergeFindConditionBuilder.AddMergeLinksCondition(
                orgId, repId,
                GenericConditionBuilder<LinkRealizationRow>.BuildFindCondition(
                    genericCondition,
                    predicate => MergeFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, storageFiles)),
                storageFiles);

            List<MergeLinkRealizationInfo> result = BuildRealizationInfos<MergeLinkRealizationInfo>(orgId, repId,
                Paginate(ReadRealizations(orgId, repId, condition, storageFiles), paginationLimit, paginationOffset),
                storageFiles, seidCache);

            FillMergeChangesets(orgId, repId, result, branchNameProvider, storageFiles, seidCache, blobIndexCache);

            return result;
        }

        internal static List<MergeLinkRealizationInfo> GetMergeLinkRealizations(
            uint orgId, RepId repId, List<int> linkRealIds,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            List<MergeLinkRealizationInfo> result = BuildRealizationInfos<MergeLinkRealizationInfo>(orgId, repId,
                ReadRealizations(orgId, repId, new FindByLinkRealizationIds(new HashSet<int>(linkRealIds)), storageFiles),
                storageFiles, seidCache);

            // No branch name provider is given, so the changesets get no branch names.
            FillMergeChangesets(orgId, repId, result, null, storageFiles, seidCache, blobIndexCache);

            return result;
        }

        /// <summary>
        /// The realizations that start or end at the changeset object, plus those that start or
        /// end at one of them (a merge from an interval of the changeset).
        /// </summary>
        internal static List<int> GetDeletableLinkRealizationIds(
            uint orgId, RepId repId, int csetObjId, StorageFiles storageFiles)
        {
            // First round: the realizations that touch the changeset object. For object 50 with
            // realizations 7 (50 to 60) and 8 (30 to 50), the ids are {7, 8}.
            List<int> ids = ReadRealizations(orgId, repId,
                    new FindByLinkRealizationObjects(new List<int> { csetObjId }), storageFiles)
                .Select(r => r.Id).ToList();

            if (ids.Count == 0)
                return ids;

            // Second round: those realization ids are treated as objects, so a realization 9 whose
            // source is 7 is added, giving {7, 8, 9}. Union removes repeats. Only these two rounds
            // run, so a realization that points at 9 is not included.
            return ids.Union(ReadRealizations(orgId, repId,
                    new FindByLinkRealizationObjects(ids), storageFiles)
                .Select(r => r.Id)).ToList();
        }

        internal static MergeLink[] GetMergeLinksAffectingBranch(
            uint orgId, RepId repId, int brId, StorageFiles storageFiles)
        {
            // The object ids of every changeset on the branch; a merge counts when either of its
            // ends is one of them.
            HashSet<int> csetObjIds = ChangesetQuery.FindChangesetObjIdsForBranch(
                orgId, repId, id => id == brId, storageFiles);

            return GetMergeLinks(orgId, repId,
                new PredicateCondition<LinkRealizationRow>(
                    (ref LinkRealizationRow r) => csetObjIds.Contains(r.SrcId) || csetObjIds.Contains(r.DstId)),
                storageFiles);
        }

        internal static MergeLink[] GetMergeLinksFromDate(
            uint orgId, RepId repId, DateTime from, StorageFiles storageFiles)
        {
            // Compared as raw ticks against the stored Timestamp; no time zone conversion is
            // applied to from.
            long fromTicks = from.Ticks;

            return GetMergeLinks(orgId, repId,
                new PredicateCondition<LinkRealizationRow>(
                    (ref LinkRealizationRow r) => r.Timestamp >= fromTicks),
                storageFiles);
        }

        /// <summary>
        /// Each end is given as a changeset number. A merge from an interval takes the changeset
        /// that ends the interval; an end that is no changeset gives UNASSIGNED_ID.
        /// </summary>
        static MergeLink[] GetMergeLinks(
            uint orgId, RepId repId, IFindCondition<LinkRealizationRow> condition,
            StorageFiles storageFiles)
        {
            // The rows that match the caller's condition, narrowed through AddMergeLinksCondition.
            List<LinkRealizationRow> merges = ReadRealizations(orgId, repId,
                MergeFindConditionBuilder.AddMergeLinksCondition(orgId, repId, condition, storageFiles),
                storageFiles);

            if (merges.Count == 0)
                return new MergeLink[0];

            // Sources that are themselves realization ids, which are intervals, map to that
            // realization's destination. For example, merge source 12, where realization 12 ends
            // at object 40, gives 12 → 40.
            Dictionary<int, int> intervalEnds = ReadRealizations(orgId, repId,
                    new FindByLinkRealizationIds(new HashSet<int>(merges.Select(m => m.SrcId))), storageFiles)
                .ToDictionary(r => r.Id, r => r.DstId);

            // All ends plus the interval ends go into one set, so a single read of the changesets
            // file resolves every number.
            HashSet<int> csetObjIds = new HashSet<int>(
                merges.SelectMany(m => new[] { m.SrcId, m.DstId }).Concat(intervalEnds.Values));

            // Maps a changeset object id to its changeset number. If object 40 has number 5, this
            // gives 40 → 5, so the merge above gets SrcCsetId 5.
            Dictionary<int, int> csetNumbers = ChangesetReader.Read(
                    new FindByChangesetObjectIds(csetObjIds),
                    storageFiles.GetRepositoryChangesetsFile(orgId, repId))
                .ToDictionary(c => c.Id, c => c.ChangesetId);

            return merges.Select(m => new MergeLink
            {
                SrcCsetId = GetChangesetNumber(
                    intervalEnds.TryGetValue(m.SrcId, out int end) ? end : m.SrcId, csetNumbers),
                DstCsetId = GetChangesetNumber(m.DstId, csetNumbers),
            }).ToArray();
        }

        static long GetChangesetNumber(int csetObjId, Dictionary<int, int> csetNumbers)
        {
            int number;
            // An object that is not a changeset, or that wasn't found, yields UNASSIGNED_ID
            // instead of throwing.
            return csetNumbers.TryGetValue(csetObjId, out number) ? number : RepObjectInfo.UNASSIGNED_ID;
        }

        static IFindCondition<LinkRow> BuildLinkCondition(
            uint orgId, RepId repId, Predicate predicate, StorageFiles storageFiles)
        {
            // Turns one predicate into a row test on a single link field. The owner case resolves
            // names to seid ids once, so each row needs only a set lookup.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Id:
                    Func<int, bool> idCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return new PredicateCondition<LinkRow>((ref LinkRow r) => idCondition(r.Id));
                case EnumQueryAttributeType.Guid:
                    Func<Guid, bool> guidCondition = FieldConditionBuilder.BuildGuidCondition(predicate);
                    return new PredicateCondition<LinkRow>((ref LinkRow r) => guidCondition(LinkRow.GetGuid(ref r)));
                case EnumQueryAttributeType.Date:
                    Func<long, bool> dateCondition = FieldConditionBuilder.BuildDateCondition(predicate);
                    return new PredicateCondition<LinkRow>((ref LinkRow r) => dateCondition(r.Timestamp));
                case EnumQueryAttributeType.Owner:
                    HashSet<int> ownerIds = SeidQuery.FindRepositorySeidIdsForName(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
                    return new PredicateCondition<LinkRow>((ref LinkRow r) => ownerIds.Contains(r.OwnerId));
                case EnumQueryAttributeType.LinkEntityName:
                    return FindByLinkNameCondition.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
                default:
                    // Any other field fails the whole query.
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            }
        }

        static IFindCondition<LinkRealizationRow> BuildLinkRealizationCondition(
            uint orgId, RepId repId, Predicate predicate, StorageFiles storageFiles)
        {
            // Source and destination predicates are handled here; every other field is handed to
            // MergeFindConditionBuilder.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.LinkSrcObj:
                    return new FindByLinkRealizationSrcCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.LinkDstObj:
                    return new FindByLinkRealizationDstCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                default:
                    return MergeFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, storageFiles);
            }
        }

        static List<LinkRealizationRow> ReadRealizations(
            uint orgId, RepId repId, IFindCondition<LinkRealizationRow> condition,
            StorageFiles storageFiles)
        {
            return LinkRealizationReader.Read(
                condition, storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));
        }

        static List<LinkInfo> BuildLinkInfos(
            uint orgId, RepId repId, List<LinkRow> links,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            // names[i] and comments[i] are read by index below, so both readers must return one
            // entry per link, in the same order as links.
            List<string> names = NameReader.ReadNamesList(
                links.Select(l => l.NameOffset),
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            List<string> comments = CommentReader.ReadComments(
                orgId, repId, links.Select(l => l.Id).ToList(),
                blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);

            List<LinkInfo> result = new List<LinkInfo>(links.Count);

            for (int i = 0; i < links.Count; i++)
            {
                LinkRow link = links[i];

                result.Add(new LinkInfo
                {
                    Id = link.Id,
                    RepId = repId,
                    Owner = seidCache.GetRepositorySeid(orgId, repId, link.OwnerId),
                    FIdAcl = link.AclId,
                    UtcTimeStamp = new DateTime(link.Timestamp),
                    GUID = LinkRow.GetGuid(ref link),
                    Name = names[i],
                    Comment = comments[i],
                });
            }

            return result;
        }

        /// <summary>
        /// Only the ids of the source and destination objects are known from the rows.
        /// </summary>
        static List<T> BuildRealizationInfos<T>(
            uint orgId, RepId repId, List<LinkRealizationRow> rows,
            StorageFiles storageFiles, SeidCache seidCache) where T : LinkRealizationInfo, new()
        {
            Dictionary<int, string> linkNames = new Dictionary<int, string>();
            // Each distinct link id is read once, however many rows share it.
            List<LinkRow> links = LinkReader.Read(
                new FindByLinkIds(rows.Select(r => r.LinkId).Distinct().ToList()),
                storageFiles.GetRepositoryLinksFile(orgId, repId));
            List<string> names = NameReader.ReadNamesList(
                links.Select(l => l.NameOffset),
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            for (int i = 0; i < links.Count; i++)
                linkNames[links[i].Id] = names[i];

            List<T> result = new List<T>(rows.Count);

            foreach (LinkRealizationRow row in rows)
            {
                // A copy is needed because GetGuid takes the row by ref, and a foreach variable
                // can't be passed by ref.
                LinkRealizationRow current = row;
                string linkName;
                // A realization whose link row isn't found gets a null LinkName instead of an
                // error.
                linkNames.TryGetValue(row.LinkId, out linkName);

                T info = new T();
                info.Id = row.Id;
                info.RepId = repId;
                info.GUID = LinkRealizationRow.GetGuid(ref current);
                info.UtcTimeStamp = new DateTime(row.Timestamp);
                info.Owner = seidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
                info.IdLink = row.LinkId;
                info.LinkName = linkName;
                info.Comment = string.Empty;
                // Placeholders with only the id and the repository; FillLinkedObjects fills them
                // in, or FillMergeChangesets replaces them with changesets.
                info.SourceObject = new RepObjectInfo(row.SrcId) { RepId = repId };
                info.DestinationObject = new RepObjectInfo(row.DstId) { RepId = repId };
                result.Add(info);
            }

            return result;
        }

        static void FillLinkedObjects(
            uint orgId, RepId repId, List<LinkRealizationInfo> linkReals,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            // Both ends of every realization go into one set, so each object is looked up once.
            HashSet<int> objIds = new HashSet<int>(linkReals.SelectMany(
                l => new[] { (int)l.SourceObject.Id, (int)l.DestinationObject.Id }));

            LinkedObjectsInfo linkedObjects = LinkedObjectsInfo.BuildForLinkRealizations(
                orgId, repId, objIds, storageFiles, seidCache, blobIndexCache);

            // A realization is dropped when either of its ends isn't found among the linked
            // objects.
            linkReals.RemoveAll(l =>
                !linkedObjects.Contains((int)l.SourceObject.Id) ||
                !linkedObjects.Contains((int)l.DestinationObject.Id));

            foreach (LinkRealizationInfo linkReal in linkReals)
            {
                // The placeholder objects are updated in place, so the realizations in the list
                // see the new values.
                foreach (RepObjectInfo obj in new[] { linkReal.SourceObject, linkReal.DestinationObject })
                {
                    obj.Comment = linkedObjects.GetComment((int)obj.Id);
                    obj.Owner = linkedObjects.GetOwner((int)obj.Id);
                    obj.UtcTimeStamp = linkedObjects.GetTimestamp((int)obj.Id);
                }
            }
        }

        /// <summary>
        /// The source and destination become the merged changesets; a source that is an interval
        /// becomes the changeset ending it. Branch names are set when a provider is given.
        /// </summary>
        static void FillMergeChangesets(
            uint orgId, RepId repId, List<MergeLinkRealizationInfo> merges,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            // With no merges there is nothing to resolve, so the reads are skipped.
            if (merges.Count == 0)
                return;

            Dictionary<int, int> intervalEnds = ReadRealizations(orgId, repId,
                    new FindByLinkRealizationIds(new HashSet<int>(merges.Select(m => (int)m.SourceObject.Id))),
                    storageFiles)
                .ToDictionary(r => r.Id, r => r.DstId);

            // Keeps the original source ids as well as the interval ends, so a source that is
            // already a changeset object is found directly.
            HashSet<int> objIds = new HashSet<int>(merges.SelectMany(
                m => new[] { (int)m.SourceObject.Id, (int)m.DestinationObject.Id }).Concat(intervalEnds.Values));

            Dictionary<long, ChangesetExtendedInfo> csets = ChangesetQuery
                .GetChangesetsByObjectIds<ChangesetExtendedInfo>(
                    orgId, repId, objIds, storageFiles, seidCache, blobIndexCache)
                .ToDictionary(c => c.Id);

            // Branch names are set on the changesets before those changesets are assigned to the
            // merges.
            if (branchNameProvider != null)
                ChangesetQuery.SetBranchNamesForChangesets(orgId, repId, csets.Values, branchNameProvider);

            foreach (MergeLinkRealizationInfo merge in merges)
            {
                int srcId = (int)merge.SourceObject.Id;
                int intervalEnd;
                // A source that is an interval is replaced by the changeset object that ends it,
                // as in GetMergeLinks.
                if (intervalEnds.TryGetValue(srcId, out intervalEnd))
                    srcId = intervalEnd;

                ChangesetExtendedInfo cset;
                // A source or destination with no matching changeset keeps its placeholder object.
                if (csets.TryGetValue(srcId, out cset))
                    merge.SourceObject = cset;

                if (csets.TryGetValue(merge.DestinationObject.Id, out cset))
                    merge.DestinationObject = cset;
            }
        }

        static List<T> Paginate<T>(List<T> list, uint paginationLimit, uint paginationOffset)
        {
            // When both are zero there is no paging, and the list itself is returned rather than a
            // new one.
            if (paginationLimit == 0 && paginationOffset == 0)
                return list;

            // Offset 20 with limit 10 on 25 rows gives rows 21 to 25; a limit of 0 with an offset
            // only skips.
            IEnumerable<T> result = list.Skip((int)paginationOffset);

            if (paginationLimit > 0)
                result = result.Take((int)paginationLimit);

            return result.ToList();
        }
    }
}
