/*
 * Records a status report from the destination of an outgoing organization move and, for Move
 * goals only, reacts to terminal statuses. The status string is parsed first, then the outgoing
 * record is loaded and its destination name checked, and only then is the entry appended to the
 * history. A Synced report on a Move hands off to the migrated-marking step, whose result becomes
 * the reply, and an Errored report lifts the migration read-only mode.
 */
using System.Net;
using System.Threading.Tasks;

using Codice.CM.Server.Cloud.OrganizationMoving;
using Codice.CM.Server.ReadOnly;


using static Codice.CM.Server.Cloud.OrganizationMoving.OutgoingOrganizationInfo;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using Codice.LogWrapper;

namespace WebAdmin.CloudApi.Controllers.OrganizationMoving
{
    public class UpdateOutgoingOrganizationStatus : IUpdateOutgoingOrganizationStatus
    {
        readonly OutgoingOrganization mOutgoingOrganization;
        readonly ISetOutgoingOrganizationAsMigrated mSetOutgoingOrganizationAsMigrated;

        public UpdateOutgoingOrganizationStatus(
            OutgoingOrganization outgoingOrganization,
            ISetOutgoingOrganizationAsMigrated setOutgoingOrganizationAsMigrated)
        {
            mOutgoingOrganization = outgoingOrganization;
            mSetOutgoingOrganizationAsMigrated = setOutgoingOrganizationAsMigrated;
        }

        /// <summary>
        /// Validation failures return 400 before any history is written, so a rejected report
        /// leaves the record unchanged.
        /// </summary>
        public async Task<(ErrorResponse response, HttpStatusCode httpStatus)> Update(
            AddOutgoingOrganizationHistoryEntryRequest request)
        {
            if (!OutgoingStatus.TryParse(request.Status, out OutgoingStatus outgoingStatus))
            {
                return (new ErrorResponse
                    {
                        Error = new ErrorResponse.ErrorFields
                        {
                            ErrorCode = "InvalidInput",
                            Message = "Invalid 'status' field",
                        }
                    },
                    HttpStatusCode.BadRequest);
            }

            // The entry keeps the timestamp sent in the request, not the time the request arrived.
            OutgoingHistoryEntry historyEntry = new OutgoingHistoryEntry
            {
                Status = outgoingStatus,
                UtcTimestamp = request.OriginalUtcTimestamp,
                Message = request.Message
            };

            // A null record means there is no tracked outgoing move, which is answered as
            // OrganizationNotInProgress.
            OutgoingOrganizationInfo organizationInfo = mOutgoingOrganization.Read(request.OrganizationId);

            if (organizationInfo == null)
            {
                return (new ErrorResponse
                {
                    Error = new ErrorResponse.ErrorFields
                    {
                        ErrorCode = "OrganizationNotInProgress",
                        Message = "The organization does not have a move in progress and thus the operation can not be performed"
                    }
                },
                HttpStatusCode.BadRequest);
            }

            // Only the node names are compared; the URIs appear only in the warning log.
            if (organizationInfo.DestinationNodeName != request.DestinationNodeName)
            {
                mLog.WarnFormat(
                    "Destination node mismatch when adding outgoing organization history. Expected '{0}'/'{1}' but was '{2}'/'{3}'",
                    organizationInfo.DestinationNodeName,
                    organizationInfo.DestinationNodeUri,
                    request.DestinationNodeName,
                    request.DestinationNodeUri);

                return (new ErrorResponse
                {
                    Error = new ErrorResponse.ErrorFields
                    {
                        ErrorCode = "DestinationNodeMismatch",
                        Message = "There is already a move in progress but the destination node does not match",
                    }
                },
                HttpStatusCode.BadRequest);
            }

            // History is appended before the goal check, so Sync goals and non-terminal statuses
            // are still recorded and answered with 201.
            mOutgoingOrganization.AddHistory(request.OrganizationId, historyEntry);

            (ErrorResponse errorResponse, HttpStatusCode httpStatus) =
                        (new ErrorResponse(), HttpStatusCode.Created);

            if (organizationInfo.Goal != QueuedOrganizationGoal.Move)
            {
                return (errorResponse, httpStatus);
            }

            switch (outgoingStatus)
            {
                case OutgoingStatus.Synced:
                    // The migrated step's own status replaces 201, so a failed region update turns
                    // an accepted history entry into a 500 reply while the entry stays recorded.
                    return await mSetOutgoingOrganizationAsMigrated.SetAsync(request.OrganizationId,
                        organizationInfo.DestinationNodeName);
                case OutgoingStatus.Errored:
                    // A failed move lifts migration read-only mode and still answers 201. Statuses
                    // other than Synced and Errored fall through to the same 201 reply.
                    OrganizationReadOnlyMode.GetIfConfigured()?.Disable(request.OrganizationId, ReadonlyReason.Migration);

                    return (errorResponse, httpStatus);
            }

            return (errorResponse, httpStatus);
        }

        static readonly ILog mLog = LogManager.GetLogger("AddOutgoingOrganizationHistoryEntry");
    }
}
