/*
 * Builds the full report of one purge. It fetches the PurgeReport with revisions included through
 * the ItemHandler service under AuthenticatedCall.RunForOrganization. It then resolves every owner
 * SEID in the report to a display name in one batch. The nested file type, item and revision lists
 * are converted into response arrays by a chain of converters, each keeping list order and passing
 * the same name map down. Names missing from the map fall back to the raw SEID data.
 */
using System.Collections.Generic;
using System;
using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;
using PlasticPipe.Server;

namespace WebAdmin.CloudApi.Controllers.Purge
{
    internal class GetPurgeReport : IGetPurgeReport
    {
        public GetPurgeReport(ISeidNameResolver seidNameResolver)
        {
            mSeidNameResolver = seidNameResolver;
        }

        /// <summary>
        /// The organization id is resolved inside the lambda, so that lookup runs within the
        /// authenticated call.
        /// </summary>
        PurgeReportResponse IGetPurgeReport.Get(string organization, Guid purgeId, SEID user, PlasticMethodCall methodCall)
        {
            PurgeReport result = AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => ((IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler")).GetPurgeReport(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    purgeId,
                    PurgeReportOptions.IncludeRevisions,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    CmEnvironment.MachineName));

            // Unlike the history endpoint, a missing report returns null rather than an empty
            // response, leaving the caller to decide how to answer.
            if (result == null)
            {
                return null;
            }

            // Names must be resolved before conversion because authors appear both on the report
            // and on every revision.
            Dictionary<SEID, string> seidNameBySeid = ResolveSeids(organization, result, mSeidNameResolver);
            return ConvertReport(result, seidNameBySeid);
        }

        static PurgeReportResponse ConvertReport(
            PurgeReport purgeReport,
            Dictionary<SEID, string> seidNameBySeid)
        {
            var response = new PurgeReportResponse();
            response.PurgeId = purgeReport.Id;
            response.Status = ConvertStatus(purgeReport.Status);
            response.Author = GetSeidName(purgeReport.Owner, seidNameBySeid);
            response.Repository = purgeReport.RepositoryName;

            // Only completed purges report a finish time, and DateTime.MinValue counts as unset;
            // no start time is exposed in the report.
            if (purgeReport.Status == PurgeStatus.PurgeCompleted &&
                purgeReport.FinishedUtcTimeStamp != DateTime.MinValue)
            {
                response.FinishedUtcTimeStamp = purgeReport.FinishedUtcTimeStamp;
            }

            response.FileTypes = ConvertFileTypes(purgeReport.FileTypes, seidNameBySeid);
            return response;
        }

        static PurgeReportResponse.StatusEnum ConvertStatus(PurgeStatus status)
        {
            switch (status)
            {
                case PurgeStatus.CalculationQueued: return PurgeReportResponse.StatusEnum.CalculationQueued;
                case PurgeStatus.CalculatingRevisions: return PurgeReportResponse.StatusEnum.CalculatingRevisions;
                case PurgeStatus.ReadyToPurge: return PurgeReportResponse.StatusEnum.ReadyToPurge;
                case PurgeStatus.PurgeQueued: return PurgeReportResponse.StatusEnum.PurgeQueued;
                case PurgeStatus.Purging: return PurgeReportResponse.StatusEnum.Purging;
                case PurgeStatus.PurgeCompleted: return PurgeReportResponse.StatusEnum.PurgeCompleted;
                case PurgeStatus.PurgeFailed: return PurgeReportResponse.StatusEnum.PurgeFailed;
            }

            // Statuses outside the seven listed values throw NotSupportedException, failing the
            // request.
            throw new NotSupportedException($"Not supported status {status}");
        }

        /// <summary>
        /// Each output array has the same length and order as its source list; an empty list gives
        /// an empty array.
        /// </summary>
        static PurgeReportResponse.FileType[] ConvertFileTypes(
            List<PurgeReport.FileType> fileTypes,
            Dictionary<SEID, string> seidNameBySeid)
        {
            PurgeReportResponse.FileType[] converted = new PurgeReportResponse.FileType[fileTypes.Count];
            for (int i = 0; i < fileTypes.Count; i++)
            {
                converted[i] = ConvertFileType(fileTypes[i], seidNameBySeid);
            }

            return converted;
        }

