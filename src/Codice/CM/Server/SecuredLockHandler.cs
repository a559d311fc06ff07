/*
 * Wraps the next lock handler in the chain and checks that the calling user can log in to the
 * organization before forwarding each unlock or lock-listing request. Service start and stop are
 * forwarded only when the chained handler also implements ICmService.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using SecurityManager;
using Codice.CM.Interfaces;
using PlasticPipe.Server;

namespace Codice.CM.Server
{
    public class SecuredLockHandler : IChain, ICmService, IServerLockHandler
    {
        // Chain interface
        public void Chain(object dst, string interfaceName)
        {
            // Only the first handler offered under IServerLockHandler is kept.
            if (interfaceName == "IServerLockHandler" && mChained == null)
            {
                mChained = (IServerLockHandler)dst;
            }
        }

        // ICmService interface
        public void InitService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        // IServerLockHandler interface
        public void UnLock(
            uint orgId,
            LockItem[] locks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Without a chained handler, UnLock does nothing and the list methods return null; in
            // those cases no security check runs.
            if (mChained == null)
                return;

            // The login check runs before delegation, so if it throws, the request never reaches
            // the chained handler.
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            mChained.UnLock(orgId, locks, trId, user, clientMachine);
        }

        public List<LockInfo> ListAllLocks(
            uint orgId, ListLockOptions options, Guid trId, SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.ListAllLocks(orgId, options, trId, user, clientMachine);
        }

        public List<LockInfo> ListLocks(
            uint orgId,
            RepId repId,
            long workingBranchId,
            ListLockOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.ListLocks(
                orgId, repId, workingBranchId, options, trId, user, clientMachine);
        }

        private IServerLockHandler mChained;
    }
}
