/*
 * Declares the branch calls a caller can make on a repository: existence check, creation, lookup
 * by Guid, numeric id or name, listing, renaming, moving a head to a changeset, hiding and
 * deletion. CheckBranchExists and both CreateBranch overloads take only a BranchInfo; every other
 * call names the repository through a RepId.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IBranchHandler
    {
        bool CheckBranchExists(
            BranchInfo info);

        BranchInfo CreateBranch(
            BranchInfo info);

        /// <summary>
        /// Overload that also passes a UTC time in ticks as an unsigned value.
        /// </summary>
        BranchInfo CreateBranch(
            BranchInfo info,
            ulong utcTimeTicks);

        void DeleteBranch(
            RepId repId,
            long branchId,
            DeleteBranchOptions options);

        BranchInfo GetBranchInfo(
            RepId repId,
            Guid brGuid);

        BranchInfo GetBranchInfo(
            RepId repId,
            long branchId);

        BranchInfo GetBranchInfoByName(
            RepId repId,
            string brName);

        List<BranchInfo> GetBranchInfos(
            RepId repId,
            List<long> branchIds);

        BranchInfo[] GetBranchList(
            RepId repId);

        BranchInfo GetMainBranch(
            RepId repId);

        bool IsBranchEmpty(
            RepId repId,
            long branchId);

        void RenameBranch(
            RepId repId,
            long branchId,
            string newName);

        void UpdateBranchHead(
            RepId repId,
            long branchId,
            long changesetId);

        /// <summary>
        /// Hiding and unhiding each take a whole list of branch ids in one call.
        /// </summary>
        void HideBranches(
            RepId repId,
            List<long> branchIds);

        void UnhideBranches(
            RepId repId,
            List<long> branchIds);
    }
}
