/*
 * Reads attribute rows from a repository's memory-mapped attributes file and turns them into
 * AttributeInfo objects. Each public query picks rows with a find condition, then the Build
 * helpers fill in each row's name from the attribute names file, its comment through the blob
 * index cache and its owner SEID from the SEID cache. Lookups by id can also fall back to an
 * explicit transaction's file. FindAttributes additionally drops internal attributes, then sorts
 * and paginates either the raw rows or the finished infos, depending on whether the order needs
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Transactions;

namespace DatalayerFs.DataQueries
{
    internal static class AttributeQuery
    {
        /// <summary>
        /// Returns null when the id is in neither the repository file nor, where it applies, the
        /// transaction file.
        /// </summary>
        internal static AttributeInfo FindAttributeInfoById(
            uint orgId,
            RepId repId,
            int attributeId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            FindByAttributeId finder = new FindByAttributeId(attributeId);

            AttributeRow attribute = AttributeReader.ReadFirst(
                finder,
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            // If not found in main file, check transactions file (explicit transaction)
            if (AttributeRow.IsEmpty(ref attribute) &&
                transactions.IsExplicitTransactionOnRep(repId, trId))
            {
                attribute = TransactionReader.ReadAttribute(
                    finder, trId, transactions.Files);
            }

            return BuildSingleAttributeInfo(
                orgId,
                repId,
                ref attribute,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        /// <summary>
        /// Returns -1 both when the repository has no attributes file yet and when no row carries
        /// the GUID; unlike the other queries it does not throw for a missing file.
        /// </summary>
        internal static int FindAttributeIdByGuid(
            uint orgId,
            RepId repId,
            Guid attributeGuid,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile attributesFile =
                storageFiles.TryGetRepositoryAttributesFile(orgId, repId);
            if (attributesFile == null)
                return -1;

            FindByAttributeGuid finder =
                new FindByAttributeGuid(attributeGuid);

            AttributeRow row = AttributeReader.ReadFirst(finder, attributesFile);

            if (!AttributeRow.IsEmpty(ref row))
                return row.Id;

            return -1;
        }

        /// <summary>
        /// Returns null when no attribute has that name, because FindAttributeByName then yields an
        /// empty row.
        /// </summary>
        internal static AttributeInfo FindAttributeInfoByName(
            uint orgId,
            RepId repId,
            string attributeName,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            AttributeRow attribute = FindAttributeByName(
                orgId,
                repId,
                attributeName,
                storageFiles);

            return BuildSingleAttributeInfo(
                orgId,
                repId,
                ref attribute,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        internal static List<AttributeInfo> GetAllAttributes(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<AttributeRow> attributes = AttributeReader.ReadAll(
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            return BuildAttributeInfoList(
                orgId,
                repId,
                attributes,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        /// <summary>
        /// Order of steps: filter rows by the condition, remove internal attributes, then sort and
        /// paginate. Sorting by entity name needs the names, which exist only after
        /// BuildAttributeInfoList, so that case builds every filtered row first and paginates
        /// afterwards; other orders paginate the rows first so names and comments are read only for
        /// the page returned.
        /// </summary>
        internal static List<AttributeInfo> FindAttributes(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            EnumQueryAttributeType orderByField,
            OrderType orderByType,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Each predicate in the condition tree is turned into a row condition by the delegate,
            // which shares this one comment finder.
            CommentFinder commentFinder = new CommentFinder(
                orgId, repId, storageFiles, blobIndexCache);

            IFindCondition<AttributeRow> genericFinder =
                GenericConditionBuilder<AttributeRow>.BuildFindCondition(
                    genericCondition,
                    delegate (Predicate predicate)
                    {
                        return AttributeFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, commentFinder, storageFiles);
                    });

            List<AttributeRow> attributes = AttributeReader.Read(
                genericFinder,
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            // Walks backwards so RemoveAt does not shift the rows still to be visited.
            for (int i = attributes.Count - 1; i >= 0; i--)
            {
                AttributeRow current = attributes[i];

                if (!InternalAttributes.IsInternal(
                    AttributeRow.GetGuid(ref current)))
                    continue;

                attributes.RemoveAt(i);
            }

            // For orders other than entity name, SortAttributes only reorders by Date; any other
            // field keeps the rows in read order before paging.
            if (orderByField != EnumQueryAttributeType.AttributeEntityName)
            {
                SortAttributes(attributes, orderByField, orderByType);
                attributes = Paginate(attributes, paginationLimit, paginationOffset);
            }

            List<AttributeInfo> result = BuildAttributeInfoList(
                orgId,
                repId,
                attributes,
                storageFiles,
                seidCache,
                blobIndexCache);

            if (orderByField != EnumQueryAttributeType.AttributeEntityName)
                return result;

            SortAttributesByName(result, orderByType);
            result = Paginate(result, paginationLimit, paginationOffset);

            return result;
        }

        /// <summary>
        /// Cancellation is checked once, after the read and before the costlier name and comment
        /// lookups; a canceled process gets an empty list, not a partial one.
        /// </summary>
        internal static List<AttributeInfo> GetAttributesById(
            uint orgId,
            RepId repId,
            List<int> attributeIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<AttributeRow> attributes = AttributeReader.Read(
                new FindByAttributeIds(attributeIds),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            if (cancelableProcess.IsCanceled())
                return new List<AttributeInfo>();

            return BuildAttributeInfoList(
                orgId,
                repId,
                attributes,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        /// <summary>
        /// The names file hands out a shared reader that the finder uses to compare each row's
        /// stored name; the finally block returns it even when reading throws.
        /// </summary>
        internal static AttributeRow FindAttributeByName(
            uint orgId,
            RepId repId,
            string attributeName,
            StorageFiles storageFiles)
        {
            LockedStorageFile attributeNamesFile =
                storageFiles.GetRepositoryAttributeNamesFile(orgId, repId);

            long position;
            PlasticBinaryReader nameReader =
                attributeNamesFile.AcquireBinaryReader(out position);

            try
            {
                return AttributeReader.ReadFirst(
                    new FindByAttributeName(
                        attributeName,
                        nameReader),
                    storageFiles.GetRepositoryAttributesFile(orgId, repId));
            }
            finally
            {
                attributeNamesFile.ReleaseReader(nameReader);
            }
        }

        /// <summary>
        /// Maps each found id to its name. Ids with no row are simply absent from the result, and
        /// Add throws if the read returns two rows with the same id.
        /// </summary>
        internal static Dictionary<int, string> GetAttributeNamesFromIds(
            uint orgId,
            RepId repId,
            List<int> attrIds,
            StorageFiles storageFiles)
        {
            List<AttributeRow> attributes = AttributeReader.Read(
                new FindByAttributeIds(attrIds),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            List<long> nameOffsets = new List<long>(attributes.Count);
            foreach (AttributeRow attribute in attributes)
            {
                nameOffsets.Add(attribute.NameOffset);
            }

            List<string> attributeNames = NameReader.ReadNamesList(
                nameOffsets,
                storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            Dictionary<int, string> attributesWithNames = new Dictionary<int,string>(attributeNames.Count);
            // Pairs attributes[i] with attributeNames[i] by position, so the names list is read in
            // the same order as the offsets.
            for (int i = 0; i < attributeNames.Count; i++)
            {
                attributesWithNames.Add(attributes[i].Id, attributeNames[i]);
            }

            return attributesWithNames;
        }

        /// <summary>
        /// Collects all name offsets and ids first so names and comments are each fetched in one
        /// batch call, then pairs every row with names[i] and comments[i] by position; an empty
        /// input gives an empty list.
        /// </summary>
        private static List<AttributeInfo> BuildAttributeInfoList(
            uint orgId,
            RepId repId,
            List<AttributeRow> attributes,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<long> nameOffsets = new List<long>(attributes.Count);
            List<int> attributeIds = new List<int>(attributes.Count);

            foreach (AttributeRow attribute in attributes)
            {
                nameOffsets.Add(attribute.NameOffset);
                attributeIds.Add(attribute.Id);
            }

            List<string> names = NameReader.ReadNamesList(
                nameOffsets,
                storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            List<string> comments = CommentReader.ReadComments(
                orgId,
                repId,
                attributeIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            List<AttributeInfo> result = new List<AttributeInfo>(attributes.Count);

            for (int i = 0; i < attributes.Count; i++)
            {
                AttributeRow attribute = attributes[i];

                result.Add(CreateAttributeInfo(
                    repId,
                    ref attribute,
                    names[i],
                    comments[i],
                    seidCache.GetRepositorySeid(orgId, repId, attribute.OwnerId)));
            }

            return result;
        }

        /// <summary>
        /// Returns null for an empty row, which is how the single-item lookups report not found.
        /// </summary>
        private static AttributeInfo BuildSingleAttributeInfo(
            uint orgId,
            RepId repId,
            ref AttributeRow attribute,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            if (AttributeRow.IsEmpty(ref attribute))
                return null;

            string name = NameReader.ReadName(
                attribute.NameOffset,
                storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            // Uses the batch comment reader with a one-item id list and takes its only entry.
            string comment = CommentReader.ReadComments(
                orgId,
                repId,
                new List<int> { attribute.Id },
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles)[0];

            return CreateAttributeInfo(
                repId,
                ref attribute,
                name,
                comment,
                seidCache.GetRepositorySeid(
                    orgId,
                    repId,
                    attribute.OwnerId));
        }

        /// <summary>
        /// The row's Timestamp is treated as DateTime ticks, and the GUID is read from the row
        /// itself.
        /// </summary>
        private static AttributeInfo CreateAttributeInfo(
            RepId repId,
            ref AttributeRow attribute,
            string name,
            string comment,
            SEID seid)
        {
            return new AttributeInfo
            {
                Id = attribute.Id,
                RepId = repId,
                Owner = seid,
                FIdAcl = attribute.AclId,
                UtcTimeStamp = new DateTime(attribute.Timestamp),
                GUID = AttributeRow.GetGuid(ref attribute),
                Name = name,
                Comment = comment,
            };
        }

        /// <summary>
        /// Both zero means no paging and returns the same list instance. A zero limit with an
        /// offset skips only: offset 5 on 12 items gives items 5 to 11. Limit 10 with offset 20 on
        /// 35 items gives items 20 to 29.
        /// </summary>
        private static List<T> Paginate<T>(
            List<T> list,
            uint paginationLimit,
            uint paginationOffset)
        {
            if (paginationLimit == 0 && paginationOffset == 0)
                return list;

            IEnumerable<T> result = list.Skip((int)paginationOffset);

            if (paginationLimit > 0)
                result = result.Take((int)paginationLimit);

            return result.ToList();
        }

        /// <summary>
        /// OrderType.None leaves the list as read; only the Date field is handled here.
        /// </summary>
        private static void SortAttributes(
            List<AttributeRow> list,
            EnumQueryAttributeType field,
            OrderType type)
        {
            if (type == OrderType.None)
                return;

            if (field == EnumQueryAttributeType.Date)
            {
                list.Sort(type == OrderType.Asc
                    ? new DateAscComparer()
                    : new DateDescComparer());

                return;
            }
        }

        /// <summary>
        /// Applied to built infos because names are not in the rows; OrderType.None leaves the list
        /// unchanged.
        /// </summary>
        private static void SortAttributesByName(
            List<AttributeInfo> list,
            OrderType type)
        {
            if (type == OrderType.None)
                return;

            list.Sort(type == OrderType.Asc
                ? new NameAscComparer()
                : new NameDescComparer());
        }

        /// <summary>
        /// Orders rows by Timestamp, oldest first.
        /// </summary>
        class DateAscComparer : IComparer<AttributeRow>
        {
            int IComparer<AttributeRow>.Compare(
                AttributeRow x,
                AttributeRow y)
            {
                return x.Timestamp.CompareTo(y.Timestamp);
            }
        }

        /// <summary>
        /// Swaps the operands of the ascending compare so the newest row comes first.
        /// </summary>
        class DateDescComparer : IComparer<AttributeRow>
        {
            int IComparer<AttributeRow>.Compare(
                AttributeRow x,
                AttributeRow y)
            {
                return y.Timestamp.CompareTo(x.Timestamp);
            }
        }

        /// <summary>
        /// Orders by name with string.CompareTo, which is culture-sensitive.
        /// </summary>
        class NameAscComparer : IComparer<AttributeInfo>
        {
            int IComparer<AttributeInfo>.Compare(
                AttributeInfo x,
                AttributeInfo y)
            {
                return x.Name.CompareTo(y.Name);
            }
        }

        /// <summary>
        /// Swaps the operands of the ascending compare to give reverse name order.
        /// </summary>
        class NameDescComparer : IComparer<AttributeInfo>
        {
            int IComparer<AttributeInfo>.Compare(
                AttributeInfo x,
                AttributeInfo y)
            {
                return y.Name.CompareTo(x.Name);
            }
        }
    }
}
