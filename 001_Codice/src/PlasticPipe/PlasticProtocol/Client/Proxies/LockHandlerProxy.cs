using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// LockHandlerProxy proxy object implements the Client LockHandler interface.
    /// </summary>
    public class LockHandlerProxy : ILockHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Like the other proxies, it holds a server and a transport and forwards each call through
        /// them.
        /// </summary>
        private PlasticProtocol.Client.PlasticServer mServer;
        private IInvokeMethod mInvokeMethod;
        public LockHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region ILockHandler implementation

        ///<Summary>
        /// Retrieves all the locks in the system and list them in the LockInfo codified object.
        ///</Summary>
        IList<LockInfo> ILockHandler.ListLocks()
        {
            // Listing locks takes no arguments, so an empty request message is sent.
            VoidMessage request = new VoidMessage();
            LocksListResponseMessage response = new LocksListResponseMessage();

            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.ListLocks, request, response);

            return response.Locks;
        }

        ///<Summary>
        /// Creates the submitted locks.
        ///</Summary>
        void ILockHandler.Lock(LockItem[] locks, string wkName)
        {
            // All locks in the array go in one request, together with the workspace name.
            LockMessage request = new LockMessage();
            request.Locks = locks;
            request.WkName = wkName;
            VoidMessage response = new VoidMessage();

            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.Lock, request, response);
        }

        ///<Summary>
        /// Deletes the submitted locks.
        ///</Summary>
        void ILockHandler.UnLock(LockItem[] locks)
        {
            // Unlocking sends only the items; no workspace name goes with it.
            UnlockMessage request = new UnlockMessage();
            request.Locks = locks;
            VoidMessage response = new VoidMessage();

            mInvokeMethod.InvokeMethod
              (mServer, PlasticMethods.Unlock, request, response);
        }
        #endregion

        /// <summary>
        /// Returns the IInvokeMethod used by this handler.  
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }
    }
}