        static PurgeReportResponse.FileType ConvertFileType(
            PurgeReport.FileType fileType,
            Dictionary<SEID, string> seidNameBySeid)
        {
            var result = new PurgeReportResponse.FileType();
            result.Extension = fileType.Extension;
            // NumRevisions is copied from the source counts, not derived from the length of the
            // converted arrays.
            result.Items = ConvertItems(fileType.Items, seidNameBySeid);
            result.NumRevisions = fileType.NumRevisions;
            result.StorageSizeInBytes = fileType.StorageSizeInBytes;
            return result;
        }

        static PurgeReportResponse.Item[] ConvertItems(
            List<PurgeReport.Item> items,
            Dictionary<SEID, string> seidNameBySeid)
        {
            PurgeReportResponse.Item[] converted = new PurgeReportResponse.Item[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                converted[i] = ConvertItem(items[i], seidNameBySeid);
            }

            return converted;
        }

        static PurgeReportResponse.Item ConvertItem(
            PurgeReport.Item item,
            Dictionary<SEID, string> seidNameBySeid)
        {
            var result = new PurgeReportResponse.Item();
            result.Path = item.Path;
            result.Revisions = ConvertRevisions(item.Revisions, seidNameBySeid);
            result.NumRevisions = item.NumRevisions;
            result.StorageSizeInBytes = item.StorageSizeInBytes;
            return result;
        }

        static PurgeReportResponse.Revision[] ConvertRevisions(
            List<PurgeReport.Revision> revisions,
            Dictionary<SEID, string> seidNameBySeid)
        {
            PurgeReportResponse.Revision[] converted = new PurgeReportResponse.Revision[revisions.Count];
            for (int i = 0; i < revisions.Count; i++)
            {
                converted[i] = ConvertRevision(revisions[i], seidNameBySeid);
            }

            return converted;
        }

        static PurgeReportResponse.Revision ConvertRevision(
            PurgeReport.Revision revision,
            Dictionary<SEID, string> seidNameBySeid)
        {
            var result = new PurgeReportResponse.Revision();
            // Each revision keeps its own author, which may differ from the purge owner; both are
            // looked up in the same name map.
            result.Author = GetSeidName(revision.Owner, seidNameBySeid);
            result.Branch = revision.BranchName;
            result.ChangesetId = revision.ChangesetId;
            result.Comment = revision.Comment;
            result.CreatedOnUtcTimeStamp = revision.CreationUtcTimeStamp;
            result.StorageSizeInBytes = revision.StorageSizeInBytes;
            return result;
        }

        /// <summary>
        /// Collects the purge owner plus the owner of every revision under every item of every file
        /// type, keeping each distinct SEID once; for example, a report owned by A with revisions
        /// by A, B and B sends {A, B} to the resolver.
        /// </summary>
        static Dictionary<SEID, string> ResolveSeids(
            string organization,
            PurgeReport purgeReport,
            ISeidNameResolver seidNameResolver)
        {
            HashSet<SEID> seidSet = new HashSet<SEID>();
            seidSet.Add(purgeReport.Owner);

            foreach (PurgeReport.FileType fileType in purgeReport.FileTypes)
            {
                foreach (PurgeReport.Item item in fileType.Items)
                {
                    foreach (PurgeReport.Revision revision in item.Revisions)
                    {
                        seidSet.Add(revision.Owner);
                    }
                }
            }

            return seidNameResolver.ResolveSeidNames(organization, seidSet);
        }

        static string GetSeidName(SEID seid, Dictionary<SEID, string> seidNameBySeid)
        {
            if (seidNameBySeid.TryGetValue(seid, out string value))
            {
                return value;
            }

            // Raw SEID data is the fallback when the resolver returned no entry for this SEID.
            return seid.Data;
        }

        /// <summary>
        /// Injected resolver, shared by every request this instance serves.
        /// </summary>
        readonly ISeidNameResolver mSeidNameResolver;
    }
}
