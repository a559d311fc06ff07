/*
 * Checks permissions, then hands each subscription call to the next IServerSubscriptionHandler in
 * a chain, which Chain sets once. Repository-level calls first run the project-repository check,
 * then require view permission on the repository unless repId is RepId.Invalid. Object-level calls
 * run the same project-repository check and then require read permission on the object, or on the
 * review's target when the object is a review; a denial throws a CmSecurityAclException naming the
 * object. With nothing chained, each call returns null, or an empty list for
 * GetObjectSubscriptions, without any check. Service start and stop are forwarded to the chained
 * handler when it is also an ICmService.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class SecuredSubscriptionHandler : IServerSubscriptionHandler, IChain, ICmService
    {
        void IChain.Chain(
            object dst,
            string interfaceName)
        {
            // Links for other interfaces are ignored, and the first handler given is kept; later
            // Chain calls do not replace it.
            if (interfaceName != "IServerSubscriptionHandler")
                return;

            if (mChained != null)
                return;

            // The cast throws InvalidCastException when dst does not implement
            // IServerSubscriptionHandler.
            mChained = (IServerSubscriptionHandler)dst;
        }

        #region ICmService Members

        public void InitService()
        {
            // Does nothing when the chained handler is missing or is not an ICmService.
            ICmService asService = mChained as ICmService;
            if (asService == null)
                return;

            asService.InitService();
        }

        void ICmService.ShutdownService()
        {
            ICmService asService = mChained as ICmService;
            if (asService == null)
                return;

            asService.ShutdownService();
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
            // Without a chained handler nothing is checked and nothing is created.
            if (mChained == null)
                return null;

            // Runs before the permission check and before delegation, as in every method here that
            // reaches the chained handler.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // RepId.Invalid skips the repository permission check, so the call reaches the chained
            // handler with only the project-repository check done.
            if (!repId.Equals(RepId.Invalid))
            {
                // View is the permission required here, even though this call creates a
                // subscription rather than reading one.
                SecuredRepositoryHandler.CheckRepositoryPermission(
                    orgId, repId, Permissions.view, user, clientMachine);
            }

            return mChained.CreateSubscription(
                orgId, repId, type, user, clientMachine);
        }

        SubscriptionInfo IServerSubscriptionHandler.GetSubscription(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!repId.Equals(RepId.Invalid))
            {
                SecuredRepositoryHandler.CheckRepositoryPermission(
                    orgId, repId, Permissions.view, user, clientMachine);
            }

            return mChained.GetSubscription(orgId, repId, user, clientMachine);
        }

        SubscriptionInfo IServerSubscriptionHandler.UpdateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!repId.Equals(RepId.Invalid))
            {
                // Updating asks for the same view permission as creating and reading.
                SecuredRepositoryHandler.CheckRepositoryPermission(
                    orgId, repId, Permissions.view, user, clientMachine);
            }

            return mChained.UpdateSubscription(
                orgId, repId, type, user, clientMachine);
        }

        ObjectSubscriptionInfo IServerSubscriptionHandler.GetObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // Object subscriptions need read permission; a false result becomes an exception, not
            // a null return.
            if (!CheckObjectPermission(
                    orgId, repId, objectType, objectId,
                    Permissions.read, user, clientMachine))
            {
                throw BuildNoPermissionOnTarget(
                    repId,
                    objectType,
                    objectId,
                    Permissions.read);
            }

            return mChained.GetObjectSubscription(
                orgId, repId, objectType, objectId, user, clientMachine);
        }

        List<ObjectSubscriptionInfo> IServerSubscriptionHandler.
            GetObjectSubscriptions(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine)
        {
            // Returns an empty list rather than null, unlike the other methods when nothing is
            // chained.
            if (mChained == null)
                return new List<ObjectSubscriptionInfo>(0);

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!CheckObjectPermission(
                    orgId, repId, objectType, objectId,
                    Permissions.read, user, clientMachine))
            {
                throw BuildNoPermissionOnTarget(
                    repId,
                    objectType,
                    objectId,
                    Permissions.read);
            }

            return mChained.GetObjectSubscriptions(
                orgId, repId, objectType, objectId, user, clientMachine);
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
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!CheckObjectPermission(
                    orgId, repId, objectType, objectId,
                    Permissions.read, user, clientMachine))
            {
                throw BuildNoPermissionOnTarget(
                    repId,
                    objectType,
                    objectId,
                    Permissions.read);
            }

            return mChained.CreateObjectSubscription(
                orgId, repId, objectType, objectId, reason, user, clientMachine);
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
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!CheckObjectPermission(
                    orgId, repId, objectType, objectId,
                    Permissions.read, user, clientMachine))
            {
                throw BuildNoPermissionOnTarget(
                    repId,
                    objectType,
                    objectId,
                    Permissions.read);
            }

            return mChained.UpdateObjectSubscription(
                orgId, repId, objectType, objectId, reason, user, clientMachine);
        }

        #endregion

        /// <summary>
        /// A review is checked through its target: the review is loaded to get TargetId and
        /// TargetType, and permission on that target decides. Every other object type is checked
        /// directly on objectId. Both paths use the implicit transaction constant.
        /// </summary>
        private static bool CheckObjectPermission(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            Permissions perm,
            SEID user,
            string clientMachine)
        {
            System.Guid transaction = Constants.IMPLICIT_TRANSACTION;

            if (objectType != ObjectType.Review)
            {
                return SecuredReviewHandler.CheckReviewTargetPermission(
                    orgId,
                    repId,
                    objectId,
                    objectType,
                    perm,
                    transaction,
                    user,
                    clientMachine);
            }

            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(
                orgId, repId, objectId);

            // A review id that cannot be found throws CmException instead of returning false.
            if (reviewInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", objectId);

            return SecuredReviewHandler.CheckReviewTargetPermission(
                    orgId,
                    repId,
                    reviewInfo.TargetId,
                    reviewInfo.TargetType,
                    perm,
                    transaction,
                    user,
                    clientMachine);
        }

        /// <summary>
        /// Builds the target label by object type, e.g. changeset 42 gives "cs:42@rep:" followed by
        /// repId's string form; branches use "brid", reviews "cr" and any other type "id".
        /// </summary>
        private static CmSecurityAclException BuildNoPermissionOnTarget(
            RepId repId,
            ObjectType objectType,
            long objectId,
            Permissions perm)
        {
            // Every caller here passes Permissions.read.
            string operation = perm.ToString();
            string target;

            switch (objectType)
            {
                case ObjectType.ChangeSet:
                    target = string.Format("cs:{0}@rep:{1}",
                        objectId, repId);
                    break;
                case ObjectType.Branch:
                    target = string.Format("brid:{0}@rep:{1}",
                        objectId, repId);
                    break;
                case ObjectType.Review:
                    target = string.Format("cr:{0}@rep:{1}",
                        objectId, repId);
                    break;
                default:
                    target = string.Format("id:{0}@rep:{1}",
                        objectId, repId);
                    break;
            }

            return new CmSecurityAclException(
                "SECURITY_NO_PERM_FOR_OPERATION",
                operation,
                target,
                repId);
        }

        /// <summary>
        /// Set once by Chain; while null, every interface method returns without checking or
        /// delegating.
        /// </summary>
        private IServerSubscriptionHandler mChained; 
    }
}
