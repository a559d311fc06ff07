/*
 * Maps each protocol method to the stub that serves it. The server calls RegisterHandler for each
 * handler it loaded; CreateStub wraps the handler in the stub that matches its service name, and
 * that stub is appended to an ordered list. FindStub answers each incoming method from a
 * per-method cache, which it fills by scanning that list for the first stub that claims the
 * method. A lock on the list guards both the list and the cache, and every registration empties
 * the cache. SetNegotiateActiveDirectory has to be called before the security handler is
 * registered, because its stub receives the value when it is built.
 */
using System.Collections.Generic;

using Codice.Accelerator.Interfaces;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// The stubs of the handlers the server publishes, by the handler's service name. A method
    /// is served by the first registered stub that claims it.
    /// </summary>
    public class StubList : ConnectionFromClient.IStubList
    {
        /// <summary>
        /// Only the security handler stub uses this value, and CreateStub passes it into that
        /// stub's constructor. Setting it after that stub exists does not reach it.
        /// </summary>
        public void SetNegotiateActiveDirectory(
            SecurityHandlerStub.INegotiateActiveDirectory negotiateActiveDirectory)
        {
            mNegotiateActiveDirectory = negotiateActiveDirectory;
        }

        /// <summary>
        /// A handler that the server did not load (null) or a name without a stub is logged and
        /// skipped, so its methods answer MethodNotFound.
        /// </summary>
        public void RegisterHandler(
            string handlerName,
            object handler,
            IGetOrganizationId getOrganizationId)
        {
            if (handler == null)
            {
                mLog.WarnFormat("Handler {0} not available. Its methods won't be served", handlerName);
                return;
            }

            IStub stub = CreateStub(handlerName, handler, getOrganizationId);

            if (stub == null)
            {
                mLog.ErrorFormat("There is no stub for handler {0}", handlerName);
                return;
            }

            // The cache is emptied because it may hold null for a method no stub claimed until
            // now, and the new stub may claim it. Methods already mapped keep their stub, because
            // the new stub is scanned last.
            lock (mStubs)
            {
                mStubs.Add(stub);
                mStubByMethod.Clear();
            }
        }

        IStub ConnectionFromClient.IStubList.FindStub(PlasticMethods method)
        {
            lock (mStubs)
            {
                IStub result;
                // A cached null also counts as a hit, so a method that no stub claims is scanned
                // only once until the next registration.
                if (mStubByMethod.TryGetValue(method, out result))
                    return result;

                // The scan follows registration order, so when two stubs claim a method, the
                // earlier one wins. If none claims it, result keeps the null that the failed
                // TryGetValue left in it, and that null is cached.
                foreach (IStub stub in mStubs)
                {
                    if (!stub.Handles(method))
                        continue;

                    result = stub;
                    break;
                }

                mStubByMethod[method] = result;
                return result;
            }
        }

        IStub CreateStub(
            string handlerName,
            object handler,
            IGetOrganizationId getOrganizationId)
        {
            // The name chooses both the stub type and the interface the handler is cast to. A
            // handler that does not implement that interface makes the cast throw
            // InvalidCastException out of RegisterHandler. An unknown name returns null, which
            // RegisterHandler logs.
            switch (handlerName)
            {
                case "RepositoryHandler":
                    return new RepositoryHandlerStub(
                        (IServerRepositoryHandler)handler, getOrganizationId);
                case "BranchHandler":
                    return new BranchHandlerStub(
                        (IServerBranchHandler)handler, getOrganizationId);
                case "MarkerHandler":
                    return new MarkerHandlerStub(
                        (IServerMarkerHandler)handler, getOrganizationId);
                case "TriggerHandler":
                    return new TriggerHandlerStub(
                        (IServerTriggerHandler)handler, getOrganizationId);
                case "LinkHandler":
                    return new LinkHandlerStub(
                        (IServerLinkHandler)handler, getOrganizationId);
                case "LockHandler":
                    return new LockHandlerStub(
                        (IServerLockHandler)handler, getOrganizationId);
                case "ReviewHandler":
                    return new ReviewHandlerStub(
                        (IServerReviewHandler)handler, getOrganizationId);
                case "InfoHandler":
                    return new InfoHandlerStub(
                        (IServerInfoHandler)handler, getOrganizationId);
                case "ItemHandler":
                    return new ItemHandlerStub(
                        (IServerItemHandler)handler, getOrganizationId);
                case "SecurityHandler":
                    return new SecurityHandlerStub(
                        (IServerSecurityHandler)handler, getOrganizationId,
                        mNegotiateActiveDirectory);
                case "CacheHandler":
                    // This stub, like the forward and key-value stubs, is built without
                    // getOrganizationId.
                    return new CacheHandlerStub((ICacheHandler)handler);
                case "CloudWorkspaceHandler":
                    return new CloudWorkspaceHandlerStub(
                        (IServerCloudWorkspaceHandler)handler, getOrganizationId);
                case "ReplicationHandler":
                    return new ReplicationHandlerStub(
                        (IServerReplicationHandler)handler, getOrganizationId);
                case "ForwardHandler":
                    return new ForwardHandlerStub((IForwardHandler)handler);
                case "SubscriptionHandler":
                    return new SubscriptionHandlerStub(
                        (IServerSubscriptionHandler)handler, getOrganizationId);
                case "AttributeHandler":
                    return new AttributeHandlerStub(
                        (IServerAttributeHandler)handler, getOrganizationId);
                case "KeyValueHandler":
                    return new KeyValueHandlerStub((IKeyValueHandler)handler);
                default:
                    return null;
            }
        }

        SecurityHandlerStub.INegotiateActiveDirectory mNegotiateActiveDirectory;

        /// <summary>
        /// Order matters here: FindStub scans this list front to back.
        /// </summary>
        readonly List<IStub> mStubs = new List<IStub>();
        /// <summary>
        /// Memo from method to stub, where null means no stub claims the method. It is valid only
        /// until the next RegisterHandler.
        /// </summary>
        readonly Dictionary<PlasticMethods, IStub> mStubByMethod =
            new Dictionary<PlasticMethods, IStub>();

        static readonly ILog mLog = LogManager.GetLogger("StubList");
    }
}
