/*
 * Client-side implementation of ISubscriptionHandler that turns each call into one remote call to
 * the PlasticServer given at construction. Each subscription method copies its arguments into a
 * request message and creates an empty response message. IInvokeMethod.Invoke then sends the
 * request under a PlasticMethods id and fills the response, and the method returns one property of
 * that response. The members are explicit interface implementations, reachable only through
 * ISubscriptionHandler or IPlasticProtocolProxy references. Repository-level and object-level
 * subscriptions use separate request and response types.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.Client;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class SubscriptionHandlerProxy : ISubscriptionHandler, IPlasticProtocolProxy
    {
        public SubscriptionHandlerProxy(PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region ISubscriptionHandler messages

        /// <summary>
        /// Sends CreateRepositorySubscription with repository, subscription type and user; the
        /// result is whatever SubscriptionInfo the server writes into the response.
        /// </summary>
        SubscriptionInfo ISubscriptionHandler.CreateSubscription(
            RepId repId, SubscriptionType type, SEID user)
        {
            CreateSubscriptionMessage msg = new CreateSubscriptionMessage();
            msg.RepId = repId;
            msg.Type = type;
            msg.User = user;

            RepositorySubscriptionInfoResponseMessage response = new
                RepositorySubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateRepositorySubscription, msg, response);

            return response.SubscriptionInfo;
        }

        /// <summary>
        /// Looks up the user's subscription to the repository; no subscription type is sent.
        /// </summary>
        SubscriptionInfo ISubscriptionHandler.GetSubscription(
            RepId repId, SEID user)
        {
            GetSubscriptionMessage msg = new GetSubscriptionMessage();
            msg.RepId = repId;
            msg.User = user;

            RepositorySubscriptionInfoResponseMessage response = new
                RepositorySubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetRepositorySubscription, msg, response);

            return response.SubscriptionInfo;
        }

        /// <summary>
        /// Carries the same fields as the create call, sent under UpdateRepositorySubscription.
        /// </summary>
        SubscriptionInfo ISubscriptionHandler.UpdateSubscription(
            RepId repId, SubscriptionType type, SEID user)
        {
            UpdateSubscriptionMessage msg = new UpdateSubscriptionMessage();
            msg.RepId = repId;
            msg.Type = type;
            msg.User = user;

            RepositorySubscriptionInfoResponseMessage response = new
                RepositorySubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateRepositorySubscription, msg, response);

            return response.SubscriptionInfo;
        }

        /// <summary>
        /// The object-level calls go out under the review subscription method ids; the object is
        /// named by its ObjectType and numeric id.
        /// </summary>
        ObjectSubscriptionInfo ISubscriptionHandler.GetObjectSubscription(
            RepId repId, ObjectType objectType, long objectId, SEID user)
        {
            GetObjectSubscriptionMessage msg = new GetObjectSubscriptionMessage();
            msg.RepId = repId;
            msg.ObjectType = objectType;
            msg.ObjectId = objectId;
            msg.User = user;

            ObjectSubscriptionInfoResponseMessage response = new
                ObjectSubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetReviewSubscription, msg, response);

            return response.ObjectSubscriptionInfo;
        }

        /// <summary>
        /// No user field is set here, and the result comes back as a list rather than a single
        /// entry.
        /// </summary>
        List<ObjectSubscriptionInfo> ISubscriptionHandler.GetObjectSubscriptions(
            RepId repId, ObjectType objectType, long objectId)
        {
            GetAllObjectSubscriptionsMessage msg = new GetAllObjectSubscriptionsMessage();
            msg.RepId = repId;
            msg.ObjectType = objectType;
            msg.ObjectId = objectId;

            ObjectSubscriptionInfoListResponseMessage response = new
                ObjectSubscriptionInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAllReviewSubscriptions, msg, response);

            return response.ObjectSubscriptionInfoList;
        }

        /// <summary>
        /// Besides the object, sends the reason for subscribing and the user.
        /// </summary>
        ObjectSubscriptionInfo ISubscriptionHandler.CreateObjectSubscription(
            RepId repId, ObjectType objectType, long objectId,
            ObjectSubscriptionReason reason, SEID user)
        {
            CreateObjectSubscriptionMessage msg = new CreateObjectSubscriptionMessage();
            msg.RepId = repId;
            msg.ObjectType = objectType;
            msg.ObjectId = objectId;
            msg.Reason = reason;
            msg.User = user;

            ObjectSubscriptionInfoResponseMessage response = new
                ObjectSubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateReviewSubscription, msg, response);

            return response.ObjectSubscriptionInfo;
        }

        /// <summary>
        /// Carries the same fields as the create call; only the method id differs.
        /// </summary>
        ObjectSubscriptionInfo ISubscriptionHandler.UpdateObjectSubscription(
            RepId repId, ObjectType objectType, long objectId,
            ObjectSubscriptionReason reason, SEID user)
        {
            UpdateObjectSubscriptionMessage msg = new UpdateObjectSubscriptionMessage();
            msg.RepId = repId;
            msg.ObjectType = objectType;
            msg.ObjectId = objectId;
            msg.Reason = reason;
            msg.User = user;

            ObjectSubscriptionInfoResponseMessage response = new
                ObjectSubscriptionInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateReviewSubscription, msg, response);

            return response.ObjectSubscriptionInfo;
        }

        #endregion

        #region IPlasticProtocolProxy Members

        /// <summary>
        /// Exposes the invoker so other code can reach the same transport this proxy uses.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        /// <summary>
        /// Both fields are fixed at construction, and every call targets mServer.
        /// </summary>
        private readonly PlasticServer mServer;
        private readonly IInvokeMethod mInvokeMethod;
    }
}
