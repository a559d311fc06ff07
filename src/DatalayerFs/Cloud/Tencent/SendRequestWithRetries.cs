/*
 * Sends an HTTP request with retries, allowing up to MAX_NUM_RETRIES attempts. Only 503 Service
 * Unavailable responses and HttpRequestException are retried, with a quadratic back-off between
 * attempts.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class SendRequestWithRetries
    {
        /// <summary>
        /// The caller passes a delegate rather than a request so each attempt builds a new
        /// HttpRequestMessage, because one message cannot be sent twice. After the fifth attempt
        /// the last 503 response is returned or the last exception is rethrown. Any other exception
        /// propagates at once.
        /// </summary>
        internal static async Task<HttpResponseMessage> SendAsync(Func<CancellationToken, Task<HttpResponseMessage>> sendAsync,
            CancellationToken cancellationToken)
        {
            int retry = 0;
            while (true)
            {
                try
                {
                    HttpResponseMessage response = await sendAsync(cancellationToken);

                    if (!IsTransientError(response.StatusCode) || ++retry == MAX_NUM_RETRIES)
                        return response;

                    // Responses that will be retried are disposed here; the returned response
                    // belongs to the caller.
                    response.Dispose();
                }
                catch (HttpRequestException)
                {
                    if (++retry == MAX_NUM_RETRIES)
                        throw;
                }

                //100, 400, 900, 1600 ms
                int millisecondsDelay = retry * retry * 100;
                // Cancelling the token during the delay throws OperationCanceledException and ends
                // the retries.
                await Task.Delay(millisecondsDelay, cancellationToken);
            }
        }

        private static bool IsTransientError(HttpStatusCode status)
        {
            return status == HttpStatusCode.ServiceUnavailable;
        }

        const int MAX_NUM_RETRIES = 5;
    }
}
