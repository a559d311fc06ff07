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
                if (mStubByMethod.TryGetValue(method, out result))
                    return result;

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
            switch (handlerName)
            {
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

        readonly List<IStub> mStubs = new List<IStub>();
        readonly Dictionary<PlasticMethods, IStub> mStubByMethod =
            new Dictionary<PlasticMethods, IStub>();

        static readonly ILog mLog = LogManager.GetLogger("StubList");
    }
}
