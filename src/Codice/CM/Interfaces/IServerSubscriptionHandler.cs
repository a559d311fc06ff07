/*
 * Declares per-repository and per-object subscriptions for the server, as an interface that
 * inherits Codice.CM.Server.ICmService. Every method takes the organization id, a RepId, the
 * caller's SEID and the client machine name, but no transaction Guid. It mirrors
 * ISubscriptionHandler method for method, adding orgId and clientMachine, and a SEID for
 * GetObjectSubscriptions.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerSubscriptionHandler : Codice.CM.Server.ICmService
    {
        SubscriptionInfo CreateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine);

        SubscriptionInfo GetSubscription(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        SubscriptionInfo UpdateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine);

        /// <summary>
        /// For the same ObjectType and id, GetObjectSubscription returns one
        /// ObjectSubscriptionInfo, while GetObjectSubscriptions returns a list.
        /// </summary>
        ObjectSubscriptionInfo GetObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine);

        List<ObjectSubscriptionInfo> GetObjectSubscriptions(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Create and update both take an ObjectSubscriptionReason for the object.
        /// </summary>
        ObjectSubscriptionInfo CreateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine);

        ObjectSubscriptionInfo UpdateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine);
    }
}
