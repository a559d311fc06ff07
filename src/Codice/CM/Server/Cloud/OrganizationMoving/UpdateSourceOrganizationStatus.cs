/*
 * Records a status change for an incoming organization on this node, then reports the same change
 * to the organization's source node. The local incoming history entry and the remote outgoing
 * history entry share one timestamp and message. The remote entry's status is converted to its
 * outgoing equivalent. Only HTTP 201 Created counts as success, and any other status is logged and
 * turned into an exception. Every failure inside the method goes to a single catch, whether it
 * comes from local history, status conversion, the HTTP call or cancellation. That catch rethrows
 * when failOnError is set and otherwise only logs, so callers that pass false never see an
 * exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server.Cloud.OrganizationMoving.Api;

using log4net;
using WebAdmin.CloudApi.Models.Responses;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    internal sealed class UpdateSourceOrganizationStatus : IUpdateSourceOrganizationStatus
    {
        internal UpdateSourceOrganizationStatus(
            IncomingOrganization incomingOrganization,
            SourceNodeRestClient sourceNodeRestClient,
            string destinationNodeName,
            string destinationNodeUri)
        {
            mIncomingOrganization = incomingOrganization;
            mSourceNodeRestClient = sourceNodeRestClient;
            mDestinationNodeName = destinationNodeName;
            mDestinationNodeUri = destinationNodeUri;
        }

        async Task IUpdateSourceOrganizationStatus.UpdateAsync(
            uint orgId,
            string sourceNodeUri,
            IncomingOrganizationInfo.IncomingStatus newStatus,
            string message,
            bool failOnError,
            CancellationToken cancellationToken)
        {
            // Captured once so the local and remote history entries carry the same instant.
            DateTime originalUtcTimestamp = DateTime.UtcNow;

            try
            {
                // Written before the remote call. If the conversion or the request fails
                // afterwards, the local entry stays in place.
                mIncomingOrganization.AddHistory(
                    orgId,
                    new IncomingOrganizationInfo.IncomingHistoryEntry
                    {
                        Status = newStatus,
                        UtcTimestamp = originalUtcTimestamp,
                        Message = message
                    });

                AddOutgoingOrganizationHistoryEntryRequest request = new AddOutgoingOrganizationHistoryEntryRequest
                {
                    OrganizationId = orgId,
                    DestinationNodeName = mDestinationNodeName,
                    DestinationNodeUri = mDestinationNodeUri,
                    Status = ConvertIncomingStatus(newStatus).ToString(),
                    OriginalUtcTimestamp = originalUtcTimestamp,
                    Message = message
                };

                (ErrorResponse error, System.Net.HttpStatusCode statusCode) =
                    await mSourceNodeRestClient.AddOutgoingOrganizationHistoryEntryAsync(
                        sourceNodeUri,
                        request,
                        cancellationToken);

                // Created is the only accepted status. Even 200 OK falls through to the error
                // path.
                if (statusCode == System.Net.HttpStatusCode.Created)
                {
                    return;
                }

                // The fallbacks cover a null body or a body with no error object.
                string errorMessage = error?.Error?.ErrorCode ?? "Unknown code";
                string errorDescription = error?.Error?.Message ?? "No message";

                mLog.ErrorFormat(
                    "Could not add organization history entry in source node. HTTP Status code: {0}, Error Code: {1}, Error Message: {2}",
                    statusCode,
                    errorMessage,
                    errorDescription);

                // Caught by the catch below, so with failOnError false this is only logged.
                throw new Exception("Could not add organization history entry in source node: "
                    + errorMessage
                    + " / "
                    + errorDescription);
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace. With failOnError false,
                // cancellation is swallowed as well.
                if (failOnError)
                {
                    throw;
                }

                mLog.ErrorFormat(
                    "Failed to update status for organization {0}: {1}",
                    orgId,
                    ex.Message);
                // The stack trace is kept at debug level, so the error log shows only the message.
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Maps only the statuses the source node also knows. Any other incoming status throws, and
        /// the caller's failOnError decides whether that error propagates.
        /// </summary>
        static OutgoingOrganizationInfo.OutgoingStatus ConvertIncomingStatus(
            IncomingOrganizationInfo.IncomingStatus incomingStatus)
        {
            switch (incomingStatus)
            {
                case IncomingOrganizationInfo.IncomingStatus.DownloadingBundle:
                    return OutgoingOrganizationInfo.OutgoingStatus.DownloadingBundle;
                case IncomingOrganizationInfo.IncomingStatus.ExpandingBundle:
                    return OutgoingOrganizationInfo.OutgoingStatus.ExpandingBundle;
                case IncomingOrganizationInfo.IncomingStatus.BuildingBlobList:
                    return OutgoingOrganizationInfo.OutgoingStatus.BuildingBlobList;
                case IncomingOrganizationInfo.IncomingStatus.BlobListBuilt:
                    return OutgoingOrganizationInfo.OutgoingStatus.BlobListBuilt;
                case IncomingOrganizationInfo.IncomingStatus.Syncing:
                    return OutgoingOrganizationInfo.OutgoingStatus.Syncing;
                case IncomingOrganizationInfo.IncomingStatus.CheckingIntegrity:
                    return OutgoingOrganizationInfo.OutgoingStatus.CheckingIntegrity;
                case IncomingOrganizationInfo.IncomingStatus.Synced:
                    return OutgoingOrganizationInfo.OutgoingStatus.Synced;
                case IncomingOrganizationInfo.IncomingStatus.Errored:
                    return OutgoingOrganizationInfo.OutgoingStatus.Errored;
                default:
                    throw new Exception(
                        $"The specified incoming status is not shared with the source: {incomingStatus}");
            }
        }

        /// <summary>
        /// Set once in the constructor and used by every UpdateAsync call, so one instance reports
        /// for a single destination node.
        /// </summary>
        readonly IncomingOrganization mIncomingOrganization;
        readonly SourceNodeRestClient mSourceNodeRestClient;
        readonly string mDestinationNodeName;
        readonly string mDestinationNodeUri;

        static readonly ILog mLog = LogManager.GetLogger("UpdateSourceOrganizationStatus");
    }
}
