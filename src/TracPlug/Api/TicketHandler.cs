using System;
using System.Net;

using CookComputing.XmlRpc;

namespace TracPlug.Api
{
    /// <summary>
    /// Builds the XML-RPC proxy of the Trac ticket API, and the address of a ticket's page.
    /// </summary>
    internal static class TicketHandler
    {
        internal static string BuildTicketUrl(string url, string projectKey, string taskNumber)
        {
            return string.Format("{0}/ticket/{1}", url.TrimEnd('/'), taskNumber);
        }

        /// <summary>
        /// Authenticated calls go to Trac's "login/rpc" endpoint.
        /// </summary>
        internal static ITicketHandler Create(string url, string user, string password)
        {
            ITicketHandler handler = XmlRpcProxyGen.Create<ITicketHandler>();
            handler.Url = url.TrimEnd('/') + "/login/rpc";
            handler.Credentials = new NetworkCredential(user, password);
            return handler;
        }
    }
}
