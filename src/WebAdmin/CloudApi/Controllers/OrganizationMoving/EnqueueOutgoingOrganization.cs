/*
 * Converts a move-out API request into an entry on the outgoing organization queue, and turns the
 * queue's answer into an HTTP status plus an error body. Enqueue builds the queue request, calls
 * EnqueueForMetadataProcessing once, and passes any result other than Enqueued to
 * BuildErrorResponse. The only state is the OutgoingOrganization given at construction. Queue
 * rejections come back as a returned tuple, not as exceptions.
 */
using System;
using System.Net;
using Codice.CM.Server.Cloud.OrganizationMoving;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers.OrganizationMoving
{
    /// <summary>
    /// Outgoing counterpart of the incoming enqueue. Only the destination node and the goal are
    /// queued; no storage data is carried.
    /// </summary>
    public class EnqueueOutgoingOrganization : IEnqueueOutgoingOrganization
    {
        /// <summary>
        /// The field is set once by the constructor, but its Queue is fetched again on every
        /// Enqueue call rather than cached.
        /// </summary>
        readonly OutgoingOrganization mOutgoingOrganization;

        public EnqueueOutgoingOrganization(OutgoingOrganization outgoingOrganization)
        {
            mOutgoingOrganization = outgoingOrganization;
        }

        /// <summary>
        /// Returns Created with an empty ErrorResponse on success, or BadRequest with a mapped code
        /// on rejection. An unrecognised goal throws instead of returning BadRequest.
        /// </summary>
        public (ErrorResponse response, HttpStatusCode httpStatus) Enqueue(MoveOrganizationOutRequest request)
        {
            OutgoingOrganization.OutgoingQueue outgoingQueue = mOutgoingOrganization.Queue;
            // request must not be null, since its fields are read without checks. Goal is mapped
            // member by member, so any value added to MoveOutGoal needs its own arm here;
            // otherwise it reaches the throwing default and nothing is queued.
            OutgoingOrganization.OutgoingQueue.EnqueueRequest enqueueRequest =
                new OutgoingOrganization.OutgoingQueue.EnqueueRequest
                {
                    OrganizationId = request.OrganizationId,
                    DestinationNodeName = request.DestinationNodeName,
                    DestinationNodeUri = request.DestinationNodeUri,
                    Goal = request.Goal switch
                    {
                        MoveOrganizationOutRequest.MoveOutGoal.Sync => QueuedOrganizationGoal.Sync,
                        MoveOrganizationOutRequest.MoveOutGoal.Move => QueuedOrganizationGoal.Move,
                        _ => throw new Exception("Unknown goal for organization moving"),
                    },
                };

            // The queue makes every accept or reject decision. This method does no checks of its
            // own on the organization's state or on the destination node.
            OutgoingOrganization.OutgoingQueue.EnqueueResult enqueueResult =
                outgoingQueue.EnqueueForMetadataProcessing(enqueueRequest);
            // Every result other than Enqueued is treated as a rejection and returns BadRequest,
            // including results that BuildErrorResponse does not list.
            if (enqueueResult != OutgoingOrganization.OutgoingQueue.EnqueueResult.Enqueued)
            {
                ErrorResponse response = BuildErrorResponse(enqueueResult);
                return (response, HttpStatusCode.BadRequest);
            }

            // On success the body is an ErrorResponse with Error left unset. This keeps the same
            // tuple shape as the failure path.
            ErrorResponse ok = new ErrorResponse();
            return (ok, HttpStatusCode.Created);
        }

        /// <summary>
        /// Any result not listed here becomes ApiError "Unknown error". OrganizationAlreadyInQueue
        /// covers both the move-out queue and the cleanup queue.
        /// </summary>
        static ErrorResponse BuildErrorResponse(OutgoingOrganization.OutgoingQueue.EnqueueResult enqueueResult)
        {
            (string errorCode, string message) =
                enqueueResult switch
                {
                    OutgoingOrganization.OutgoingQueue.EnqueueResult.DestinationNodeMismatch =>
                        (errorCode: "DestinationNodeMismatch", message: "There is already a move in progress and the destination node does not match"),
                    OutgoingOrganization.OutgoingQueue.EnqueueResult.OrganizationNotFound =>
                        (errorCode: "OrganizationNotFound", message: "The specified organization does not exist in this node"),
                    OutgoingOrganization.OutgoingQueue.EnqueueResult.OrganizationNotEnabled =>
                        (errorCode: "OrganizationNotEnabled", message: "The specified organization is not enabled in this node"),
                    OutgoingOrganization.OutgoingQueue.EnqueueResult.OrganizationNotSynced =>
                        (errorCode: "OrganizationNotSynced", message: "The organization is not in the 'synced' status and thus the operation can not be performed"),
                    OutgoingOrganization.OutgoingQueue.EnqueueResult.OrganizationAlreadyInQueue =>
                        (errorCode: "OrganizationAlreadyInQueue", message: "The organization is already in queue either to be moved out or to be cleaned up"),
                    OutgoingOrganization.OutgoingQueue.EnqueueResult.OrganizationNotInProgress =>
                        (errorCode: "OrganizationNotInProgress", message: "The organization does not have a move in progress and thus the operation can not be performed"),
                    _ => (errorCode: "ApiError", message: "Unknown error")
                };

            // Here DestinationNodeMismatch keeps its own name as the error code. The incoming
            // mapper sends that code for its SourceNodeMismatch result.
            return new ErrorResponse { Error = new ErrorResponse.ErrorFields { ErrorCode = errorCode, Message = message } };
        }
    }
}
