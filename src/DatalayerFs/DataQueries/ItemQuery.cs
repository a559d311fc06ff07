/*
 * Reads item rows from a repository's items file and turns them into item info objects, looking up
 * the owner through the seid cache. Single lookups are done by id or by GUID, and list lookups
 * take every item or a given set of ids. A row that ItemRow.IsEmpty reports as empty becomes null,
 * or -1 for a GUID lookup. Name and comment are always left empty.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace DatalayerFs.DataQueries
{
    internal static class ItemQuery
    {
        internal static ItemInfo GetItemInfo(
            uint orgId,
            RepId repId,
            int itemId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            ItemRow itemRow = ItemReader.ReadFirst(
                new FindByItemId(itemId), storageFiles.GetRepositoryItemsFile(orgId, repId));

            // When no row matches, the row is empty and BuildItemInfo returns null, so callers
            // must handle a null result.
            return BuildItemInfo(orgId, repId, ref itemRow, seidCache);
        }

        internal static List<ItemInfo> GetAllItems(
            uint orgId,
            RepId repId,
            StorageFiles mStorageFiles,
            SeidCache seidCache)
        {
            List<ItemRow> items = ItemReader.ReadAll(mStorageFiles.GetRepositoryItemsFile(orgId, repId));

            return BuildItemInfoList(orgId, repId, items, seidCache);
        }

        internal static List<ItemInfo> GetBranchItems(
            uint orgId,
            RepId repId,
            int branchId,
            ICollection<long> itemIdsToLoad,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            var items = ItemReader.Read(
                new FindByItemIds(itemIdsToLoad),
                storageFiles.GetRepositoryItemsFile(orgId, repId));

            // Cancellation is checked only after the whole read, so the file is still read in
            // full, but no info objects are built and an empty list is returned.
            if (cancelableProcess.IsCanceled())
                return new List<ItemInfo>();

            return BuildItemInfoList(orgId, repId, items, seidCache);
        }

        internal static long GetItemIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            var itemRow = ItemReader.ReadFirst(
                new FindByItemGuid(guid), storageFiles.GetRepositoryItemsFile(orgId, repId));

            // -1 means no item with this GUID was found.
            if (ItemRow.IsEmpty(ref itemRow))
                return -1;

            return itemRow.Id;
        }

        /// <summary>
        /// The result has one entry per row in the same order, and an empty row gives a null entry
        /// rather than being skipped.
        /// </summary>
        static List<ItemInfo> BuildItemInfoList(
            uint orgId, RepId repId, List<ItemRow> items, SeidCache seidCache)
        {
            List<ItemInfo> itemInfos = new List<ItemInfo>(items.Count);

            for (int i = 0; i < items.Count; i++)
            {
                // The row is copied into a local first because a list element cannot be passed by
                // ref.
                ItemRow item = items[i];
                itemInfos.Add(BuildItemInfo(orgId, repId, ref item, seidCache));
            }

            return itemInfos;
        }

        static ItemInfo BuildItemInfo(
            uint orgId, RepId repId, ref ItemRow item, SeidCache seidCache)
        {
            if (ItemRow.IsEmpty(ref item))
                return null;

            ItemInfo itemInfo = new ItemInfo();
            itemInfo.Id = item.Id;
            itemInfo.RepId = repId;
            itemInfo.GUID = ItemRow.GetGuid(ref item);
            // The stored timestamp is used directly as DateTime ticks.
            itemInfo.UtcTimeStamp = new DateTime(item.Timestamp);
            itemInfo.Type = (EnumItemType)item.Type;
            itemInfo.Owner = seidCache.GetRepositorySeid(orgId, repId, item.OwnerId);
            itemInfo.Name = string.Empty;
            itemInfo.Comment = string.Empty;
            return itemInfo;
        }
    }
}
