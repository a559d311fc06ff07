/*
 * Maps a handler interface type to the client proxy class that implements it, giving each proxy
 * the same server and invoker. Create<T> passes typeof(T) to the private Create, which tests the
 * type against fifteen supported interfaces in turn and builds the first match. The result is cast
 * with as, so a type that reaches no match comes back as null.
 */
using System;

using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public static class ProxyCreator
    {
        /// <summary>
        /// Builds the proxy for a handler interface. Each proxy gets the same server and invoker,
        /// so all handlers made from one pair share one connection. An interface without a proxy
        /// returns null rather than throwing, so callers must check the result.
        /// </summary>
        public static T Create<T>(
            PlasticServer plasticServer,
            IInvokeMethod invokeMethod) where T : class
        {
            return Create(typeof(T), plasticServer, invokeMethod) as T;
        }

        /// <summary>
        /// Matching uses exact type equality, so a derived interface is not matched even if a
        /// listed proxy would serve it; adding a handler means adding a check here.
        /// </summary>
        static object Create(
            Type handlerType,
            PlasticServer plasticServer,
            IInvokeMethod invokeMethod)
        {
            if (handlerType == typeof(IRepositoryHandler))
                return new RepositoryHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IBranchHandler))
                return new BranchHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(ITriggerHandler))
                return new TriggerHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(ILinkHandler))
                return new LinkHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IAttributeHandler))
                return new AttributeHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IMarkerHandler))
                return new MarkerHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(ILockHandler))
                return new LockHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IReviewHandler))
                return new ReviewHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IItemHandler))
                return new ItemHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IInfoHandler))
                return new InfoHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(ISecurityHandler))
                return new SecurityHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(ICacheHandler))
                return new CacheHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IReplicationHandler))
                return new ReplicationHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(IForwardHandler))
                return new ForwardHandlerProxy(plasticServer, invokeMethod);

            if (handlerType == typeof(ISubscriptionHandler))
                return new SubscriptionHandlerProxy(plasticServer, invokeMethod);

            // Reached for any type with no check above; the generic Create<T> passes this null on
            // unchanged.
            return null;
        }
    }
}
