/*
 * Reads label rows from the repository's label storage files and turns them into MarkerInfo
 * objects, taking names from the label-names file, comments from CommentReader and owners from the
 * SEID cache. Each query first narrows the rows, by reading all of them, applying a find
 * condition, or looking up a name, an id or changeset ids. The rows then go through
 * BuildLabelInfoList or BuildSingleMarkerInfo, which both build each object with BuildMarkerInfo.
 * FindLabels sorts and pages either the raw rows or the built objects, because names are only
 * known after building. Branch id and name are attached last, through each label's changeset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.DataQueries
{
    internal static class LabelQuery
    {
        /// <summary>
        /// Applies no filter, so every row in the labels file is built; empty rows are dropped
        /// later in BuildLabelInfoList.
        /// </summary>
        internal static List<MarkerInfo> GetAllLabels(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<LabelRow> labels = LabelReader.ReadAll(
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            return BuildLabelInfoList<MarkerInfo>(
                orgId, repId, labels, storageFiles, seidCache, blobIndexCache);
        }

        internal static List<MarkerExtendedInfo> FindLabels(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            EnumQueryAttributeType orderByField,
            OrderType orderByType,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Created once and captured by the delegate below, so every predicate the condition
            // builder translates shares the same instance.
            CommentFinder commentFinder = new(
                orgId, repId, storageFiles, blobIndexCache);

            // The delegate turns each leaf predicate of the generic condition into a
            // label-specific condition, and the builder combines them into one condition over
            // LabelRow.
            IFindCondition<LabelRow> findCondition =
                GenericConditionBuilder<LabelRow>.BuildFindCondition(
                    genericCondition,
                    delegate (Predicate predicate)
                    {
                        return LabelFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, commentFinder, storageFiles);
                    });

            List<LabelRow> labels = LabelReader.Read(
                findCondition,
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            // When ordering is not by name, sorting and paging run on the raw rows before
            // building. Names and comments are then read only for the kept page, so limit 10 with
            // offset 20 over 100 matches builds just 10 objects.
            if (orderByField != EnumQueryAttributeType.MarkerName)
            {
                SortLabels(labels, orderByField, orderByType);
                labels = Paginate(labels, paginationLimit, paginationOffset);
            }

            List<MarkerExtendedInfo> ret = BuildLabelInfoList<
                MarkerExtendedInfo>(
                    orgId, repId, labels,
                    storageFiles, seidCache, blobIndexCache);

            // Ordering by name needs the names, which exist only after building. Every matching
            // label is built first and then sorted and paged, so this path reads names and
            // comments for all matches.
            if (orderByField == EnumQueryAttributeType.MarkerName)
            {
                SortLabelsByName(ret, orderByType);
                ret = Paginate(ret, paginationLimit, paginationOffset);
            }

            // Runs after paging, so branch data is resolved only for the labels actually returned.
            SetLabelBranchNames(orgId, repId, ret, branchNameProvider, storageFiles);
            return ret;
        }

        /// <summary>
        /// Returns null when no row matches, because BuildSingleMarkerInfo checks for the empty
        /// row.
        /// </summary>
        internal static MarkerInfo FindLabelByName(
            uint orgId,
            RepId repId,
            string labelName,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            LabelRow label = LabelRow.Empty;

            LockedStorageFile file = storageFiles.GetRepositoryLabelNamesFile(
                orgId, repId);

            long _;
            // The label-names reader is held open while the labels file is scanned, so
            // FindByLabelName can compare names during the scan. The finally block releases it
            // even if the read throws.
            PlasticBinaryReader fileReader = file.AcquireBinaryReader(out _);
            try
            {
                // Only the first matching row is kept, even if several rows match.
                label = LabelReader.ReadFirst(
                    new FindByLabelName(labelName, fileReader),
                    storageFiles.GetRepositoryLabelsFile(orgId, repId));
            }
            finally
            {
                file.ReleaseReader(fileReader);
            }

            return BuildSingleMarkerInfo(
                orgId, repId, ref label, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns null when no row has this id, through the empty-row check in
        /// BuildSingleMarkerInfo.
        /// </summary>
        internal static MarkerInfo FindLabelById(
            uint orgId,
            RepId repId,
            int labelId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            LabelRow label = LabelReader.ReadFirst(
                new FindByLabelId(labelId),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            return BuildSingleMarkerInfo(
                orgId, repId, ref label, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns the names of the labels whose rows match the requested names, in the order the
        /// matching rows were read rather than the order of the input list.
        /// </summary>
        internal static List<string> GetExistingLabelsNames(
            uint orgId,
            RepId repId,
            List<string> names,
            StorageFiles storageFiles)
        {
            List<LabelRow> labelsWithName = null;

            LockedStorageFile file = storageFiles.GetRepositoryLabelNamesFile(
                orgId, repId);

            long _;
            PlasticBinaryReader fileReader = file.AcquireBinaryReader(out _);
            try
            {
                labelsWithName = LabelReader.Read(
                    new FindByLabelNames(names, fileReader),
                    storageFiles.GetRepositoryLabelsFile(orgId, repId));
            }
            finally
            {
                file.ReleaseReader(fileReader);
            }

            // The reader has already been released here; NameReader reads the names at these
            // offsets from the locked file itself.
            List<long> namesOffsets = new(labelsWithName.Count);
            foreach (LabelRow label in labelsWithName)
                namesOffsets.Add(label.NameOffset);

            return NameReader.ReadNamesList(namesOffsets, file);
        }

        /// <summary>
        /// Gives every label the id of its changeset's branch and that branch's full name. Labels
        /// on the same changeset share one lookup entry.
        /// </summary>
        internal static void SetLabelBranchNames(
            uint orgId,
            RepId repId,
            List<MarkerExtendedInfo> labels,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles)
        {
            List<int> branchChangesetIds = new();
            foreach (MarkerExtendedInfo label in labels)
                branchChangesetIds.Add((int)label.Changeset);

            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindByChangesetIds(branchChangesetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // Add expects each changeset id to appear only once among the rows read.
            Dictionary<int, int> mapping = new(changesets.Count);
            List<long> brIds = new();
            foreach (ChangesetRow changeset in changesets)
            {
                mapping.Add(changeset.ChangesetId, changeset.BranchId);
                brIds.Add(changeset.BranchId);
            }

            Dictionary<long, string> mappedNames = BranchNameResolver
                .GetFullBranchNamesByBrId(orgId, repId, brIds, branchNameProvider);

            // The indexers throw KeyNotFoundException if a label's changeset was not read or its
            // branch id has no resolved name.
            foreach (MarkerExtendedInfo label in labels)
            {
                label.BranchId = mapping[(int)label.Changeset];
                label.BranchName = mappedNames[label.BranchId];
            }
        }

        /// <summary>
        /// Returns every label placed on one of the given changeset ids.
        /// </summary>
        internal static List<MarkerInfo> GetLabelsFromChangesets(
            uint orgId,
            RepId repId,
            List<int> branchCsets,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<LabelRow> labels = LabelReader.Read(
                new FindByLabelChangesetIds(branchCsets),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            // Cancellation is checked once, between reading and building, and returns an empty
            // list rather than partial results.
            if (cancelableProcess.IsCanceled())
                return new List<MarkerInfo>();

            return BuildLabelInfoList<MarkerInfo>(
                orgId, repId, labels, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// A limit of 0 means no limit. With both values 0 the same list instance is returned.
        /// Example: over 25 items, offset 20 with limit 10 gives 5 items, and offset 30 gives none.
        /// </summary>
        private static List<T> Paginate<T>(
            List<T> list,
            uint paginationLimit,
            uint paginationOffset)
        {
            if (paginationLimit == 0 && paginationOffset == 0)
                return list;

            IEnumerable<T> queryResult = list
                .Skip((int)paginationOffset);

            if (paginationLimit > 0)
                queryResult = queryResult.Take((int)paginationLimit);

            return queryResult.ToList();
        }

        /// <summary>
        /// Names and comments are read in bulk, one entry per row and in row order, so names[i] and
        /// comments[i] belong to labels[i].
        /// </summary>
        private static List<T> BuildLabelInfoList<T>(
            uint orgId,
            RepId repId,
            List<LabelRow> labels,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
            where T : MarkerInfo, new()
        {
            List<int> labelIds = new(labels.Count);
            List<long> namesOffsets = new(labels.Count);

            for (int i = 0; i < labels.Count; i++)
            {
                LabelRow label = labels[i];

                labelIds.Add(label.Id);
                namesOffsets.Add(label.NameOffset);
            }

            List<string> names = NameReader.ReadNamesList(
                namesOffsets,
                storageFiles.GetRepositoryLabelNamesFile(orgId, repId));

            List<string> comments = CommentReader.ReadComments(
                orgId, repId,
                labelIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles
            );

            List<T> retList = new();

            for (int i = 0; i < labels.Count; i++)
            {
                LabelRow label = labels[i];

                // Empty rows are skipped only here, after the bulk reads, so the index alignment
                // with names and comments still holds.
                if (LabelRow.IsEmpty(ref label))
                    continue;

                retList.Add(BuildMarkerInfo<T>(
                    orgId, repId, ref label,
                    names[i], comments[i], seidCache));
            }

            return retList;
        }

        /// <summary>
        /// Returns null for an empty row. Otherwise it reads one name and a one-element comment
        /// list and takes its first entry.
        /// </summary>
        private static MarkerInfo BuildSingleMarkerInfo(
            uint orgId,
            RepId repId,
            ref LabelRow label,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            if (LabelRow.IsEmpty(ref label))
                return null;

            string name = NameReader.ReadName(label.NameOffset,
                storageFiles.GetRepositoryLabelNamesFile(orgId, repId));

            List<int> labelIds = new(1) { label.Id };
            string comment = CommentReader.ReadComments(
                orgId, repId,
                labelIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles
            )[0];
            return BuildMarkerInfo<MarkerInfo>(
                orgId, repId, ref label, name, comment, seidCache);
        }

        private static T BuildMarkerInfo<T>(
            uint orgId,
            RepId repId,
            ref LabelRow label,
            string name,
            string comment,
            SeidCache seidCache)
            where T : MarkerInfo, new()
        {
            // The owner id is resolved to a SEID through the cache. The stored timestamp is taken
            // as ticks, so the DateTime has an unspecified Kind.
            T retInfo = new()
            {
                Id = label.Id,
                RepId = repId,
                Name = name,
                Changeset = label.ChangesetId,

                Comment = comment,
                Owner = seidCache.GetRepositorySeid(orgId, repId, label.OwnerId),
                FIdAcl = label.AclId,
                UtcTimeStamp = new DateTime(label.Timestamp),
                GUID = LabelRow.GetGuid(ref label)
            };

            return retInfo;
        }

        /// <summary>
        /// Only Date ordering sorts rows; any other field leaves them in read order. List.Sort is
        /// not stable, so labels with equal timestamps may come out in any order.
        /// </summary>
        private static void SortLabels(
            List<LabelRow> list,
            EnumQueryAttributeType field,
            OrderType type)
        {
            if (type == OrderType.None)
                return;

            if (field == EnumQueryAttributeType.Date)
                list.Sort(type == OrderType.Asc ? new DateAscComparer() : new DateDescComparer());
        }

        private static void SortLabelsByName(
            List<MarkerExtendedInfo> list,
            OrderType type)
        {
            if (type == OrderType.None)
                return;

            // string.CompareTo compares using the current culture.
            list.Sort(type == OrderType.Asc ? new NameAscComparer() : new NameDescComparer());
        }

        private class DateAscComparer : IComparer<LabelRow>
        {
            int IComparer<LabelRow>.Compare(LabelRow x, LabelRow y)
            {
                return x.Timestamp.CompareTo(y.Timestamp);
            }
        }

        private class DateDescComparer : IComparer<LabelRow>
        {
            int IComparer<LabelRow>.Compare(LabelRow x, LabelRow y)
            {
                // Swapping the operands reverses the ascending order.
                return y.Timestamp.CompareTo(x.Timestamp);
            }
        }

        private class NameAscComparer : IComparer<MarkerExtendedInfo>
        {
            int IComparer<MarkerExtendedInfo>.Compare(MarkerExtendedInfo x, MarkerExtendedInfo y)
            {
                return x.Name.CompareTo(y.Name);
            }
        }

        private class NameDescComparer : IComparer<MarkerExtendedInfo>
        {
            int IComparer<MarkerExtendedInfo>.Compare(MarkerExtendedInfo x, MarkerExtendedInfo y)
            {
                return y.Name.CompareTo(x.Name);
            }
        }
    }
}
