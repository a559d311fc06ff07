/*
 * Turns a move-in request from the API model into the incoming queue's own request type and hands
 * it to the node's incoming organization queue for metadata processing. Goal and storage provider
 * values are translated case by case, so a value with no mapping throws before anything is
 * enqueued. The queue's result decides the reply: Enqueued gives 201 Created with an empty error
 * body, and every other result becomes a coded error with 400 Bad Request.
 */
using System;
using System.Net;
using Codice.CM.Server.Cloud.OrganizationMoving;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers.OrganizationMoving
{
    /// <summary>
    /// Its only state is the injected incoming organization, and each call reads that object's
    /// Queue anew.
    /// </summary>
    public class EnqueueIncomingOrganization : IEnqueueIncomingOrganization
    {
        readonly IncomingOrganization mIncomingOrganization;

        public EnqueueIncomingOrganization(IncomingOrganization incomingOrganization)
        {
            mIncomingOrganization = incomingOrganization;
        }

        /// <summary>
        /// Queue rejections come back as an error body and status pair rather than as exceptions;
        /// only unmapped enum values throw. For example, a Move goal with an Azure provider that
        /// the queue accepts yields an empty ErrorResponse with 201.
        /// </summary>
        public (ErrorResponse response, HttpStatusCode httpStatus) Enqueue(MoveOrganizationInRequest request)
        {
            IncomingOrganization.IncomingQueue incomingQueue = mIncomingOrganization.Queue;

            // Builds the queue request field by field. request.Storage is read without a null
            // check, so it must be present. The Goal and Provider switches throw a plain Exception
            // for any value outside Sync/Move or Google/Azure/Amazon/Tencent, which leaves the
            // queue untouched.
            IncomingOrganization.IncomingQueue.EnqueueRequest enqueueRequest =
                new IncomingOrganization.IncomingQueue.EnqueueRequest
                {
                    OrganizationId = request.OrganizationId,
                    UnityOrganizationId = request.UnityOrganizationId,
                    OrganizationName = request.OrganizationName,
                    SourceNodeName = request.SourceNodeName,
                    SourceNodeUri = request.SourceNodeUri,
                    MetadataBundleBlobKey = request.MetadataBundleBlobKey,
                    Goal = request.Goal switch
                    {
                        MoveOrganizationInRequest.MoveInGoal.Sync => QueuedOrganizationGoal.Sync,
                        MoveOrganizationInRequest.MoveInGoal.Move => QueuedOrganizationGoal.Move,
                        _ => throw new Exception("Unknown goal for organization moving"),
                    },
                    Storage = new IncomingOrganization.IncomingQueue.EnqueueRequest.StorageData
                    {
                        ServerId = request.Storage.ServerId,
                        BucketName = request.Storage.BucketName,
                        Provider = request.Storage.Provider switch
                        {
                            MoveOrganizationInRequest.StorageData.StorageProvider.Google =>
                                IncomingOrganization.IncomingQueue.EnqueueRequest.StorageData.StorageProvider.Google,
                            MoveOrganizationInRequest.StorageData.StorageProvider.Azure =>
                                IncomingOrganization.IncomingQueue.EnqueueRequest.StorageData.StorageProvider.Azure,
                            MoveOrganizationInRequest.StorageData.StorageProvider.Amazon =>
                                IncomingOrganization.IncomingQueue.EnqueueRequest.StorageData.StorageProvider.Amazon,
                            MoveOrganizationInRequest.StorageData.StorageProvider.Tencent =>
                                IncomingOrganization.IncomingQueue.EnqueueRequest.StorageData.StorageProvider.Tencent,
                            _ => throw new Exception("Unknown storage provider for organization moving"),
                        },
                        Base64Credentials = request.Storage.Base64Credentials,
                    }
                };

            // Only the Enqueued result counts as success; any other result is answered with 400
            // and a code chosen by BuildErrorResponse.
            IncomingOrganization.IncomingQueue.EnqueueResult enqueueResult =
                incomingQueue.EnqueueForMetadataProcessing(enqueueRequest);
            if (enqueueResult != IncomingOrganization.IncomingQueue.EnqueueResult.Enqueued)
            {
                ErrorResponse incomingResponse = BuildErrorResponse(enqueueResult);
                return (incomingResponse, HttpStatusCode.BadRequest);
            }

            // An ErrorResponse whose Error stays unset is the success body, the same convention
            // SetOutgoingOrganizationAsMigrated tests with Error == null.
            ErrorResponse response = new ErrorResponse();
            return (response, HttpStatusCode.Created);
        }

        /// <summary>
        /// Maps each rejection to an error code and message. A SourceNodeMismatch result reaches
        /// the caller under the code DestinationNodeMismatch. Any result without a case, Enqueued
        /// included, falls back to ApiError with "Unknown error".
        /// </summary>
        static ErrorResponse BuildErrorResponse(IncomingOrganization.IncomingQueue.EnqueueResult enqueueResult)
        {
            (string errorCode, string message) =
                enqueueResult switch
                {
                    IncomingOrganization.IncomingQueue.EnqueueResult.OrganizationAlreadyExists =>
                        (errorCode: "OrganizationAlreadyExists", message: "The organization already exists in this node"),
                    IncomingOrganization.IncomingQueue.EnqueueResult.OrganizationAlreadyInQueue =>
                        (errorCode: "OrganizationAlreadyInQueue", message: "The organization is already in the queue"),
                    IncomingOrganization.IncomingQueue.EnqueueResult.SourceNodeMismatch =>
                        (errorCode: "DestinationNodeMismatch", message: "There is already a move in progress and the destination node does not match"),
                    IncomingOrganization.IncomingQueue.EnqueueResult.OrganizationNotInProgress =>
                        (errorCode: "OrganizationNotInProgress", message: "The organization does not have a move in progress and thus the operation can not be performed"),
                    IncomingOrganization.IncomingQueue.EnqueueResult.OrganizationNotSynced =>
                        (errorCode: "OrganizationNotSynced", message: "The organization is not in the 'synced' status and thus the operation can not be performed"),
                    _ => (errorCode: "ApiError", message: "Unknown error")
                };

            return new ErrorResponse { Error = new ErrorResponse.ErrorFields { ErrorCode = errorCode, Message = message } };
        }
    }
}
