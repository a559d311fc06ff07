/*
 * Serves a page of an organization's purge history. It resolves the organization id and asks the
 * server's ItemHandler service for the history under AuthenticatedCall.RunForOrganization. Each
 * entry is then mapped to the response model. Entry owners are collected once and resolved to
 * display names through the injected ISeidNameResolver, falling back to the raw SEID data when no
 * name comes back. Status values map one to one, and timestamps are copied only when the status
 * makes them meaningful.
 */
using System.Collections.Generic;
using System;
using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using WebAdmin.CloudApi.Models;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;
using PlasticPipe.Server;

namespace WebAdmin.CloudApi.Controllers.Purge
{
    internal class GetPurgeHistory : IGetPurgeHistory
    {
        public GetPurgeHistory(ISeidNameResolver seidNameResolver)
        {
            mSeidNameResolver = seidNameResolver;
        }

        /// <summary>
        /// start and limit are optional: null means offset 0 and limit int.MaxValue for the query,
        /// while the response echoes the values as received, null included.
        /// </summary>
        PurgeHistoryResponse IGetPurgeHistory.Get(string organization, int? start, int? limit, SEID user, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;
            PurgeHistoryResult result = AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () =>
                    ((IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler")).GetPurgeHistory(
                        orgId,
                        start != null ? (int)start : 0,
                        limit != null ? (int)limit : int.MaxValue,
                        OrderType.Asc,
                        PurgeHistoryOptions.None,
                        trId,
                        user,
                        clientMachine));

            var response = new PurgeHistoryResponse();
            response.Start = start;
            response.Limit = limit;
            // A null result yields a response with only Start and Limit set; Total and History
            // keep their defaults.
            if (result == null)
            {
                return response;
            }

            response.Total = result.Total;
            // An empty page returns an empty array without calling the name resolver.
            if (result.History.Count == 0)
            {
                response.History = new PurgeHistoryResponse.PurgeHistoryEntry[0];
                return response;
            }

            // Owners are resolved in one batch before conversion, so each distinct SEID is looked
            // up once rather than once per entry.
            Dictionary<SEID, string> seidNameBySeid = ResolveSeids(
                organization, result.History, mSeidNameResolver);

            response.History = new PurgeHistoryResponse.PurgeHistoryEntry[result.History.Count];
            for (int i = 0; i < result.History.Count; i++)
            {
                response.History[i] = ConvertHistoryEntry(result.History[i], seidNameBySeid);
            }

            return response;
        }

        static PurgeHistoryResponse.PurgeHistoryEntry ConvertHistoryEntry(
            PurgeHistoryEntry histEntry,
            Dictionary<SEID, string> seidNameBySeid)
        {
            var entry = new PurgeHistoryResponse.PurgeHistoryEntry();
            entry.PurgeId = histEntry.Id;
            entry.Status = ConvertStatus(histEntry.Status);
            entry.Author = GetSeidName(histEntry.Owner, seidNameBySeid);
            entry.Repository = histEntry.RepositoryName;

            // Relies on the declared order of PurgeStatus: only statuses after PurgeQueued carry a
            // start time, and DateTime.MinValue is treated as unset.
            if (histEntry.Status > PurgeStatus.PurgeQueued &&
                histEntry.StartUtcTimeStamp != DateTime.MinValue)
            {
                entry.StartedUtcTimeStamp = histEntry.StartUtcTimeStamp;
            }

            // Finish time is reported only for completed purges; a failed purge gets no
            // FinishedUtcTimeStamp even when a stored end time exists.
            if (histEntry.Status == PurgeStatus.PurgeCompleted &&
                histEntry.EndUtcTimeStamp != DateTime.MinValue)
            {
                entry.FinishedUtcTimeStamp = histEntry.EndUtcTimeStamp;
            }

            entry.FileTypes = new PurgeHistoryResponse.FileType[histEntry.FileTypes.Count];
            for (int i = 0; i < histEntry.FileTypes.Count; i++)
            {
                entry.FileTypes[i] = ConvertFileType(histEntry.FileTypes[i]);
            }

            return entry;
        }

        static PurgeHistoryResponse.FileType ConvertFileType(PurgeHistoryEntry.FileType fileType)
        {
            var result = new PurgeHistoryResponse.FileType();
            result.Extension = fileType.Extension;
            result.NumRevisions = fileType.NumRevisions;
            result.StorageSizeInBytes = fileType.StorageSizeInBytes;
            return result;
        }

        static PurgeHistoryResponse.StatusEnum ConvertStatus(PurgeStatus status)
        {
            switch (status)
            {
                case PurgeStatus.CalculationQueued: return PurgeHistoryResponse.StatusEnum.CalculationQueued;
                case PurgeStatus.CalculatingRevisions: return PurgeHistoryResponse.StatusEnum.CalculatingRevisions;
                case PurgeStatus.ReadyToPurge: return PurgeHistoryResponse.StatusEnum.ReadyToPurge;
                case PurgeStatus.PurgeQueued: return PurgeHistoryResponse.StatusEnum.PurgeQueued;
                case PurgeStatus.Purging: return PurgeHistoryResponse.StatusEnum.Purging;
                case PurgeStatus.PurgeCompleted: return PurgeHistoryResponse.StatusEnum.PurgeCompleted;
                case PurgeStatus.PurgeFailed: return PurgeHistoryResponse.StatusEnum.PurgeFailed;
            }

            // Any PurgeStatus value not listed above throws NotSupportedException and fails the
            // whole request.
            throw new NotSupportedException($"Not supported status {status}");
        }

        static Dictionary<SEID, string> ResolveSeids(
            string organization,
            List<PurgeHistoryEntry> history,
            ISeidNameResolver seidNameResolver)
        {
            // The set drops duplicates, so a user who owns ten entries is passed to the resolver
            // once.
            HashSet<SEID> seidSet = new HashSet<SEID>();
            foreach (PurgeHistoryEntry histEntry in history)
            {
                seidSet.Add(histEntry.Owner);
            }

            return seidNameResolver.ResolveSeidNames(organization, seidSet);
        }

        static string GetSeidName(SEID seid, Dictionary<SEID, string> seidNameBySeid)
        {
            if (seidNameBySeid.TryGetValue(seid, out string value))
            {
                return value;
            }

            // Fallback when the resolver returned no name for this SEID: the raw SEID data string
            // is shown instead.
            return seid.Data;
        }

        readonly ISeidNameResolver mSeidNameResolver;
    }
}
