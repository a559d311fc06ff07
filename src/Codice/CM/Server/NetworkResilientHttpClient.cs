/*
 * Wraps an HttpClient, retries sends that fail because the host is unreachable, and exposes
 * selected HttpClient settings as pass-through properties. SendWithRetriesAsync builds a fresh
 * request for every attempt through the supplied factory. It retries only when the exception wraps
 * a SocketException whose code CmSocketError classifies as host-unreachable. Waits between
 * attempts start at 100 ms and double up to 3200 ms.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class NetworkResilientHttpClient
    {
        public TimeSpan Timeout
        {
            get { return mHttpClient.Timeout; }
            set { mHttpClient.Timeout = value; }
        }

        public Uri BaseAddress
        {
            get { return mHttpClient.BaseAddress; }
            set { mHttpClient.BaseAddress = value; }
        }

        public System.Net.Http.Headers.HttpRequestHeaders DefaultRequestHeaders
        {
            get { return mHttpClient.DefaultRequestHeaders; }
        }

        public Version DefaultRequestVersion
        {
            get { return mHttpClient.DefaultRequestVersion; }
            set { mHttpClient.DefaultRequestVersion = value; }
        }

        public long MaxResponseContentBufferSize
        {
            get { return mHttpClient.MaxResponseContentBufferSize; }
            set { mHttpClient.MaxResponseContentBufferSize = value; }
        }

        /// <summary>
        /// The client is supplied by the caller and this class never disposes it.
        /// </summary>
        public NetworkResilientHttpClient(HttpClient httpClient)
        {
            mHttpClient = httpClient;
        }

        /// <summary>
        /// Returns as soon as the response headers arrive; the caller owns the response and its
        /// content stream. With the default of 6 retries there are up to 7 attempts and up to 6300
        /// ms of waiting (100+200+400+800+1600+3200).
        /// </summary>
        public async Task<HttpResponseMessage> SendWithRetriesAsync(
            Func<HttpRequestMessage> buildRequestFunc,
            int maxRetries = 6,
            CancellationToken cancellationToken = default)
        {
            int retries = 0;

            while (true)
            {
                try
                {
                    // A factory is needed because an HttpRequestMessage cannot be sent twice. Each
                    // attempt's request is disposed once its send completes or fails.
                    using (HttpRequestMessage req = buildRequestFunc())
                    {
                        return await mHttpClient.SendAsync(req,
                            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // Failures whose inner exception is not a SocketException are rethrown
                    // unchanged, without logging or retry.
                    if (ex.InnerException is not System.Net.Sockets.SocketException socketEx)
                        throw;

                    if (!CmSocketError.IsHostUnreachableSocketError(socketEx.SocketErrorCode))
                    {
                        mLog.ErrorFormat("Request failed with SocketErrorCode {0}. Not retrying.", socketEx.SocketErrorCode);
                        throw;
                    }

                    if (retries >= maxRetries)
                    {
                        mLog.ErrorFormat("Request failed with SocketErrorCode {0}. Max retries reached.", socketEx.SocketErrorCode);
                        throw;
                    }

                    mLog.ErrorFormat("Request failed with SocketErrorCode {0}. Retrying...", socketEx.SocketErrorCode);

                    // If cancellation is requested during the wait, Task.Delay throws and the loop
                    // ends with that exception.
                    await DelayRetry(retries, cancellationToken);
                    retries++;
                }
            }
        }

        static Task DelayRetry(int retryCount, CancellationToken cancellationToken)
        {
            // The index is clamped to the last entry, so every retry count from 5 upward waits
            // 3200 ms.
            int delay = RETRY_WAIT_TIME[Math.Min(retryCount, RETRY_WAIT_TIME.Length - 1)];
            return Task.Delay(delay, cancellationToken);
        }

        readonly HttpClient mHttpClient;

        static readonly int[] RETRY_WAIT_TIME = [100, 200, 400, 800, 1600, 3200];
        static readonly ILog mLog = LogManager.GetLogger("NetworkResilientHttpClient");
    }
}
