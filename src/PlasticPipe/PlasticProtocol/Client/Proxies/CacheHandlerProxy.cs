/*
 * Sends one cache data request to a server and returns the DataPacket it answers with. The server
 * name, repository, revision ids, data types and segments all go into a single request message,
 * and every call reuses the server and invoker given to the constructor.
 */
using System;
using Codice.CM.Common.Serialization;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of ICacheHandler: asks a cache server for object data.
    /// </summary>
    public class CacheHandlerProxy : ICacheHandler, IPlasticProtocolProxy
    {
        public CacheHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        DataPacket ICacheHandler.GetObjectsData(string server, RepId repId, long[] revIds, EnumDataType[] types, ulong[] segments)
        {
            GetObjectsDataFromCacheHandlerMessage request = new GetObjectsDataFromCacheHandlerMessage();
            request.Server = server;
            request.RepId = repId;
            request.RevIds = revIds;
            request.Types = types;
            request.Segments = segments;

            DataPacketMessage response = new DataPacketMessage();

            // The server string travels inside the request and is separate from mServer, which is
            // the endpoint that receives the message.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetObjectsDataFromCacheHandler, request, response);

            return response.DataPacket;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
