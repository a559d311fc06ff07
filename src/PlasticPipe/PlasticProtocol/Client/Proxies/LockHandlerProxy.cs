/*
 * Sends lock operations to the server through the invoker given at construction: releasing a set
 * of lock items, and listing locks. Listing can cover one repository and working branch, or every
 * repository. Both listing methods send the same ListLocksMessage with the ListLocks method code
 * and differ only in the fields they fill. Unlock has no result, so its VoidMessage response only
 * completes the exchange.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of ILockHandler: each call is one request and response with the server.
    /// </summary>
    public class LockHandlerProxy : ILockHandler, IPlasticProtocolProxy
    {
        public LockHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        void ILockHandler.UnLock(LockItem[] locks)
        {
            UnlockMessage request = new UnlockMessage();
            request.Locks = locks;

            // Nothing is read back after Invoke; the method returns as soon as the exchange ends.
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.Unlock, request, response);
        }

        /// <summary>
        /// Without a repository the server lists the locks of every repository.
        /// </summary>
        List<LockInfo> ILockHandler.ListAllLocks(ListLockOptions options)
        {
            ListLocksMessage request = new ListLocksMessage();
            // RepId.Invalid is what asks for all repositories, and WorkingBranchId is left at the
            // message's default because no branch applies.
            request.RepId = RepId.Invalid;
            request.Options = options;

            LocksListResponseMessage response = new LocksListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ListLocks, request, response);

            return response.Locks;
        }

        /// <summary>
        /// Same request as ListAllLocks, but scoped to a real repository id and a working branch
        /// id.
        /// </summary>
        List<LockInfo> ILockHandler.ListLocks(RepId repId, long workingBranchId, ListLockOptions options)
        {
            ListLocksMessage request = new ListLocksMessage();
            request.RepId = repId;
            request.WorkingBranchId = workingBranchId;
            request.Options = options;

            LocksListResponseMessage response = new LocksListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ListLocks, request, response);

            return response.Locks;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
