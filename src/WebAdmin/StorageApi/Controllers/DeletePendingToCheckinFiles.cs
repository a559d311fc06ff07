/*
 * Removes pending-to-checkin upload entries for a set of data ids in one repository of an
 * organization. Delete resolves the organization id and runs DeleteFiles through
 * AuthenticatedCall.RunForOrganization. DeleteFiles looks up the stored upload info, narrows the
 * caller's id list in place, and passes the remaining ids and their new revision ids to
 * AutoCleanupFileToUploadData after the write-abort check.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Queries;
using PlasticPipe.Server;


namespace WebAdmin.StorageApi.Controllers
{
    internal static class DeletePendingToCheckinFiles
    {
        internal static void Delete(
            string organization,
            RepositoryInfo repInfo,
            List<Guid> dataIds,
            SEID user,
            PlasticMethodCall methodCall
            )
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => DeleteFiles(
                    organization,
                    orgId,
                    repInfo,
                    dataIds,
                    methodCall
                )
            );
        }

        internal static void DeleteFiles(
            string organization,
            uint orgId,
            RepositoryInfo repInfo,
            List<Guid> dataIds,
            PlasticMethodCall methodCall
            )
        {
            // One query fetches the info for all requested ids; an id with no stored row is simply
            // absent from the dictionary.
            Dictionary<Guid, FileToUploadInfo> fileToUploadInfoIndexedById =
                DataQueryFactory.Get().GetFilesToUploadInfoIndexedById(
                    orgId,
                    repInfo.Id,
                    dataIds
                );

            List<long> listNewRevisionId = new List<long>(fileToUploadInfoIndexedById.Count);
            // Walks backwards so RemoveAt does not shift entries not yet visited; the caller's
            // list is modified and keeps only ids that have a row whose NumSegments is not -1.
            for (int idx = dataIds.Count - 1; idx >= 0; idx--)
            {
                if (!fileToUploadInfoIndexedById.TryGetValue(
                        dataIds[idx],
                        out FileToUploadInfo fileToUploadInfo))
                {
                    dataIds.RemoveAt(idx);
                    continue;
                }

                if (fileToUploadInfo.NumSegments == -1)
                {
                    dataIds.RemoveAt(idx);
                    continue;
                }

                listNewRevisionId.Add(fileToUploadInfo.NewRevisionId);
            }

            // If nothing is left to delete, this returns before both the write-abort check and the
            // delete call.
            if (dataIds.Count == 0)
                return;

            AbortWriteOperationIfNeeded.Check(organization, repInfo, methodCall);
            AutoCleanupFileToUploadData.SafeDeleteFileToUploadEntries(orgId, repInfo.Id, dataIds, listNewRevisionId);
        }
    }
}
