/*
 * Serves the subscription methods of the protocol: create, get and update a repository
 * subscription, and get one, list, create and update a review subscription. StubList sends here
 * any method this stub's range claims, and ProcessMessage dispatches on the method. Each private
 * method reads its request message from the reader and notifies that reading is done. It then
 * calls the handler with the organization id resolved from the call context, the request's fields
 * and the caller's machine name. The handler's result is wrapped in a response message and
 * returned as the method's reply.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes repository and review subscription requests and calls IServerSubscriptionHandler
    /// for the user the request names; listing a review's subscriptions runs as the caller.
    /// </summary>
    internal class SubscriptionHandlerStub : IStub
    {
        internal SubscriptionHandlerStub(IServerSubscriptionHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mSubscriptionHandler = handler;
            mGetOrganizationId = getOrganizationId;
            // Handles answers from this range alone, so the two bounds decide what the stub
            // claims, not the cases in ProcessMessage.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateRepositorySubscription;
            mMethodRange.End = PlasticMethods.UpdateReviewSubscription;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateRepositorySubscription:
                    return CreateRepositorySubscription(reader, finished);

                case PlasticMethods.GetRepositorySubscription:
                    return GetRepositorySubscription(reader, finished);

                case PlasticMethods.UpdateRepositorySubscription:
                    return UpdateRepositorySubscription(reader, finished);

                case PlasticMethods.GetReviewSubscription:
                    return GetReviewSubscription(reader, finished);

                case PlasticMethods.GetAllReviewSubscriptions:
                    return GetAllReviewSubscriptions(reader, finished);

                case PlasticMethods.CreateReviewSubscription:
                    return CreateReviewSubscription(reader, finished);

                case PlasticMethods.UpdateReviewSubscription:
                    return UpdateReviewSubscription(reader, finished);

                default:
                    return null;
            }
        }

        INetworkMessage CreateRepositorySubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Create takes the subscription type from the request. The user passed on is the one
            // the request names, not the user of the call context.
            CreateSubscriptionMessage requestMsg = new CreateSubscriptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositorySubscriptionInfoResponseMessage rspMessage = new RepositorySubscriptionInfoResponseMessage();
            // The response carries whatever the handler returns, with no check on it here.
            rspMessage.SubscriptionInfo = mSubscriptionHandler.CreateSubscription(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Type,
                requestMsg.User,
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetRepositorySubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Get sends no type: only the repository and the user select the subscription.
            GetSubscriptionMessage requestMsg = new GetSubscriptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositorySubscriptionInfoResponseMessage rspMessage = new RepositorySubscriptionInfoResponseMessage();
            rspMessage.SubscriptionInfo = mSubscriptionHandler.GetSubscription(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.User,
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage UpdateRepositorySubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Update sends the same fields as Create: repository, type and user.
            UpdateSubscriptionMessage requestMsg = new UpdateSubscriptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositorySubscriptionInfoResponseMessage rspMessage = new RepositorySubscriptionInfoResponseMessage();
            rspMessage.SubscriptionInfo = mSubscriptionHandler.UpdateSubscription(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Type,
                requestMsg.User,
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetReviewSubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // A review subscription is addressed as an object subscription, that is by repository,
            // object type and object id, together with the user from the request.
            GetObjectSubscriptionMessage requestMsg = new GetObjectSubscriptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ObjectSubscriptionInfoResponseMessage rspMessage = new ObjectSubscriptionInfoResponseMessage();
            rspMessage.ObjectSubscriptionInfo = mSubscriptionHandler.GetObjectSubscription(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjectType,
                requestMsg.ObjectId,
                requestMsg.User,
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetAllReviewSubscriptions(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAllObjectSubscriptionsMessage requestMsg = new GetAllObjectSubscriptionsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ObjectSubscriptionInfoListResponseMessage rspMessage = new ObjectSubscriptionInfoListResponseMessage();
            // No user is read from the request here; CmCallContext.Current supplies it.
            rspMessage.ObjectSubscriptionInfoList = mSubscriptionHandler.GetObjectSubscriptions(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjectType,
                requestMsg.ObjectId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CreateReviewSubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Create and Update of a review subscription also carry a Reason, which is passed on
            // unchanged.
            CreateObjectSubscriptionMessage requestMsg = new CreateObjectSubscriptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ObjectSubscriptionInfoResponseMessage rspMessage = new ObjectSubscriptionInfoResponseMessage();
            rspMessage.ObjectSubscriptionInfo = mSubscriptionHandler.CreateObjectSubscription(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjectType,
                requestMsg.ObjectId,
                requestMsg.Reason,
                requestMsg.User,
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage UpdateReviewSubscription(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateObjectSubscriptionMessage requestMsg = new UpdateObjectSubscriptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ObjectSubscriptionInfoResponseMessage rspMessage = new ObjectSubscriptionInfoResponseMessage();
            rspMessage.ObjectSubscriptionInfo = mSubscriptionHandler.UpdateObjectSubscription(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ObjectType,
                requestMsg.ObjectId,
                requestMsg.Reason,
                requestMsg.User,
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Turns the organization of the current call into the numeric id that every handler call
        /// takes as its first argument. It is looked up again for each request from
        /// CmCallContext.Current.
        /// </summary>
        uint GetOrgId()
        {
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// These fields are set once in the constructor; the stub keeps no per-request state.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly IServerSubscriptionHandler mSubscriptionHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
