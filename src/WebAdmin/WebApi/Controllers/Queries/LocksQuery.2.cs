/*
 * Serves the web admin's lock listing and lock editing for one organization and repository. GetAll
 * fetches the repository's locks through the server lock handler, then filters, counts, sorts and
 * pages that list in memory. Only after paging does it look up branch names for the locks left,
 * and ToLockModel then maps each lock to a LockModel. EditLocks groups the requested items by
 * holder branch with GroupByBranch and makes one edit call per branch through the item handler.
 * Both server calls run inside AuthenticatedCall.RunForOrganization with the implicit transaction
 * and this machine's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

using IServerLockHandler = Codice.CM.Interfaces.IServerLockHandler;

namespace WebAdmin.WebApi.Controllers.Queries
{
    class LocksQuery : ILocksQuery
    {
        public ModelWithTotal<LockModel> GetAll(
            string organization,
            RepId targetRepId,
            int? offset,
            int? limit,
            LockOrder? orderByType,
            OrderByDirection? orderByDirection,
            string search,
            long[] filterBranchIds,
            string[] filterOwners,
            DateTime? filterStartDate,
            DateTime? filterEndDate,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            // The whole lock list is fetched in one call; every filter, the sort and the paging
            // below work on this in-memory list.
            List<LockInfo> allLocks = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetLockHandler().ListLocks(
                    orgId, targetRepId, branchId: -1, ListLockOptions.All, trId, seid, clientMachine));

            // Search is a case-insensitive substring match on the item path, so "src" matches
            // "/Src/a.cs".
            if (!string.IsNullOrEmpty(search))
                allLocks = allLocks.Where(info => info.CmPath.Contains(search, StringComparison.InvariantCultureIgnoreCase)).ToList();

            if (filterBranchIds != null && filterBranchIds.Length > 0)
                allLocks = allLocks.Where(info => filterBranchIds.Contains(info.HolderBranchId)).ToList();

            if (filterOwners != null && filterOwners.Length > 0)
                allLocks = allLocks.Where(info => filterOwners.Contains(info.SEIDData)).ToList();

            // Both date bounds are inclusive and compare raw tick counts, because DateTime
            // comparison ignores Kind, so filter dates are matched against UtcTicks as given.
            if (filterStartDate.HasValue)
                allLocks = allLocks.Where(info => new DateTime(info.UtcTicks) >= filterStartDate).ToList();

            if (filterEndDate.HasValue)
                allLocks = allLocks.Where(info => new DateTime(info.UtcTicks) <= filterEndDate).ToList();

            // Total is taken after filtering but before paging, so clients get the full match
            // count while receiving only one page.
            int total = allLocks.Count;

            // The comparators below compare the second lock to the first, which on its own gives
            // descending order; Asc flips it with -1. Example: ticks 10 and 20 under Asc give
            // 20.CompareTo(10) = 1, times -1 = -1, so 10 sorts first. A null direction sorts
            // descending.
            int direction = orderByDirection == OrderByDirection.Asc ? -1 : 1;
            if (orderByType != null)
            {
                allLocks.Sort((lockInfo1, lockInfo2) =>
                {
                    if (orderByType == LockOrder.Date)
                        return lockInfo2.UtcTicks.CompareTo(lockInfo1.UtcTicks) * direction;
                    // Any order other than Date sorts by path, ignoring case.
                    return string.Compare(lockInfo2.CmPath, lockInfo1.CmPath, StringComparison.InvariantCultureIgnoreCase) * direction;
                });
            }

            // A missing offset means 0 and a missing limit means no cap; with neither given, the
            // list is returned whole.
            if (offset != null || limit != null)
                allLocks = allLocks.Skip(offset ?? 0).Take(limit ?? int.MaxValue).ToList();

            // Branch ids come only from the paged locks, both holder and destination, and the set
            // removes duplicates so each branch is requested once.
            HashSet<long> requiredBranchIds = new();
            foreach (LockInfo lockInfo in allLocks)
            {
                requiredBranchIds.Add(lockInfo.HolderBranchId);
                requiredBranchIds.Add(lockInfo.DestinationBranchId);
            }

            Dictionary<long, BranchInfo> branchInfos = ObjectFinder.GetBranchInfos(
                organization, targetRepId, requiredBranchIds.ToList(), seid, methodCall);

            return new ModelWithTotal<LockModel>(
                allLocks.Select(info => ToLockModel(info, branchInfos)),
                total);
        }

        public void EditLocks(
            string orgName,
            RepId repId,
            long[] itemIds,
            long[] holderBranchIds,
            EditLockTypeModel editLockTypeModel,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // Force maps to removing the lock; any other model value releases it.
            EditLockType editLockType = editLockTypeModel == EditLockTypeModel.Force
                ? EditLockType.Remove
                : EditLockType.Release;

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            AuthenticatedCall.RunForOrganization(orgName, user, methodCall,
                () =>
                {
                    // One EditLockedItems call is made per holder branch, all inside a single
                    // authenticated call.
                    foreach (KeyValuePair<long, long[]> item in GroupByBranch(itemIds, holderBranchIds))
                    {
                        long holderBranchId = item.Key;
                        long[] branchItemIds = item.Value;

                        // Each item is sent with an empty path, so it is identified by its id
                        // alone.
                        LockRepItem[] LocalItems =
                            branchItemIds
                                .Select(itemId => new LockRepItem(itemId, string.Empty))
                                .ToArray();

                        GetItemHandler().EditLockedItems(
                            orgId, repId, holderBranchId, LocalItems, Guid.Empty, editLockType,
                            trId, user, clientMachine);
                    }
                });
        }

        /// <summary>
        /// Pairs items with branches by index, hence the length check. Example: itemIds [10,11,12]
        /// with holderBranchIds [5,7,5] gives {5: [10,12], 7: [11]}.
        /// </summary>
        static Dictionary<long, long[]> GroupByBranch(
            long[] itemIds, long[] holderBranchIds)
        {
            if (holderBranchIds == null
                || holderBranchIds.Length == 0)
            {
                return new Dictionary<long, long[]>
                {
                    // if holderBranchId is -1, the itemIds must be of the changeset,
                    // if the itemIds belonged to a branch, we would know the branchId
                    { -1L, itemIds },
                };
            }

            if (holderBranchIds.Length != itemIds.Length)
            {
                throw new ArgumentException(
                    "holderBranchIds, when provided, must have the same length as itemIds.",
                    "holderBranchIds");
            }

            Dictionary<long, List<long>> branchIdToItemId = new();
            for (int i = 0; i < itemIds.Length; i++)
            {
                long holderBranchId = holderBranchIds[i];
                if (!branchIdToItemId.TryGetValue(holderBranchId, out List<long> ids))
                {
                    ids = new List<long>();
                    branchIdToItemId[holderBranchId] = ids;
                }

                ids.Add(itemIds[i]);
            }

            return branchIdToItemId.ToDictionary(entry => entry.Key, entry => entry.Value.ToArray());
        }

        /// <summary>
        /// A branch id with no entry in branchInfos yields an empty branch name instead of failing,
        /// and a null info returns null.
        /// </summary>
        public static LockModel ToLockModel(
            LockInfo info, Dictionary<long, BranchInfo> branchInfos)
        {
            if (info == null)
                return null;

            branchInfos.TryGetValue(info.HolderBranchId, out BranchInfo holderBranchInfo);
            branchInfos.TryGetValue(info.DestinationBranchId, out BranchInfo DestinationBranchInfo);

            return new LockModel(
                info.ItemGuid,
                info.CmPath,
                ToLockStatusModel(info.Status),
                holderBranchInfo?.BranchName ?? string.Empty,
                info.HolderBranchId,
                DestinationBranchInfo?.BranchName ?? string.Empty,
                info.DestinationBranchId,
                info.SEIDData,
                new DateTime(info.UtcTicks),
                info.ItemId);
        }

        /// <summary>
        /// Every status other than Locked is reported as Retained.
        /// </summary>
        static LockStatusModel ToLockStatusModel(LockInfo.LockStatus infoStatus)
        {
            return infoStatus == LockInfo.LockStatus.Locked
                ? LockStatusModel.Locked
                : LockStatusModel.Retained;
        }

        /// <summary>
        /// Looks up the lock handler by service name on each call and casts it to the lock handler
        /// interface.
        /// </summary>
        static IServerLockHandler GetLockHandler()
        {
            return (IServerLockHandler)ServiceGarage.Get().FindExternalService("LockHandler");
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }
    }
}
