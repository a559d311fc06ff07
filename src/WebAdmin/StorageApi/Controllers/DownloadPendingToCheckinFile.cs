/*
 * Reads the stored pending upload info for one data id, with the query run through
 * AuthenticatedCall.RunForOrganization using the organization id resolved from its name.
 */
using System;

using Microsoft.AspNetCore.Mvc;
using Codice;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using WebAdmin.WebApi.Controllers.Queries;
using PlasticPipe.Server;


namespace WebAdmin.StorageApi.Controllers
{
    internal static class DownloadPendingToCheckinFile
    {
        /// <summary>
        /// Returns the IsComplete flag of the entry from GetFileToUpload; FileContent answers not
        /// found on false, before it issues any download token.
        /// </summary>
        internal static bool ExistAndIsComplete(
            string organization,
            RepId repId,
            Guid dataId,
            SEID user,
            PlasticMethodCall methodCall
            )
        {
            FileToUploadInfo fileToUploadInfo = GetFileToUpload(
                organization,
                repId,
                dataId,
                user,
                methodCall
            );

            return fileToUploadInfo.IsComplete;
        }

        /// <summary>
        /// The organization id is resolved outside the authenticated call and captured in the
        /// lambda, which returns the query result unchanged.
        /// </summary>
        internal static FileToUploadInfo GetFileToUpload(
            string organization,
            RepId repId,
            Guid dataId,
            SEID user,
            PlasticMethodCall methodCall
            )
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);
            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => DataQueryFactory.Get().GetFileToUploadInfo(
                    orgId,
                    repId,
                    dataId)
            );
        }

        static readonly ILog mLog = LogManager.GetLogger("StorageApi");
    }
}
