using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes the cache server's data request and calls ICacheHandler, which serves the
    /// object data from its cache or from the server the request names.
    /// </summary>
    internal class CacheHandlerStub : IStub
    {
        internal CacheHandlerStub(ICacheHandler handler)
        {
            mCacheHandler = handler;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetObjectsDataFromCacheHandler;
            mMethodRange.End = PlasticMethods.GetObjectsDataFromCacheHandler;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.GetObjectsDataFromCacheHandler:
                    return GetObjectsDataFromCacheHandler(reader, finished);

                default:
                    return null;
            }
        }

        INetworkMessage GetObjectsDataFromCacheHandler(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectsDataFromCacheHandlerMessage requestMsg = new GetObjectsDataFromCacheHandlerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DataPacketMessage rspMessage = new DataPacketMessage();
            rspMessage.DataPacket = mCacheHandler.GetObjectsData(
                requestMsg.Server,
                requestMsg.RepId,
                requestMsg.RevIds,
                requestMsg.Types,
                requestMsg.Segments);
            return rspMessage;
        }

        readonly MethodRange mMethodRange;
        readonly ICacheHandler mCacheHandler;
    }
}
