/*
 * Sets and reads the owners of secured objects. SetOwner rejects an unknown owner SEID, stores the
 * new owner through AclStore, then clears the related caches. GetOwner reads the repository
 * server's owner directly from the owner query. For repositories, triggers and repository objects
 * it calls the resolvers held in Resolvers, and any other type returns null.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace SecurityManager
{
    public class Owner
    {
        internal Owner(User user, Resolvers resolvers)
        {
            mUser = user;
            mResolvers = resolvers;
        }

        internal Int64 SetOwner(
            UInt32 orgId,
            SOT sot,
            SEID owner,
            SEID user,
            string machine)
        {
            // Runs before anything is written, so an unknown owner leaves the object unchanged.
            mUser.CheckIsKnownSeid(owner);

            Int64 aclId;

            aclId = AclStore.Get().SetObjectOwner(
                orgId, sot, owner, user, machine);

            // Caches are cleared after the write so that later permission checks see the new
            // owner.
            AclStore.Clear(orgId, sot);

            return aclId;
        }

        internal SEID GetOwner(
            UInt32 orgId,
            SOT sot,
            ObjectType type,
            Guid trId)
        {
            if (sot is SOTRepositoryServer)
                return DataQueryFactory.GetOwnerQuery().
                    GetRepositoryServerOwner(orgId);

            if (sot is SOTRepository)
                return mResolvers.RepositoryOwner.GetOwner(
                    orgId, (SOTRepository)sot);

            if (sot is SOTTrigger)
                return mResolvers.TriggerOwner.GetOwner(
                    orgId, (SOTTrigger)sot);

            if (sot is SOTRepObject)
                return mResolvers.RepObjectOwner.GetOwner(
                    orgId, (SOTRepObject)sot, type, trId);

            return null;
        }

        readonly User mUser;
        readonly Resolvers mResolvers;

        /// <summary>
        /// The resolver fields are volatile, so a reference assigned on one thread is seen by
        /// threads that read it later.
        /// </summary>
        internal class Resolvers
        {
            internal volatile IGetRepositoryOwner RepositoryOwner;
            internal volatile IGetTriggerOwner TriggerOwner;
            internal volatile IGetRepObjectOwner RepObjectOwner;
        }

        public interface IGetRepositoryOwner
        {
            SEID GetOwner(UInt32 orgId, SOTRepository rep);
        }

        public interface IGetTriggerOwner
        {
            SEID GetOwner(UInt32 orgId, SOTTrigger rep);
        }

        public interface IGetRepObjectOwner
        {
            SEID GetOwner(
                UInt32 orgId,
                SOTRepObject rep,
                ObjectType type,
                Guid trId);
        }
    }
}
