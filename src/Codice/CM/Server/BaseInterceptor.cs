/*
 * Holds one handler per server interface, filled by Chain calls that each pass an object together
 * with the interface name it is registered under, and starts and stops those handlers as a group.
 * Chain has to run for every handler before InitService, because InitService reaches only the
 * fields set so far. The mbIsInitialized flag pairs InitService with ShutdownService, so each does
 * its work once per transition and a repeated call returns at once. ShutdownService also shuts
 * down the TransactionManager after the handlers.
 */
using PlasticPipe.Server;

using Codice.LogWrapper;
using Codice.CM.Interfaces;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class BaseInterceptor : IChain, ICmService
    {
        /// <summary>
        /// Each field starts null and keeps the first non-null object chained under its interface
        /// name; it stays null if that name is never chained.
        /// </summary>
        protected IServerItemHandler mItemHandler;
        protected IServerRepositoryHandler mRepHandler;
        protected IServerAttributeHandler mAttributeHandler;
        protected IServerBranchHandler mBranchHandler;
        protected IServerMarkerHandler mMarkerHandler;
        protected IServerLinkHandler mLinkHandler;
        protected IServerSecurityHandler mSecurityHandler;
        protected IServerReplicationHandler mReplicationHandler;
        protected IServerInfoHandler mInfoHandler;
        protected IServerTriggerHandler mTriggerHandler;
        protected IServerReviewHandler mReviewHandler;
        protected IServerLockHandler mLockHandler;
        /// <summary>
        /// mForwardHandler is chained like the other fields, but InitService and ShutdownService
        /// never touch it, so this class makes no lifecycle calls on it.
        /// </summary>
        protected IForwardHandler mForwardHandler;
        protected IServerCloudWorkspaceHandler mCloudWorkspaceHandler;
        protected IServerSubscriptionHandler mSubscriptionHandler;

        /// <summary>
        /// Each line reassigns a field from Check, which changes only the field whose name equals
        /// interfaceName, and only while that field is null; every other field gets its own value
        /// back. The cast is then applied to dst, so a dst that lacks the named interface throws
        /// InvalidCastException. Example: Chain(a, "IServerLockHandler") followed by Chain(b,
        /// "IServerLockHandler") leaves mLockHandler as a.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            mSecurityHandler = (IServerSecurityHandler)Check(
                mSecurityHandler, "IServerSecurityHandler", interfaceName, dst);
            mItemHandler = (IServerItemHandler)Check(
                mItemHandler, "IServerItemHandler", interfaceName, dst);
            mRepHandler = (IServerRepositoryHandler)Check(
                mRepHandler, "IServerRepositoryHandler", interfaceName, dst);
            mAttributeHandler = (IServerAttributeHandler)Check(
                mAttributeHandler, "IServerAttributeHandler", interfaceName, dst);
            mBranchHandler = (IServerBranchHandler)Check(
                mBranchHandler, "IServerBranchHandler", interfaceName, dst);
            mMarkerHandler = (IServerMarkerHandler)Check(
                mMarkerHandler, "IServerMarkerHandler", interfaceName, dst);
            mLinkHandler = (IServerLinkHandler)Check(
                mLinkHandler, "IServerLinkHandler", interfaceName, dst);

            mReplicationHandler = (IServerReplicationHandler)Check(
                mReplicationHandler, "IServerReplicationHandler", interfaceName, dst);

            mInfoHandler = (IServerInfoHandler)Check(
                mInfoHandler, "IServerInfoHandler", interfaceName, dst);

            mTriggerHandler = (IServerTriggerHandler)Check(
                mTriggerHandler, "IServerTriggerHandler", interfaceName, dst);

            mReviewHandler = (IServerReviewHandler)Check(
                mReviewHandler, "IServerReviewHandler", interfaceName, dst);

            mLockHandler = (IServerLockHandler)Check(
                mLockHandler, "IServerLockHandler", interfaceName, dst);

            mForwardHandler = (IForwardHandler)Check(
                mForwardHandler, "IForwardHandler", interfaceName, dst);

            mCloudWorkspaceHandler = (IServerCloudWorkspaceHandler)Check(
                mCloudWorkspaceHandler, "IServerCloudWorkspaceHandler", interfaceName, dst);

            mSubscriptionHandler = (IServerSubscriptionHandler)Check(
                mSubscriptionHandler, "IServerSubscriptionHandler", interfaceName, dst);
        }

        public void InitService()
        {
            // The flag is set before any handler starts, so a handler that calls back into this
            // method returns at once. If a handler throws, the flag stays true, the remaining
            // handlers are skipped, and a later call does not retry them.
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;

            // Security starts first here; shutdown uses a different order, with the repository
            // handler first and security seventh.
            InitService(mSecurityHandler);
            InitService(mRepHandler);
            InitService(mItemHandler);
            InitService(mAttributeHandler);
            InitService(mBranchHandler);
            InitService(mMarkerHandler);
            InitService(mLinkHandler);
            InitService(mReplicationHandler);
            InitService(mInfoHandler);
            InitService(mTriggerHandler);
            InitService(mReviewHandler);
            InitService(mLockHandler);
            InitService(mCloudWorkspaceHandler);
            InitService(mSubscriptionHandler);
        }

        public virtual void ShutdownService()
        {
            if (!mbIsInitialized)
                return;

            mbIsInitialized = false;

            ShutdownService(mRepHandler);
            ShutdownService(mItemHandler);
            ShutdownService(mAttributeHandler);
            ShutdownService(mBranchHandler);
            ShutdownService(mMarkerHandler);
            ShutdownService(mLinkHandler);
            ShutdownService(mSecurityHandler);
            ShutdownService(mReplicationHandler);
            ShutdownService(mInfoHandler);
            ShutdownService(mTriggerHandler);
            ShutdownService(mReviewHandler);
            ShutdownService(mLockHandler);
            ShutdownService(mCloudWorkspaceHandler);
            ShutdownService(mSubscriptionHandler);

            // The transaction manager is shut down only after the handlers have been stopped, and
            // only when this instance was initialized.
            TransactionManager.Get().Shutdown();
        }

        object Check(
            object obj, string WantedInterfaceName,
            string interfaceName, object dst)
        {
            // The comparison is exact and case-sensitive. A non-null obj is returned even when the
            // names match, so an earlier registration is never replaced.
            if (interfaceName == WantedInterfaceName)
                if (obj == null)
                    return dst;
            return obj;
        }

        void InitService(object handler)
        {
            // Handlers that do not implement ICmService, and null fields, are skipped. An object
            // chained under several interface names receives one call per field that holds it.
            ICmService srv = handler as ICmService;
            if (srv == null)
                return;

            srv.InitService();
        }

        void ShutdownService(object handler)
        {
            ICmService srv = handler as ICmService;
            if (srv == null)
                return;

            srv.ShutdownService();
        }

        bool mbIsInitialized;
    }
}
