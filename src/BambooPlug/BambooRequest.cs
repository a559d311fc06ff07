/*
 * Builds Basic-authenticated HTTP requests against a base URI and runs GET calls with retries.
 * GetWithRetriesAsync asks the caller's factory for a fresh request on each attempt. It sends the
 * request through SendAsync, which turns a timeout-caused cancellation into a TimeoutException.
 * GetResponseAsync then checks the status: it throws on any status of 400 or above and returns
 * null for any other status that isn't 200. Timeouts, and HTTP request failures other than a
 * socket access-denied, are retried with a growing wait; every other exception passes straight to
 * the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace BambooPlug
{
    internal static class BambooRequest
    {
        /// <summary>
        /// Retries come after the first attempt, so there are at most six attempts: the sixth
        /// failure makes the count 6, which exceeds 5 and rethrows.
        /// </summary>
        const int MAX_GET_ASYNC_RETRIES_MONO_ISSUE_HACK = 5;
        /// <summary>
        /// The wait grows linearly with the retry count: 500, 1000, 1500, 2000 and 2500 ms, or 7.5
        /// seconds in total before the last attempt.
        /// </summary>
        const int WAIT_MILLIS_GET_ASYNC_MONO_ISSUE_HACK = 500;

        /// <summary>
        /// Builds a plain authenticated GET request with no body and no Accept header.
        /// </summary>
        internal static HttpRequestMessage CreateXmlAuthenticatedRequest(
            Uri baseUri, string endpoint, string authToken)
        {
            return CreateRequest(
                HttpMethod.Get, baseUri, endpoint, authToken);
        }

        internal static HttpRequestMessage CreateXmlPostRequest(
            Uri baseUri, string endpoint, string authToken, string xmlBody)
        {
            HttpRequestMessage result = CreateRequest(
                HttpMethod.Post, baseUri, endpoint, authToken);

            // The request is built here so the caller can send it itself.
            result.Headers.Accept.ParseAdd("*/*");
            result.Content = new StringContent(xmlBody ?? string.Empty, System.Text.Encoding.UTF8);
            // Replacing the content type drops the default "text/plain; charset=utf-8" that
            // StringContent sets, so the header carries no charset even though the body is UTF-8.
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

            return result;
        }

        internal static async Task<string> GetWithRetriesAsync(
            Func<HttpRequestMessage> createRequest,
            string endpoint,
            HttpClient httpClient)
        {
            int retries = 0;

            mLog.DebugFormat("http Get: [{0}]", endpoint);

            while (true)
            {
                try
                {
                    // A new request is built for every attempt because HttpClient refuses to send
                    // the same HttpRequestMessage twice.
                    using (HttpRequestMessage request = createRequest())
                    {
                        return await GetResponseAsync(request, httpClient);
                    }
                }
                catch (Exception e) when (IsRetryable(e))
                {
                    mLog.WarnFormat(
                        "Error in GetAsync on endpoint [{0}] after {1} retries (max retries: {2}). Error:{3}",
                        endpoint,
                        retries,
                        MAX_GET_ASYNC_RETRIES_MONO_ISSUE_HACK,
                        ExceptionLogger.GetMessageToLog(e));

                    retries++;

                    // A bare throw rethrows the original exception with its stack trace intact.
                    if (retries > MAX_GET_ASYNC_RETRIES_MONO_ISSUE_HACK)
                        throw;

                    Task.Delay(retries * WAIT_MILLIS_GET_ASYNC_MONO_ISSUE_HACK).Wait();
                }
            }
        }

        static bool IsRetryable(Exception e)
        {
            if (e is TimeoutException)
            {
                return true;
            }

            if (e is HttpRequestException rqEx)
            {
                // A failed request is retried unless its inner socket error is AccessDenied.
                // Status errors raised by EnsureSuccessStatusCode have no such inner exception, so
                // 4xx and 5xx responses are retried too.
                return !IsAddressNotAllowed(rqEx);
            }

            return false;
        }

        static bool IsAddressNotAllowed(HttpRequestException e)
        {
            SocketException sockEx = e.InnerException as SocketException;

            return sockEx != null &&
                sockEx.SocketErrorCode == SocketError.AccessDenied;
        }

        static HttpRequestMessage CreateRequest(
            HttpMethod method, Uri baseUri, string endpoint, string authToken)
        {
            Uri requestUri = new Uri(baseUri, endpoint);

            HttpRequestMessage request = new HttpRequestMessage(method, requestUri);
            // authToken is placed after "Basic" exactly as given, so it must already be in the
            // encoded credential form.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", authToken);
            request.Headers.TryAddWithoutValidation("ContentType", "application/xml");

            return request;
        }

        static async Task<string> GetResponseAsync(
            HttpRequestMessage request, HttpClient httpClient)
        {
            using (HttpResponseMessage response = await SendAsync(request, httpClient))
            {
                // Statuses of 400 and above throw an HttpRequestException here, which the retry
                // loop then treats as retryable.
                if (((int)response.StatusCode) >= 400)
                    response.EnsureSuccessStatusCode();

                string content = await response.Content.ReadAsStringAsync();

                // Any status from 201 to 399 is logged together with its body and gives null
                // rather than content.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    mLog.ErrorFormat("Request error ({0}): {1}",
                        response.StatusCode, content);
                    return null;
                }

                return content;
            }
        }

        static async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, HttpClient httpClient)
        {
            try
            {
                return await httpClient.SendAsync(request);
            }
            catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
            {
                throw new TimeoutException(e.Message, e);
            }
        }

        /// <summary>
        /// Logger for the request and retry messages.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("bamboorequest");
    }
}
