/*
 * Lists and edits item locks for a repository. GetAll fetches every lock in one handler call and
 * then filters, counts, sorts and pages in memory. It then resolves branch names for only the
 * locks on the page in one batched lookup. EditLocks groups item ids by holder branch and issues
 * one EditLockedItems call per group, all inside a single organization-authenticated call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common.Mount;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class LocksQuery : ILocksQuery
    {
        public ModelWithTotal<LockModel> GetAll(
         string organization, RepId targetRepId, int? offset, int? limit, LockOrder? orderByType, OrderByDirection? orderByDirection, string search, long[] filterBranchIds, string[] filterOwners,
         DateTime? filterStartDate, DateTime? filterEndDate, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;
            List<LockInfo> allLocks = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                // Branch -1 with ListLockOptions.All asks for the whole repository's locks, so
                // every filter below runs in memory over that full list.
                return GetLockHandler().ListLocks(orgId, targetRepId, -1L, ListLockOptions.All, trId, seid, clientMachine);
            });

            // Filters combine as AND, and each one materializes a new list.
            if (!string.IsNullOrEmpty(search))
            {
                allLocks = allLocks.Where(info => info.CmPath.Contains(search, StringComparison.InvariantCultureIgnoreCase)).ToList();
            }

            if (filterBranchIds != null && filterBranchIds.Length > 0)
            {
                allLocks = allLocks.Where(info => filterBranchIds.Contains(info.HolderBranchId)).ToList();
            }

            if (filterOwners != null && filterOwners.Length > 0)
            {
                // Owners must match SEIDData exactly, using ordinal string equality.
                allLocks = allLocks.Where(info => filterOwners.Contains(info.SEIDData)).ToList();
            }

            if (filterStartDate.HasValue)
            {
                // Both date bounds are inclusive. The DateTime built from UtcTicks compares by
                // ticks only, so the Kind of the filter dates plays no part.
                allLocks = allLocks.Where(info => new DateTime(info.UtcTicks) >= filterStartDate).ToList();
            }

            if (filterEndDate.HasValue)
            {
                allLocks = allLocks.Where(info => new DateTime(info.UtcTicks) <= filterEndDate).ToList();
            }

            // Counted after filtering but before paging, so this is the number of matching locks,
            // not the page size.
            int total = allLocks.Count;

            // The comparer compares b with a, which gives descending order, then multiplies by
            // direction. Asc gives -1 and flips it to ascending. For example, a at 10 ticks and b
            // at 20 ticks give 1, so a sorts after b. With Asc this becomes -1 and a comes first.
            // Desc or null stays descending.
            int direction = orderByDirection == OrderByDirection.Asc ? -1 : 1;
            // Without orderByType the handler's order is kept, and any value other than Date sorts
            // by path. List.Sort is not stable, so ties may reorder.
            if (orderByType.HasValue)
            {
                allLocks.Sort((a, b) =>
                {
                    return orderByType switch
                    {
                        LockOrder.Date => (b.UtcTicks.CompareTo(a.UtcTicks) * direction),
                        _ => (string.Compare(b.CmPath, a.CmPath, StringComparison.InvariantCultureIgnoreCase) * direction)
                    };
                });
            }

            // Paging applies only when offset or limit is given, with a missing offset read as 0
            // and a missing limit as Int32.MaxValue. For example, offset 20 with no limit returns
            // everything from the 21st lock on.
            if (offset.HasValue || limit.HasValue)
            {
                allLocks = allLocks.Skip(offset ?? 0).Take(limit ?? Int32.MaxValue).ToList();
            }

            // Holder and destination ids go in one set so a single GetBranchInfos call covers both
            // names and duplicates are fetched once.
            HashSet<long> uniqueBranchIds = new HashSet<long>();
            foreach (LockInfo info in allLocks)
            {
                _ = uniqueBranchIds.Add(info.HolderBranchId);
                _ = uniqueBranchIds.Add(info.DestinationBranchId);
            }

            Dictionary<long, BranchInfo> branchInfos = ObjectFinder.GetBranchInfos(
                organization, targetRepId, uniqueBranchIds.ToList(), seid, methodCall);

            // The Select is lazy, so ToLockModel runs when the caller enumerates the result.
            return new ModelWithTotal<LockModel>(
                allLocks.Select(info => ToLockModel(info, branchInfos)), total);
        }

        public void EditLocks(string orgName, RepId repId, long[] itemIds, long[] holderBranchIds, EditLockTypeModel editLockTypeModel, SEID user, PlasticMethodCall methodCall)
        {
            // Any value other than Delete means Release.
            EditLockType editLockType = (editLockTypeModel == EditLockTypeModel.Delete) ? EditLockType.Remove : EditLockType.Release;
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            // The bool result exists only to fit the generic RunForOrganization and is discarded.
            // An exception in one branch group stops the groups after it.
            _ = AuthenticatedCall.RunForOrganization<bool>(orgName, user, methodCall, () =>
            {
                foreach (KeyValuePair<long, long[]> kvp in GroupByBranch(itemIds, holderBranchIds))
                {
                    LockRepItem[] lockRepItems = kvp.Value
                        .Select(itemId => new LockRepItem(itemId, string.Empty))
                        .ToArray();
                    GetItemHandler().EditLockedItems(orgId, repId, kvp.Key, lockRepItems, Guid.Empty, editLockType, trId, user, clientMachine);
                }
                return true;
            });
        }

        /// <summary>
        /// Without holder branch ids, all items form one group keyed -1. Otherwise the arrays are
        /// parallel. For example, items [1, 2, 3] with branches [5, 7, 5] give {5: [1, 3], 7: [2]}.
        /// </summary>
        private static Dictionary<long, long[]> GroupByBranch(long[] itemIds, long[] holderBranchIds)
        {
            if (holderBranchIds == null || holderBranchIds.Length == 0)
            {
                return new Dictionary<long, long[]> { { -1L, itemIds } };
            }

            if (holderBranchIds.Length != itemIds.Length)
            {
                throw new ArgumentException(
                    "holderBranchIds, when provided, must have the same length as itemIds.",
                    nameof(holderBranchIds));
            }

            Dictionary<long, List<long>> groups = new Dictionary<long, List<long>>();
            for (int i = 0; i < itemIds.Length; i++)
            {
                long branchId = holderBranchIds[i];
                if (!groups.TryGetValue(branchId, out List<long> bucket))
                {
                    bucket = new List<long>();
                    groups[branchId] = bucket;
                }

                bucket.Add(itemIds[i]);
            }

            return groups.ToDictionary(entry => entry.Key, entry => entry.Value.ToArray());
        }

        public static LockModel ToLockModel(LockInfo info, Dictionary<long, BranchInfo> branchInfos)
        {
            if (info == null)
            {
                return null;
            }

            // A branch missing from the lookup leaves its info null, so its name becomes an empty
            // string.
            _ = branchInfos.TryGetValue(info.HolderBranchId, out BranchInfo holderBranchInfo);
            _ = branchInfos.TryGetValue(info.DestinationBranchId, out BranchInfo destinationBranchInfo);

            return new LockModel(
                info.ItemGuid,
                info.CmPath,
                ToLockStatusModel(info.Status),
                holderBranchInfo?.BranchName ?? string.Empty,
                info.HolderBranchId,
                destinationBranchInfo?.BranchName ?? string.Empty,
                info.DestinationBranchId,
                info.SEIDData,
                new DateTime(info.UtcTicks),
                info.ItemId);
        }

        private static LockStatusModel ToLockStatusModel(LockInfo.LockStatus infoStatus)
        {
            // Any status other than Locked maps to Retained.
            return infoStatus == LockInfo.LockStatus.Locked ? LockStatusModel.Locked : LockStatusModel.Retained;
        }

        private static IServerLockHandler GetLockHandler()
        {
            return (IServerLockHandler)ServiceGarage.Get().FindExternalService("LockHandler");
        }

        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }
    }
}
