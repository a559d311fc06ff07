/*
 * Removes from a history array every entry that belongs to a branch the user may not view.
 * Permission is checked only on branch entries, once per distinct branch id, and the results are
 * cached in two sets. Revision entries are then dropped when their BranchId is in the hidden set,
 * so a revision whose branch has no entry in the array is always kept. A null or empty array, or
 * one with no hidden branch, is returned as the same instance; otherwise a new array keeps the
 * original order.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class FilterRevisionHistory
    {
        public static HistoryBase[] Filter(
            uint orgId,
            HistoryBase[] hist,
            ICheckPermission checkPermission,
            SEID user,
            string clientMachine)
        {
            if (hist == null || hist.Length == 0)
                return hist;

            HashSet<long> notVisibleBranches = GetNotVisibleBranches(
                orgId,
                checkPermission,
                hist,
                user,
                clientMachine);

            if (notVisibleBranches.Count == 0)
                return hist;

            return FilterNotVisibleBranchesHistory(hist, notVisibleBranches);
        }

        static HistoryBase[] FilterNotVisibleBranchesHistory(
            HistoryBase[] hist,
            HashSet<long> notVisibleBranches)
        {
            List<HistoryBase> historyList = new List<HistoryBase>(hist);

            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = historyList.Count - 1; i >= 0; i--)
            {
                if (!notVisibleBranches.Contains(GetBranchId(historyList[i])))
                    continue;

                historyList.RemoveAt(i);
            }

            return historyList.ToArray();
        }

        static HashSet<long> GetNotVisibleBranches(
            uint orgId,
            ICheckPermission checkPermission,
            HistoryBase[] hist,
            SEID user,
            string clientMachine)
        {
            HashSet<long> notVisibleBranches = new HashSet<long>();
            HashSet<long> visibleBranches = new HashSet<long>();

            foreach (HistoryBase historyEntry in hist)
            {
                if (historyEntry is not HistoryBranch historyBranch)
                    continue;

                // Both sets are consulted so a branch id that appears more than once costs only
                // one permission check.
                if (visibleBranches.Contains(historyBranch.Id))
                    continue;

                if (notVisibleBranches.Contains(historyBranch.Id))
                    continue;

                if (checkPermission.CheckRepObjectPermission(
                        orgId,
                        historyBranch.RepId,
                        historyBranch.Id,
                        historyBranch.Owner,
                        historyBranch.FIdAcl,
                        Permissions.view,
                        user,
                        clientMachine))
                {
                    visibleBranches.Add(historyBranch.Id);
                    continue;
                }

                notVisibleBranches.Add(historyBranch.Id);
            }

            return notVisibleBranches;
        }

        /// <summary>
        /// Any entry that is not a branch is cast to HistoryRevision, so any other HistoryBase
        /// subtype throws InvalidCastException.
        /// </summary>
        static long GetBranchId(HistoryBase entry)
        {
            if (entry is HistoryBranch)
                return entry.Id;

            return ((HistoryRevision)entry).BranchId;
        }
    }
}
