using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Forwards cached object data requests to the server in a single call.
    /// </summary>
    public class CacheHandlerProxy :
        ICacheHandler,
        IPlasticProtocolProxy
    {
        public CacheHandlerProxy(PlasticServer server, IClientTransport clientTransport)
        {
            mServer = server;
            mClientTransport = clientTransport;
        }

        #region ICacheHandler

        /// <summary>
        /// All four arguments go into one message untouched; matching revIds, types and segments up
        /// is not checked here.
        /// </summary>
        DataPacket ICacheHandler.GetObjectsData(
            RepositoryInfo repInfo,
            LongArray revIds,
            EnumDataType[] types,
            ULongArray segments)
        {
            GetObjectsDataFromCacheHandlerMessage msg = new GetObjectsDataFromCacheHandlerMessage();
            msg.RepInfo = repInfo;
            msg.RevIds = revIds;
            msg.Types = types;
            msg.Segments = segments;

            DataPacketMessage result = new DataPacketMessage();

            mClientTransport.InvokeMethod(mServer, PlasticMethods.GetObjectsDataFromCacheHandler, msg, result);

            // The packet is returned as received, with no unpacking by revision or type.
            return result.DataPacket;
        }

        #endregion

        #region IPlasticProtocolProxy

        IClientTransport IPlasticProtocolProxy.GetTransport()
        {
            return mClientTransport;
        }

        #endregion

        PlasticServer mServer;
        IClientTransport mClientTransport;
    }
}
