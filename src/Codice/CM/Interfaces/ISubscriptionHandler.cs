/*
 * Declares repository and object subscriptions without an organization id or client machine,
 * unlike IServerSubscriptionHandler. It does not inherit ICmService. Each method takes a RepId
 * first, and all but GetObjectSubscriptions also take a SEID.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ISubscriptionHandler
    {
        SubscriptionInfo CreateSubscription(
            RepId repId,
            SubscriptionType type,
            SEID user);

        SubscriptionInfo GetSubscription(
            RepId repId,
            SEID user);

        SubscriptionInfo UpdateSubscription(
            RepId repId,
            SubscriptionType type,
            SEID user);

        ObjectSubscriptionInfo GetObjectSubscription(
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user);

        /// <summary>
        /// The only method here without a SEID parameter.
        /// </summary>
        List<ObjectSubscriptionInfo> GetObjectSubscriptions(
            RepId repId,
            ObjectType objectType,
            long objectId);

        /// <summary>
        /// Names the object by ObjectType and long id. Create and update also take an
        /// ObjectSubscriptionReason.
        /// </summary>
        ObjectSubscriptionInfo CreateObjectSubscription(
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user);

        ObjectSubscriptionInfo UpdateObjectSubscription(
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user);
    }
}
