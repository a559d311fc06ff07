/*
 * Declares the branch operations a server-side service exposes, as an interface that extends
 * ICmService. Every method takes orgId first and trId, user and clientMachine last, so callers
 * pass the same context on each call. Between them come the branch arguments, which for most calls
 * are a RepId plus a long branch id. CreateBranch and CheckBranchExists differ: they take a whole
 * BranchInfo and no RepId.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerBranchHandler : Codice.CM.Server.ICmService
    {
        BranchInfo CreateBranch(
            uint orgId,
            BranchInfo info,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// This overload matches the one above but adds utcTimeTicks, a ulong placed before author;
        /// the other overload takes no time argument.
        /// </summary>
        BranchInfo CreateBranch(
            uint orgId,
            BranchInfo info,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        bool CheckBranchExists(
            uint orgId,
            BranchInfo info,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteBranch(
            uint orgId,
            RepId repId,
            long branchId,
            DeleteBranchOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a long, while DeleteBranch, RenameBranch, UpdateBranchHead and the hide calls
        /// return void.
        /// </summary>
        long PromoteBranch(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine);

        void RenameBranch(
            uint orgId,
            RepId repId,
            long branchId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// GetBranchInfo is overloaded on the key type. This one takes a Guid, the next takes a
        /// long branchId, and GetBranchInfoByName takes a string.
        /// </summary>
        BranchInfo GetBranchInfo(
            uint orgId,
            RepId repId,
            Guid brGuid,
            Guid trId,
            SEID user,
            string clientMachine);

        BranchInfo GetBranchInfo(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Batch form of the long-id lookup: it takes a List of branch ids and returns a List of
        /// BranchInfo.
        /// </summary>
        List<BranchInfo> GetBranchInfos(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine);

        BranchInfo GetBranchInfoByName(
            uint orgId,
            RepId repId,
            string branchName,
            Guid trId,
            SEID user,
            string clientMachine);

        BranchInfo[] GetBranchList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);

        BranchInfo GetMainBranch(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);

        void UpdateBranchHead(
            uint orgId,
            RepId repId,
            long branchId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine);

        bool IsBranchEmpty(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// HideBranches and UnhideBranches have the same parameter list, each taking a List of long
        /// branch ids within one RepId.
        /// </summary>
        void HideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine);

        void UnhideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
