/*
 * Serves subscription requests for repositories and single objects by passing each one through
 * AuthenticatedCall.RunForOrganization with the organization name, caller SEID, method call and a
 * lambda. The lambda resolves the organization id and calls the subscription handler fetched from
 * ServiceGarage by name. Each write first reads the current subscription and then calls create
 * when there is none and update otherwise, so one entry point covers both cases. Object
 * subscriptions are never deleted: removal stores the UserIsUnsubscribed reason instead. Results
 * become API models by casting handler enums to model enums, and subscriber SEIDs are turned into
 * names through the shared SeidNameResolver, with groups expanded into member names.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class SubscriptionsQuery : ISubscriptionsQuery
    {
        ///////////////////////////////////////////////////////////////////
        // class public interface

        public SubscriptionsQuery()
        {
            // One resolver per query instance serves both the single-object path and the list
            // path.
            mSeidNameResolver = new SeidNameResolver();
        }

        ///////////////////////////////////////////////////////////////////
        // interface ISubscriptionsQuery implementation

        SubscriptionModel ISubscriptionsQuery.GetSubscription(
            string orgName,
            RepId repId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The organization id lookup sits inside the lambda, so it is evaluated only when
            // RunForOrganization invokes it, not before the call is authenticated.
            SubscriptionInfo result = AuthenticatedCall.RunForOrganization(
                orgName,
                user,
                methodCall,
                ()=>GetSubscriptionHandler().GetSubscription(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName),
                    repId, 
                    user,
                    CmEnvironment.MachineName));

            // Not subscribed returns null
            if (result != null)
                return new SubscriptionModel((SubscriptionTypeEnum)result.SubscriptionType);

            // Callers always get a model: having no subscription is reported as the None
            // type, never as null.
            return new SubscriptionModel((SubscriptionTypeEnum)SubscriptionType.None);
        }

        /// <summary>
        /// The model's SubscriptionTypeEnum is cast straight to the handler's SubscriptionType, so
        /// the mapping depends on both enums using the same numeric values.
        /// </summary>
        SubscriptionModel ISubscriptionsQuery.UpdateSubscription(
            string orgName,
            RepId repId,
            SubscriptionTypeEnum type,
            SEID user,
            PlasticMethodCall methodCall)
        {
            SubscriptionModel result = AuthenticatedCall.RunForOrganization(
                orgName,
                user,
                methodCall,
                ()=>UpdateRepositorySubscription(
                        Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName),
                        repId,
                        type,
                        user,
                        CmEnvironment.MachineName));

            return result;
        }

        private static SubscriptionModel UpdateRepositorySubscription(
            uint orgId, RepId repId, SubscriptionTypeEnum type, SEID user, string clientMachine)
        {
            IServerSubscriptionHandler handler = GetSubscriptionHandler();
            SubscriptionInfo info = handler.GetSubscription(orgId, repId, user, clientMachine);
            // A null from the read means the repository has no subscription yet, which picks
            // CreateSubscription; otherwise UpdateSubscription overwrites the existing type.
            info = info == null ? 
                handler.CreateSubscription(orgId, repId, 
                    (SubscriptionType) type, user, clientMachine) :
                handler.UpdateSubscription(orgId, repId, 
                    (SubscriptionType) type, user, clientMachine);

            // A null from either handler call becomes an InvalidOperationException, so no model is
            // ever built from missing data.
            if (info == null)
                throw new InvalidOperationException("Failed to update subscription");

            return new SubscriptionModel((SubscriptionTypeEnum) info.SubscriptionType);
        }

        ObjectSubscriptionModel ISubscriptionsQuery.CreateObjectSubscription(
            string organization,
            RepId repId,
            SubscriptionObjectType objectType,
            long objectId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Only the organization name goes into the lambda; the private overload resolves the
            // organization id itself.
            ObjectSubscriptionModel result = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                ()=> CreateObjectSubscription(
                        organization, repId, objectType, objectId, seid, CmEnvironment.MachineName));

            return result;
        }

        private ObjectSubscriptionModel CreateObjectSubscription(
            string organization,
            RepId repId,
            SubscriptionObjectType objectType,
            long objectId,
            SEID seid,
            string clientMachine)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            IServerSubscriptionHandler handler = GetSubscriptionHandler();
            ObjectSubscriptionInfo info = handler.GetObjectSubscription(
                orgId, repId, (ObjectType) objectType, objectId, seid, clientMachine);

            // Both branches pass UserSubscribedManually whatever reason is stored. A stored
            // UserIsUnsubscribed is therefore replaced, which differs from
            // CreateOrUpdateObjectSubscription, where a stored reason that is equal or greater
            // wins.
            info = info == null ? handler.CreateObjectSubscription(    
                orgId, repId, (ObjectType) objectType, objectId, 
                ObjectSubscriptionReason.UserSubscribedManually,
                seid, clientMachine): 
                handler.UpdateObjectSubscription(
                    orgId, repId, (ObjectType) objectType, objectId,
                    ObjectSubscriptionReason.UserSubscribedManually,
                    seid, clientMachine);

            if (info == null)
                throw new InvalidOperationException("Failed to create subscription");

            // The name given to the model and to the group lookup is the resolved one, so a group
            // whose SEID the resolver cannot name gets no member list.
            string user = mSeidNameResolver.ResolveSeidName(organization, info.User);
            // The object id echoed back is the requested one, whereas the list path takes it from
            // each returned info.
            return new ObjectSubscriptionModel(
                user,
                info.User.IsGroup,
                GetConditionalGroupMembers(orgId, user, info.User.IsGroup, seid),
                (SubscriptionObjectType)info.ObjectType,
                objectId,
                (SubscriptionReasonEnum) info.Reason);
        }

        /// <summary>
        /// Create or update an object subscription
        /// </summary>
        internal static ObjectSubscriptionInfo CreateOrUpdateObjectSubscription(
            uint orgId,
            RepId repId,
            SubscriptionObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID seid,
            string clientMachine)
        {
            IServerSubscriptionHandler handler = GetSubscriptionHandler();

            // Undefined numeric reasons are rejected before any read or write reaches the handler.
            if (!Enum.IsDefined(typeof(ObjectSubscriptionReason), reason))
                throw new ArgumentException("Invalid reason");

            ObjectSubscriptionInfo info;
            // Any exception from the read is swallowed and reported as null, so a null result
            // means only that nothing was written. The caller cannot tell a failed read from a
            // failed write.
            try
            {
                info = handler.GetObjectSubscription(
                    orgId, repId, (ObjectType) objectType, objectId, seid, clientMachine);
            }
            catch
            {
                return null;
            }

            // If there is a higher subscription already present
            if (info != null && info.Reason >= reason)
                return info;

            // A failure in create or update also yields null rather than an exception.
            try
            {
                // Update the reason with the highest level of subscription change
                return info == null ? handler.CreateObjectSubscription(
                        orgId, repId, (ObjectType) objectType, objectId, reason, seid, clientMachine)
                    : handler.UpdateObjectSubscription(
                        orgId, repId, (ObjectType) objectType, objectId, reason, seid, clientMachine);
            }
            catch
            {
                return null;
            }
        }

        List<ObjectSubscriptionModel> ISubscriptionsQuery.GetObjectSubscriptions(
            string organization,
            RepId repId,
            SubscriptionObjectType objectType,
            long objectId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            List<ObjectSubscriptionModel> result = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetObjectSubscriptions(organization, repId, objectType, objectId, seid, CmEnvironment.MachineName));

            return result;
        }

        private List<ObjectSubscriptionModel> GetObjectSubscriptions(
            string organization,
            RepId repId,
            SubscriptionObjectType objectType,
            long objectId,
            SEID seid,
            string clientMachine)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // All subscriptions on the object are fetched, one info per subscriber.
            List<ObjectSubscriptionInfo> infos = GetSubscriptionHandler().GetObjectSubscriptions(
                orgId, repId, (ObjectType) objectType, objectId, seid, clientMachine);

            // The SEIDs are collected first so that every name is resolved in one batch call
            // instead of once per subscription.
            SEID[] seids = new SEID[infos.Count];
            for (int i = 0; i < infos.Count; i++)
                seids[i] = infos[i].User;

            Dictionary<SEID, string> seidToNames = mSeidNameResolver.ResolveSeidNames(organization, seids);

            List<ObjectSubscriptionModel> result = new List<ObjectSubscriptionModel>(infos.Count);
            foreach (ObjectSubscriptionInfo info in infos)
            {
                // If the resolver did not return this SEID, seidName stays null. The model then
                // carries a null name, and GetConditionalGroupMembers returns null even for a
                // group.
                seidToNames.TryGetValue(info.User, out string seidName);

                result.Add(new ObjectSubscriptionModel(
                    seidName,
                    info.User.IsGroup,
                    GetConditionalGroupMembers(orgId, seidName, info.User.IsGroup, seid),
                    (SubscriptionObjectType)info.ObjectType,
                    info.ObjectId,
                    (SubscriptionReasonEnum) info.Reason));
            }

            return result;
        }

        void ISubscriptionsQuery.RemoveObjectSubscription(
            string organization,
            RepId repId,
            SubscriptionObjectType objectType,
            long objectId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => RemoveObjectSubscription(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    (ObjectType) objectType,
                    objectId,
                    seid,
                    CmEnvironment.MachineName));
        }

        /// <summary>
        /// Both branches end with a stored UserIsUnsubscribed row. Afterwards
        /// CreateOrUpdateObjectSubscription leaves that row unchanged for any reason whose value is
        /// not greater.
        /// </summary>
        private static void RemoveObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID seid,
            string clientMachine)
        {
            IServerSubscriptionHandler handler = GetSubscriptionHandler();

            // to remove a user's subscription we change the reason to the highest level - 'UserIsUnsubscribed'
            ObjectSubscriptionInfo info = handler.GetObjectSubscription(
                orgId, repId, objectType, objectId, seid, clientMachine);

            // With no existing row, one is still created so that the opt-out is recorded for later
            // automatic subscriptions to respect.
            if (info == null)
            {
                // 'pseudo' remove the subscription, object still exists but is set to the highest
                // level of subscription change
                handler.CreateObjectSubscription(
                    orgId, repId, objectType, objectId, ObjectSubscriptionReason.UserIsUnsubscribed, seid, clientMachine);
                return;
            }

            // 'pseudo' remove subscription
            handler.UpdateObjectSubscription(
                orgId, repId, objectType, objectId, ObjectSubscriptionReason.UserIsUnsubscribed, seid, clientMachine);
        }

        /// <summary>
        /// Returns null for plain users and for unresolved names. For a group, it asks the security
        /// handler for the members of that group name, passing true as given, and copies out only
        /// their names.
        /// </summary>
        private static string[] GetConditionalGroupMembers(uint orgId, string user, bool isGroup, SEID seid)
        {
            if (!isGroup || user == null)
                return null;

            SecurityMember[] members = GetSecurityHandler().GetGroupMembers(
                orgId, user, true, seid, CmEnvironment.MachineName);

            string[] result = new string[members.Length];
            for (int i = 0; i < members.Length; i++)
                result[i] = members[i].Name;

            return result;
        }

        private static IServerSubscriptionHandler GetSubscriptionHandler()
        {
            // The handler is looked up by service name on every call rather than cached. The cast
            // throws if the registered service does not implement the interface.
            return (IServerSubscriptionHandler)ServiceGarage.Get().FindExternalService("SubscriptionHandler");
        }

        private static IServerSecurityHandler GetSecurityHandler()
        {
            return (IServerSecurityHandler)ServiceGarage.Get().FindExternalService("SecurityHandler");
        }

        private readonly SeidNameResolver mSeidNameResolver;
    }
}
