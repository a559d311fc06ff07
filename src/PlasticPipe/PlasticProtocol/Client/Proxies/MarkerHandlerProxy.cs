/*
 * Forwards each marker operation on a repository to the server as one message per call, through
 * the invoker given at construction. Each method builds a request that carries the repository id
 * plus the operation's own fields. It pairs the request with the response type for its result:
 * BoolResponseMessage, MarkerInfoResponseMessage, MarkerInfoListResponseMessage, or VoidMessage
 * when nothing comes back. It then calls Invoke with the matching PlasticMethods code. Results
 * come back only through the response object, read after Invoke returns. Nothing is kept between
 * calls, so every lookup goes to the server again.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IMarkerHandler: each call is one request and response with the server.
    /// </summary>
    public class MarkerHandlerProxy : IMarkerHandler, IPlasticProtocolProxy
    {
        public MarkerHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        bool IMarkerHandler.CheckMarkerExists(RepId repId, MarkerInfo mkInfo)
        {
            CheckMarkerExistsMessage request = new CheckMarkerExistsMessage();
            request.RepId = repId;
            request.MarkerInfo = mkInfo;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckMarkerExists, request, response);

            return response.Response;
        }

        /// <summary>
        /// The return value is the MarkerInfo taken from the server's response, not the mkInfo that
        /// was passed in.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(RepId repId, MarkerInfo mkInfo)
        {
            CreateMarkerMessage request = new CreateMarkerMessage();
            request.RepId = repId;
            request.MarkerInfo = mkInfo;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateMarker, request, response);

            return response.MarkerInfo;
        }

        /// <summary>
        /// Overload that also sends a creation time as UTC ticks; it has its own message type and
        /// method code, so the two overloads reach different server methods.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(RepId repId, MarkerInfo mkInfo, ulong utcTimeTicks)
        {
            CreateMarkerWithUtcTimeTicksMessage request = new CreateMarkerWithUtcTimeTicksMessage();
            request.RepId = repId;
            request.MarkerInfo = mkInfo;
            request.UtcTimeTicks = utcTimeTicks;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateMarkerWithUtcTimeTicks, request, response);

            return response.MarkerInfo;
        }

        /// <summary>
        /// The marker is named by id only; the void response means the caller gets no confirmation
        /// value back.
        /// </summary>
        void IMarkerHandler.DeleteMarker(RepId repId, long markerId)
        {
            DeleteMarkerMessage request = new DeleteMarkerMessage();
            request.RepId = repId;
            request.MarkerId = markerId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteMarker, request, response);
        }

        /// <summary>
        /// Renames by id, so the old name is not needed in the request.
        /// </summary>
        void IMarkerHandler.RenameMarker(RepId repId, long markerId, string newName)
        {
            RenameMarkerMessage request = new RenameMarkerMessage();
            request.RepId = repId;
            request.MarkerId = markerId;
            request.NewName = newName;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RenameMarker, request, response);
        }

        /// <summary>
        /// Names the marker by id and the target changeset by csetId; neither is checked here
        /// before the request goes out.
        /// </summary>
        void IMarkerHandler.MarkChangeset(RepId repId, long markerId, long csetId)
        {
            MarkChangesetMessage request = new MarkChangesetMessage();
            request.RepId = repId;
            request.MarkerId = markerId;
            request.CsetId = csetId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.MarkChangeset, request, response);
        }

        /// <summary>
        /// Lookup by id and lookup by name use separate messages and method codes but share
        /// MarkerInfoResponseMessage.
        /// </summary>
        MarkerInfo IMarkerHandler.GetMarkerInfo(RepId repId, long markerId)
        {
            GetMarkerInfoMessage request = new GetMarkerInfoMessage();
            request.RepId = repId;
            request.MarkerId = markerId;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMarkerInfo, request, response);

            return response.MarkerInfo;
        }

        MarkerInfo IMarkerHandler.GetMarkerInfoByName(RepId repId, string markerName)
        {
            GetMarkerInfoByNameMessage request = new GetMarkerInfoByNameMessage();
            request.RepId = repId;
            request.MarkerName = markerName;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMarkerInfoByName, request, response);

            return response.MarkerInfo;
        }

        /// <summary>
        /// Returns the array straight from the response, with no copy or filtering.
        /// </summary>
        MarkerInfo[] IMarkerHandler.GetMarkerList(RepId repId)
        {
            GetMarkerListMessage request = new GetMarkerListMessage();
            request.RepId = repId;

            MarkerInfoListResponseMessage response = new MarkerInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMarkerList, request, response);

            return response.MarkerInfoList;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
