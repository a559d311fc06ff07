/*
 * Turns each ILinkHandler call into a request message that names the repository and the link, then
 * hands it to the invoker given at construction. The invoker gets an empty response message and
 * the matching PlasticMethods code, and the method returns the link data read back from that
 * response. The server and invoker are fixed for the proxy's lifetime and are shared by every
 * call.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of ILinkHandler: each call is one request and response with the server.
    /// </summary>
    public class LinkHandlerProxy : ILinkHandler, IPlasticProtocolProxy
    {
        public LinkHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        LinkInfo ILinkHandler.GetLinkInfo(RepId repId, long linkId)
        {
            GetLinkInfoMessage request = new GetLinkInfoMessage();
            request.RepId = repId;
            request.LinkId = linkId;

            // The response starts empty and its LinkInfo is read only after Invoke returns, so the
            // result is whatever the exchange left in it.
            LinkInfoResponseMessage response = new LinkInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLinkInfo, request, response);

            return response.LinkInfo;
        }

        /// <summary>
        /// Same exchange as GetLinkInfo, but the link is found by name through its own message and
        /// method code; both lookups share LinkInfoResponseMessage.
        /// </summary>
        LinkInfo ILinkHandler.GetLinkInfoByName(RepId repId, string lnkName)
        {
            GetLinkInfoByNameMessage request = new GetLinkInfoByNameMessage();
            request.RepId = repId;
            request.LinkName = lnkName;

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLinkInfoByName, request, response);

            return response.LinkInfo;
        }

        LinkInfo[] ILinkHandler.GetLinkList(RepId repId)
        {
            GetLinkListMessage request = new GetLinkListMessage();
            request.RepId = repId;

            // The list uses its own array response type rather than LinkInfoResponseMessage.
            LinkInfoArrayResponseMessage response = new LinkInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLinkList, request, response);

            return response.LinkInfoArray;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
