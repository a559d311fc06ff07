/*
 * Builds an HttpClient for plugs with cookies disabled and a cap on buffered response size,
 * routing each socket connection through ConnectToAllowedAddress.
 */
using System.Net.Http;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.Devops
{
    internal static class BuildPlugHttpClient
    {
        internal static HttpClient Build(
            AllowedInternalNetworks allowedInternalNetworks,
            int maxResponseSizeInBytes)
        {
            SocketsHttpHandler handler = new SocketsHttpHandler
            {
                UseCookies = false,
                ConnectCallback = (context, ct) =>
                    ConnectToAllowedAddress.ConnectAsync(context, allowedInternalNetworks, ct)
            };

            HttpClient httpClient = new HttpClient(handler);
            // Buffered reads of larger response bodies fail instead of growing without bound.
            httpClient.MaxResponseContentBufferSize = maxResponseSizeInBytes;
            return httpClient;
        }
    }
}
