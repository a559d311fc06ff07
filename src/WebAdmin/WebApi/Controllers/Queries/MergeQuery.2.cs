/*
 * Builds the list of merges that start from one changeset. It queries the link objects whose
 * source is that changeset and keeps those named "merge" that have a destination. Each destination
 * is resolved to its changeset and branch and turned into a MergeInfoModel. All lookups go through
 * ObjectFinder or the item handler, once per link, and a link whose destination cannot be resolved
 * is skipped rather than failing the whole result.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public static class MergeQuery
    {
        public static MergeInfoModel[] BuildMergeModel(
            string organization,
            RepId repId,
            ChangesetInfo changesetInfo,
            SEID seid,
            PlasticMethodCall methodCall,
            string sourceBranchName)
        {
            if (changesetInfo == null)
                return Array.Empty<MergeInfoModel>();

            // Fetched once so that destinations on the main branch skip a separate branch lookup
            // and can be flagged as main.
            BranchInfo mainBranch = ObjectFinder.FindMainBranch(organization, repId, seid, methodCall);

            // Callers may pass the source branch name to save a lookup; otherwise it comes from
            // the changeset's branch and stays null if that branch is not found.
            if (sourceBranchName == null)
            {
                BranchInfo sourceBranch = ObjectFinder.FindBranch(
                    organization, repId, changesetInfo.BranchId, seid, methodCall);
                sourceBranchName = sourceBranch?.Name;
            }

            // Selects links whose source object id equals this changeset's id.
            Query linkQuery = new Query()
            {
                ObjectType = EnumQueryObjectType.Link,
                Conditions = new Predicate("=", changesetInfo.Id)
                {
                    FieldType = EnumQueryAttributeType.LinkSrcObj
                }
            };

            IEnumerable<LinkRealizationInfo> links = ObjectFinder.FindObjects<LinkRealizationInfo>(
                organization, repId, linkQuery, seid, methodCall);

            List<MergeInfoModel> mergeInfoModels = new();
            foreach (LinkRealizationInfo info in links)
            {
                if (info.LinkName != "merge" || info.DestinationObject == null)
                    continue;

                // The link holds the destination by object id, and the changeset is then looked up
                // by guid, so the id is converted to a guid first.
                Guid[] ids = AuthenticatedCall.RunForOrganization(
                    organization, seid, methodCall,
                    () => GetItemHandler().GetObjectGuids(
                        Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                        repId,
                        new long[] { info.DestinationObject.Id },
                        Constants.IMPLICIT_TRANSACTION,
                        seid,
                        CmEnvironment.MachineName));

                // Each miss here (no guid, no changeset, no branch) drops only this link.
                if (ids.Length == 0)
                    continue;

                ChangesetInfo changesetData = ObjectFinder.FindChangeset(
                    organization, repId, ids[0], seid, methodCall);
                if (changesetData == null)
                    continue;

                BranchInfo destinationBranch =
                    changesetData.BranchId == mainBranch.BranchId
                    ? mainBranch
                    : ObjectFinder.FindBranch(organization, repId, changesetData.BranchId, seid, methodCall);

                if (destinationBranch == null)
                    continue;

                mergeInfoModels.Add(new MergeInfoModel(
                    changesetInfo.Id,
                    changesetInfo.BranchId,
                    sourceBranchName,
                    changesetData.Id,
                    changesetData.BranchId,
                    destinationBranch.Name,
                    changesetData.BranchId == mainBranch.BranchId,
                    changesetData.UtcTimeStamp,
                    changesetData.Owner.Data,
                    changesetData.Comment));
            }

            return mergeInfoModels.ToArray();
        }

        /// <summary>
        /// Resolves the item handler by service name on each call and casts it to the item handler
        /// interface.
        /// </summary>
        static Codice.CM.Interfaces.IServerItemHandler GetItemHandler()
        {
            return (Codice.CM.Interfaces.IServerItemHandler)Codice.CM.Server.ServiceGarage
                .Get()
                .FindExternalService("ItemHandler");
        }
    }
}
