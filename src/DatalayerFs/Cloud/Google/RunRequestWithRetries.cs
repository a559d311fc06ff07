/*
 * Runs an HTTP request delegate with retries. Each attempt ends in one of three ways. A success
 * (200, 201 or 206) returns. A status that is not retryable throws at once. A retryable failure
 * (401, 429, any 5xx, or an HttpRequestException) waits a fixed per-attempt delay and tries again.
 * RunAsync only needs a status code, while RunWithResultAsync also carries a value back through
 * RequestWithResult. After five failed attempts it throws an exception that names the request.
 */
using System.Net.Http;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;

namespace DatalayerFs.Cloud.Google
{
    internal static class RunRequestWithRetries
    {
        /// <summary>
        /// Pairs the status of one attempt with its value; Result is handed back only when HttpCode
        /// is a success code.
        /// </summary>
        internal class RequestWithResult<T>
        {
            internal HttpStatusCode HttpCode;
            internal T Result;
        }

        internal static async Task RunAsync(
            Func<Task<HttpStatusCode>> doRequest,
            string requestName,
            CancellationToken cancellationToken = default)
        {
            HttpStatusCode retVal = default;

            int retries = 0;

            // retries counts failed attempts and indexes RETRY_WAIT_MSECS, so at most MAX_RETRIES
            // attempts run. With five failures the waits are 500, 1000, 2000, 5000 and 1000 ms,
            // 9.5 s in all, and the last wait happens before throwing.
            do
            {
                int ini = Environment.TickCount;

                try
                {
                    retVal = await doRequest().ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    // A thrown HttpRequestException counts as a retryable failure; continue jumps
                    // straight to the loop condition.
                    LogRetryForException(e, requestName, retries, Environment.TickCount - ini);

                    // If the token is cancelled during this wait, Task.Delay throws and that
                    // cancellation exception leaves the method.
                    await Task.Delay(RETRY_WAIT_MSECS[retries++], cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (IsSuccessStatusCode(retVal))
                    return;

                if (!CanRetry(retVal))
                    throw BuildNoRetryableStatusCodeException(retVal, requestName);

                LogRetryForHttpCode(retVal, requestName, retries, Environment.TickCount - ini);

                await Task.Delay(RETRY_WAIT_MSECS[retries++], cancellationToken).ConfigureAwait(false);
            } while (!cancellationToken.IsCancellationRequested && retries < MAX_RETRIES);

            // Also reached when the token was cancelled during an attempt, because the loop
            // condition stops any further tries.
            throw BuildMaxRetriesException(requestName);
        }

        /// <summary>
        /// Same loop as RunAsync, except that the status code and the value are read from the
        /// returned RequestWithResult.
        /// </summary>
        internal static async Task<T> RunWithResultAsync<T>(
            Func<Task<RequestWithResult<T>>> doRequest,
            string requestName,
            CancellationToken cancellationToken = default)
        {
            RequestWithResult<T> retVal = default;

            int retries = 0;

            do
            {
                int ini = Environment.TickCount;

                try
                {
                    retVal = await doRequest().ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    LogRetryForException(e, requestName, retries, Environment.TickCount - ini);

                    await Task.Delay(RETRY_WAIT_MSECS[retries++], cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (IsSuccessStatusCode(retVal.HttpCode))
                    return retVal.Result;

                if (!CanRetry(retVal.HttpCode))
                    throw BuildNoRetryableStatusCodeException(retVal.HttpCode, requestName);

                LogRetryForHttpCode(retVal.HttpCode, requestName, retries, Environment.TickCount - ini);

                await Task.Delay(RETRY_WAIT_MSECS[retries++], cancellationToken).ConfigureAwait(false);
            } while (!cancellationToken.IsCancellationRequested && retries < MAX_RETRIES);

            throw BuildMaxRetriesException(requestName);
        }

        internal static bool IsSuccessStatusCode(HttpStatusCode httpCode)
        {
            return httpCode == HttpStatusCode.OK
                || httpCode == HttpStatusCode.Created
                || httpCode == HttpStatusCode.PartialContent;
        }

        /// <summary>
        /// Retryable codes are 401, 429 and everything from 500 to 599; any other non-success code,
        /// such as 404, throws straight away.
        /// </summary>
        static bool CanRetry(HttpStatusCode httpCode)
        {
            switch ((int)httpCode)
            {
                case 401: // Unauthorized
                case 429:
                    return true;
                default:
                    return ((int)httpCode) >= 500 && ((int)httpCode) < 600;
            }
        }

        static Exception BuildMaxRetriesException(string requestName)
        {
            throw new Exception(
                $"Max retries reached for '{requestName}' request.");
        }

        /// <summary>
        /// The message shows both number and name, for example "404 (NotFound)".
        /// </summary>
        static Exception BuildNoRetryableStatusCodeException(
            HttpStatusCode httpCode,
            string requestName)
        {
            throw new Exception(
                $"Response status code for '{requestName}' does not indicate success: " +
                $"{(int)httpCode} ({httpCode})."
                );
        }

        static void LogRetryForHttpCode(
            HttpStatusCode httpCode,
            string requestName,
            int retry,
            int elapsedMilliseconds)
        {
            // Attempts are shown 1-based out of MAX_RETRIES, for example "(1/5, 230 ms)" for the
            // first failure.
            mLog.WarnFormat(
                "Retrying '{0}' ({1}/{2}, {3} ms). Failed with http code {4} ({5})."
                , requestName
                , retry + 1
                , MAX_RETRIES
                , elapsedMilliseconds
                , (int)httpCode
                , httpCode
                );
        }

        static void LogRetryForException(
            Exception e,
            string requestName,
            int retry,
            int elapsedMilliseconds)
        {
            mLog.WarnFormat(
                "Retrying '{0}' ({1}/{2}, {3} ms). Failed with exception: {4}{5}{6}."
                , requestName
                , retry + 1
                , MAX_RETRIES
                , elapsedMilliseconds
                , e.Message
                , Environment.NewLine
                , e.StackTrace
                );
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// One wait per failed attempt, so the array needs at least MAX_RETRIES entries or the
        /// indexing in the loops would go out of range.
        /// </summary>
        static readonly int[] RETRY_WAIT_MSECS = [500, 1000, 2000, 5000, 1000];
        const int MAX_RETRIES = 5;
    }
}
