/*
 * Creates an HttpClient whose socket connections are opened through ConnectToAllowedAddress with
 * the given allowed internal networks. It also sets a 30-second connect timeout, a cap on buffered
 * response size and a fixed User-Agent header.
 */
using System;
using System.Net.Http;
using System.Threading;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.Git.Lfs
{
    internal static class BuildGitLfsHttpClient
    {
        const string USER_AGENT = "UnityVersionControl-Server/11.0.16.0";
        static readonly TimeSpan CONNECT_TIMEOUT = TimeSpan.FromSeconds(30);

        internal static HttpClient Build(
            AllowedInternalNetworks allowedInternalNetworks,
            int maxBatchResponseSizeInBytes)
        {
            SocketsHttpHandler handler = new()
            {
                ConnectTimeout = CONNECT_TIMEOUT,
                ConnectCallback = (context, ct) => ConnectToAllowedAddress.ConnectAsync(
                    context,
                    allowedInternalNetworks,
                    ct)
            };

            HttpClient httpClient = new(handler);
            // No overall request timeout is set, so after connecting a request runs until its
            // caller cancels it.
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
            // The value must be positive or the setter throws. Buffered bodies larger than the
            // value fail the request.
            httpClient.MaxResponseContentBufferSize = maxBatchResponseSizeInBytes;
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(USER_AGENT);

            return httpClient;
        }
    }
}
