using System;
using System.Net.Http;

using Codice.CM.Server.Net;

namespace DatalayerFs.Cloud
{
    internal static class BuildGitLfsHttpClient
    {
        // Only connections to the allowed addresses are accepted, so a manipulated
        // redirect can not reach internal networks that are not allowed.
        internal static HttpClient Build(
            AllowedInternalNetworks allowedInternalNetworks,
            int maxBatchResponseSizeInBytes)
        {
            SocketsHttpHandler socketHandler = new SocketsHttpHandler();
            socketHandler.ConnectTimeout = CONNECT_TIMEOUT;
            // Every connection, including one opened for a redirect, goes through the allowed
            // address check.
            socketHandler.ConnectCallback = (context, ct) =>
                ConnectToAllowedAddress.ConnectAsync(context, allowedInternalNetworks, ct);

            return new HttpClient(socketHandler)
            {
                // the batch API response (one descriptor per object) is bounded;
                // the git lfs bodies are streamed
                MaxResponseContentBufferSize = maxBatchResponseSizeInBytes
            };
        }

        /// <summary>
        /// Bounds only opening the socket; body reads have their own per segment timeout.
        /// </summary>
        static readonly TimeSpan CONNECT_TIMEOUT = TimeSpan.FromSeconds(30);
    }
}
