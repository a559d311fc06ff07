/*
 * Replaces reserved ids in pending checkin data with real repository object ids. One call to the
 * id provider asks for as many ids as there are reserved ids, and the i-th reserved id maps to the
 * i-th returned id. The following values are looked up in that map and replaced when found:
 * revision ids and item ids of revisions, item ids, move realization item ids, and the directory
 * and file revision ids of child items. Values not in the map stay as they are. An empty
 * reservedIds list returns before the provider is called, leaving every list untouched.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Checkin
{
    internal static class FillCheckinIds   
    {
        internal static void FillReservedIds(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revisionInfos,
            List<ItemInfo> itemInfos,
            List<MoveRealizationInfo> moveRealizations,
            List<ChildItem> childrenItems,
            List<long> reservedIds,
            IRepositoryIdProvider repositoryIdProvider)
        {
            if (reservedIds.Count == 0)
                return;

            Dictionary<long, long> idByReservedId =
                GetReservedIdRealIdMapping(orgId, repId, reservedIds, repositoryIdProvider);

            // Each fill step reads only the original values and the map, so the order of these
            // calls does not change the result.
            FillRevisionIds(revisionInfos, idByReservedId);
            FillItemIds(itemInfos, idByReservedId);
            FillMoveRealizationIds(moveRealizations, idByReservedId);
            FildChildItemIds(childrenItems, idByReservedId);
        }

        static void FildChildItemIds(List<ChildItem> childrenItems, Dictionary<long, long> idByReservedId)
        {
            foreach (ChildItem childItem in childrenItems)
            {
                long newId;

                if (idByReservedId.TryGetValue(childItem.DirectoryRevisionId, out newId))
                    childItem.DirectoryRevisionId = newId;

                if (idByReservedId.TryGetValue(childItem.FileRevisionId, out newId))
                    childItem.FileRevisionId = newId;
            }
        }

        static void FillMoveRealizationIds(
            List<MoveRealizationInfo> moveRealizations, Dictionary<long, long> idByReservedId)
        {
            foreach (MoveRealizationInfo moveRealization in moveRealizations)
            {
                if (!idByReservedId.TryGetValue(moveRealization.ItemId, out long newId))
                    continue;

                moveRealization.ItemId = newId;
            }
        }

        static void FillItemIds(List<ItemInfo> ItemInfos, Dictionary<long, long> idByReservedId)
        {
            foreach (ItemInfo itemInfo in ItemInfos)
            {
                if (!idByReservedId.TryGetValue(itemInfo.Id, out long newId))
                    continue;

                itemInfo.Id = newId;
            }
        }

        static void FillRevisionIds(List<RevisionInfo> revisionInfos, Dictionary<long, long> idByReservedId)
        {
            foreach (RevisionInfo revisionInfo in revisionInfos)
            {
                if (idByReservedId.TryGetValue(revisionInfo.Id, out long newId))
                    revisionInfo.Id = newId;

                if (idByReservedId.TryGetValue(revisionInfo.ItemId, out long newItemId))
                    revisionInfo.ItemId = newItemId;
            }
        }

        static Dictionary<long, long> GetReservedIdRealIdMapping(
            uint orgId, RepId repId, List<long> reservedIds, IRepositoryIdProvider repositoryIdProvider)
        {
            List<long> newIds = repositoryIdProvider.GetNextRepositoryObjectIds(
                orgId, repId, reservedIds.Count);

            Dictionary<long, long> newIdByReservedId = new Dictionary<long, long>(reservedIds.Count);

            // Pairs by position. For example, reserved [900, 901] with returned [40, 41] gives
            // 900→40 and 901→41, so a revision with Id 900 and ItemId 901 ends up with 40 and 41.
            // A repeated reserved id keeps the later pairing, because the indexer overwrites.
            for (int i = 0; i < reservedIds.Count; i++)
                newIdByReservedId[reservedIds[i]] = newIds[i];

            return newIdByReservedId;
        }
    }
}
