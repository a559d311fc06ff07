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
        public CacheHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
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

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectsDataFromCacheHandler, msg, result);

            // The packet is returned as received, with no unpacking by revision or type.
            return result.DataPacket;
        }

        #endregion

        #region IPlasticProtocolProxy

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
