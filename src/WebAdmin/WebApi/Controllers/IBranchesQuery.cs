/*
 * Declares the branch operations of a repository: existence checks, listings filtered by date or
 * paged, single lookups by id or name, and changes such as create, rename, delete, hide, unhide
 * and promote. Every member takes the caller's SEID and the PlasticMethodCall of the request. Most
 * members also take an organization name beside the RepId, and several come in pairs that differ
 * only in that name or in the id type.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Several lookups exist both with and without an organization name; the variants without one
    /// take only the RepId to place the branch.
    /// </summary>
    public interface IBranchesQuery
    {
        /// <summary>
        /// Checks a branch by name, with no organization name.
        /// </summary>
        bool Exists(RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall);

        bool Exists(
            string organization,
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes a nullable branch id, unlike the long id used by the organization overloads of
        /// GetBranch.
        /// </summary>
        bool Exists(RepId repId, long? branchId, SEID seid, PlasticMethodCall methodCall);

        /// <summary>
        /// Batch check: takes an array of branch ids and returns an array of ids, so one call
        /// covers many branches.
        /// </summary>
        long[] Exists(
            string organization,
            RepId repId,
            SEID seid,
            long[] branchIds,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Batch check by name: returns a string array and, through the out parameter, a long array
        /// of branch ids, so names and ids come back from one call.
        /// </summary>
        string[] Exists(
            string organization,
            RepId repId,
            SEID seid,
            string[] branchNames,
            out long[] branchIds,
            PlasticMethodCall methodCall);

        bool Exists(
            string organization,
            RepId repId,
            long? branchId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Unpaged listing bounded by a nullable start and end; dateTarget chooses which date of a
        /// branch the range is matched against, and owners narrows by owner SEIDs.
        /// </summary>
        IEnumerable<BranchModel> GetAll(
            string organization,
            RepId repId,
            DateTime? start,
            DateTime? end,
            BranchQueryDateTarget dateTarget,
            SEID seid,
            SEID[] owners,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Paged listing: nextOffset and previousOffset place the page, limit sizes it, and the
        /// result is a ModelWithOffset. The two date ranges filter by creation and by changesets
        /// separately, filterOwners takes owner names, and hidden selects hidden branches.
        /// </summary>
        ModelWithOffset<BranchModel> GetAll(
            string organization,
            RepId repId,
            string search,
            uint nextOffset,
            uint previousOffset,
            uint limit,
            BranchOrderByType orderBy,
            OrderByDirection orderByDirection,
            DateTime? filterCreatedStart,
            DateTime? filterCreatedEnd,
            DateTime? filterChangesetsStart,
            DateTime? filterChangesetsEnd,
            string[] filterOwners,
            bool includeMergeInfo,
            bool hidden,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes an int branch id, while the organization overloads take a long one.
        /// </summary>
        BranchModel GetBranch(RepId repId, int branchId, SEID seid, PlasticMethodCall methodCall);

        BranchModel GetBranch(
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// includeMergeInfo and includeAttributeValues ask for those extra parts on the returned
        /// model.
        /// </summary>
        BranchModel GetBranch(
            string organization,
            RepId repId,
            string branchName,
            bool includeMergeInfo,
            bool includeAttributeValues,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Same lookup as by name, with the branch addressed by its long id.
        /// </summary>
        BranchModel GetBranch(
            string organization,
            RepId repId,
            long branchId,
            bool includeMergeInfo,
            bool includeAttributeValues,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns the repository's main branch.
        /// </summary>
        BranchModel GetMainBranch(
            string organization,
            RepId repId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Maps a branch name to its long id, without an organization name.
        /// </summary>
        long GetBranchId(RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall);

        /// <summary>
        /// Renames the branch given by id to newName.
        /// </summary>
        void RenameBranch(
            string organization,
            RepId repId,
            long branchId,
            string newName,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// DeleteBranchOptions carries the settings of the deletion.
        /// </summary>
        void DeleteBranch(
            string organization,
            RepId repId,
            long branchId,
            DeleteBranchOptions options,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns a PromoteBranchResultModel for the promotion of the branch given by id.
        /// </summary>
        PromoteBranchResultModel PromoteBranch(
            string organization,
            RepId repId,
            long branchId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Creates a branch named branchName from changesetId, with a comment.
        /// </summary>
        BranchModel CreateBranch(
            string organization,
            RepId repId,
            string branchName,
            long changesetId,
            string comment,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes a list of ids, so several branches are hidden in one call.
        /// </summary>
        void HideBranches(
            string organization,
            RepId repId,
            List<long> branchIds,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Counterpart of HideBranches, also over a list of ids.
        /// </summary>
        void UnhideBranches(
            string organization,
            RepId repId,
            List<long> branchIds,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Same name-to-id mapping as the overload above, with an organization name.
        /// </summary>
        long GetBranchId(
            string organization,
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
