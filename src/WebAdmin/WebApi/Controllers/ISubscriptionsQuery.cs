/*
 * Declares subscription operations on a repository in an organization at two levels. A
 * repository-wide subscription is read or updated by type for a user, and object subscriptions,
 * addressed by an object type and a numeric object id, can be created, listed and removed.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface ISubscriptionsQuery
    {
        SubscriptionModel GetSubscription(
            string orgName,
            RepId repId,
            SEID user,
            PlasticMethodCall methodCall);

        SubscriptionModel UpdateSubscription(
            string orgName,
            RepId repId,
            SubscriptionTypeEnum type,
            SEID user,
            PlasticMethodCall methodCall);

        ObjectSubscriptionModel CreateObjectSubscription(
            string organization,
            RepId repId,
            SubscriptionObjectType type,
            long objectId,
            SEID seid,
            PlasticMethodCall? methodCall);

        /// <summary>
        /// Returns a List, so several subscriptions may match one object type and id.
        /// </summary>
        List<ObjectSubscriptionModel> GetObjectSubscriptions(
            string organization,
            RepId repId,
            SubscriptionObjectType type,
            long objectId,
            SEID seid,
            PlasticMethodCall? methodCall);

        void RemoveObjectSubscription(
            string organization,
            RepId repId,
            SubscriptionObjectType type,
            long objectId,
            SEID seid,
            PlasticMethodCall? methodCall);
    }
}
