/*
 * Serves subscription calls straight from storage: create and update go to the store from
 * SubscriptionStoreFactory, and reads go to the query from SubscriptionQueryFactory. The
 * clientMachine argument is accepted but not passed on, and no permission check is made here.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public class SubscriptionHandler : IServerSubscriptionHandler, IChain, ICmService
    {
        #region IChain methods
        
        /// <summary>
        /// Keeps only the first handler given for IServerSubscriptionHandler; other interface names
        /// are ignored.
        /// </summary>
        public void Chain(
            object dst,
            string interfaceName)
        {
            if (interfaceName != "IServerSubscriptionHandler")
                return;

            if (mChained != null)
                return;

            mChained = (IServerSubscriptionHandler)dst;
        }

        #endregion

        #region ICmService Members

        /// <summary>
        /// Synchronized locks on this instance for the call, so concurrent InitService calls run
        /// one at a time; calls after the first leave the flag set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void ICmService.InitService()
        {
            if (mIsInitialized)
                return;

            mIsInitialized = true;
        }

        /// <summary>
        /// Not synchronized; it clears the flag so a later InitService sets it again.
        /// </summary>
        void ICmService.ShutdownService()
        {
            mIsInitialized = false;
        }

        #endregion

        #region IServerSubscriptionHandler Members

        SubscriptionInfo IServerSubscriptionHandler.CreateSubscription(
            uint orgId, 
            RepId repId, 
            SubscriptionType type, 
            SEID user, 
            string clientMachine)
        {
            return (SubscriptionStoreFactory.Get().CreateSubscription(
                orgId, repId, type, user));
        }

        SubscriptionInfo IServerSubscriptionHandler.GetSubscription(
            uint orgId, 
            RepId repId, 
            SEID user, 
            string clientMachine)
        {
            // Only org, repository and user identify the subscription.
            return(SubscriptionQueryFactory.Get().GetSubscriptionInfo(
                orgId, repId, user));
        }

        SubscriptionInfo IServerSubscriptionHandler.UpdateSubscription(
            uint orgId, 
            RepId repId, 
            SubscriptionType type, 
            SEID user, 
            string clientMachine)
        {
            return(SubscriptionStoreFactory.Get().UpdateSubscription(
                orgId, repId, type, user));
        }

        ObjectSubscriptionInfo IServerSubscriptionHandler.GetObjectSubscription(
            uint orgId, 
            RepId repId, 
            ObjectType objectType, 
            long objectId, 
            SEID user, 
            string clientMachine)
        {
            return (SubscriptionQueryFactory.Get().GetObjectSubscriptionInfo(
                orgId, repId, objectType, objectId, user));
        }

        /// <summary>
        /// Unlike GetObjectSubscription, the query receives no user, only the org, repository,
        /// object type and object id.
        /// </summary>
        List<ObjectSubscriptionInfo> IServerSubscriptionHandler.GetObjectSubscriptions(
            uint orgId, 
            RepId repId, 
            ObjectType objectType, 
            long objectId, 
            SEID user, 
            string clientMachine)
        {
            return (SubscriptionQueryFactory.Get().GetAllObjectSubscriptions(
                orgId, repId, objectType, objectId));
        }

        ObjectSubscriptionInfo IServerSubscriptionHandler.
            CreateObjectSubscription(
            uint orgId,
            RepId repId, 
            ObjectType objectType, 
            long objectId, 
            ObjectSubscriptionReason reason, 
            SEID user, 
            string clientMachine)
        {
            return (SubscriptionStoreFactory.Get().CreateObjectSubscription(
                orgId, repId, objectType, objectId, reason, user));
        }

        ObjectSubscriptionInfo IServerSubscriptionHandler.
            UpdateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine)
        {
            return (SubscriptionStoreFactory.Get().UpdateObjectSubscription(
                orgId, repId, objectType, objectId, reason, user));
        }

        #endregion

        bool mIsInitialized = false;
        IServerSubscriptionHandler mChained;
    }
}
