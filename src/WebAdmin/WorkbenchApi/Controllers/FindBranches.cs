/*
 * Reads branches of a workbench repository, by GUID or as a full list, and turns them into API
 * models. Each public entry point resolves the organization id, then runs a private helper inside
 * AuthenticatedCall.RunForOrganization. GetBranchInfo is the single lookup by GUID shared by
 * TryGetId and Get. GetBranch and ListBranches both feed ResolveBranchModel, which adds the GUID
 * of the branch's head changeset.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using PlasticPipe.Server;

using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class FindBranches
    {
        /// <summary>
        /// Maps a branch GUID to its numeric id; the out value is -1 whenever the branch cannot be
        /// read.
        /// </summary>
        internal static bool TryGetId(
            string organization,
            RepId workbenchRepId,
            Guid branchGuid,
            SEID user,
            PlasticMethodCall methodCall,
            out long branchId)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            BranchInfo branchInfo = AuthenticatedCall.RunForOrganization<BranchInfo>(
                organization, user, methodCall,
                () => GetBranchInfo(orgId, workbenchRepId, branchGuid, user),
                /* isWrite */ false);

            // Null covers both a missing branch and an ACL denial caught in GetBranchInfo, so the
            // caller cannot tell them apart.
            if (branchInfo == null)
            {
                branchId = -1;
                return false;
            }

            branchId = branchInfo.Id;
            return true;
        }

        /// <summary>
        /// Returns null, not an exception, when the branch is missing or the user lacks permission
        /// on it.
        /// </summary>
        internal static WorkbenchBranchModel Get(
            string organization,
            RepId workbenchRepId,
            Guid branchGuid,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => GetBranch(orgId, workbenchRepId, branchGuid, user),
                /* isWrite */ false);
        }

        internal static WorkbenchBranchesResponse List(
            string organization,
            RepId workbenchRepId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => ListBranches(orgId, workbenchRepId, user),
                /* isWrite */ false);
        }

        static WorkbenchBranchModel GetBranch(
            uint orgId,
            RepId workbenchRepId,
            Guid branchGuid,
            SEID user)
        {
            BranchInfo branchInfo = GetBranchInfo(
                orgId, workbenchRepId, branchGuid, user);

            if (branchInfo == null)
                return null;

            return ResolveBranchModel(
                orgId, workbenchRepId,
                branchInfo.Name, branchInfo.GUID, branchInfo.Changeset);
        }

        /// <summary>
        /// Turns CmSecurityAclException into null, so a permission failure looks the same as an
        /// unknown GUID; any other exception propagates.
        /// </summary>
        static BranchInfo GetBranchInfo(
            uint orgId,
            RepId workbenchRepId,
            Guid branchGuid,
            SEID user)
        {
            try
            {
                return GetBranchHandler().GetBranchInfo(
                    orgId,
                    workbenchRepId,
                    branchGuid,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    Codice.CM.Common.CmEnvironment.MachineName);
            }
            catch (CmSecurityAclException)
            {
                return null;
            }
        }

        static WorkbenchBranchesResponse ListBranches(
            uint orgId,
            RepId workbenchRepId,
            SEID user)
        {
            BranchInfo[] branchInfoList = GetBranchHandler().GetBranchList(
                orgId,
                workbenchRepId,
                Constants.IMPLICIT_TRANSACTION,
                user,
                Codice.CM.Common.CmEnvironment.MachineName);

            WorkbenchBranchesResponse response = new WorkbenchBranchesResponse();

            // A null or empty list still yields an empty, non-null Branches collection.
            if (branchInfoList == null || branchInfoList.Length == 0)
            {
                response.Branches = new System.Collections.Generic.List<WorkbenchBranchModel>(0);
                return response;
            }

            response.Branches = new System.Collections.Generic.List<WorkbenchBranchModel>(
                branchInfoList.Length);

            foreach (BranchInfo branchInfo in branchInfoList)
            {
                // Null entries are skipped, so Branches can hold fewer items than the handler
                // returned; for example, 3 entries with one null give 2 models.
                if (branchInfo == null)
                    continue;

                response.Branches.Add(ResolveBranchModel(
                    orgId, workbenchRepId,
                    branchInfo.Name, branchInfo.GUID, branchInfo.Changeset));
            }

            return response;
        }

        /// <summary>
        /// headChangesetId is the changeset number stored on the branch. It is looked up by number
        /// in the same repository to get the head's GUID, because the model carries GUIDs rather
        /// than numbers.
        /// </summary>
        static WorkbenchBranchModel ResolveBranchModel(
            uint orgId, RepId workbenchRepId,
            string branchName, System.Guid branchGuid, long headChangesetId)
        {
            ChangesetInfo changesetInfo = DataQueryFactory.Get()
                .FindChangesetByNumber(
                    orgId,
                    workbenchRepId,
                    headChangesetId,
                    Constants.IMPLICIT_TRANSACTION);

            return new WorkbenchBranchModel
            {
                BranchGuid = branchGuid,
                BranchName = branchName,
                BranchHeadGuid = changesetInfo.GUID
            };
        }

        static IServerBranchHandler GetBranchHandler()
        {
            // Resolved from ServiceGarage on each call; the cast throws if the service under that
            // name has another type.
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }
    }
}
