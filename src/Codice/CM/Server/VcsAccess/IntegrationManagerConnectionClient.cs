/*
 * Fetches one connection's credential from an Integration Manager tenant with an HTTP GET that
 * carries Basic authentication, which Build sets up once from a key id and secret. GetCredential
 * sends the request through GetWithRetries. That method makes up to three attempts and retries
 * only network errors, timeouts and the statuses IsTransient accepts; any other non-success status
 * becomes the CmException chosen by BuildCredentialFailure. Deserialize then parses the JSON body,
 * and the result becomes a VcsAccessCredential whose Url is always null. Every failure surfaces as
 * a CmException carrying the connection id, and VcsAccessClient uses its key message to decide on
 * falling back to Build Automation and on caching the failure.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.VcsAccess
{
    // Connects to an Integration Manager tenant to retrieve vcs connections credentials.
    internal class IntegrationManagerConnectionClient
    {
        // Waits in milliseconds before retrying a transient failure.
        private static readonly int[] RETRY_DELAYS_IN_MS =
            { 200, 400 };

        private readonly string mBaseUrl;
        private readonly AuthenticationHeaderValue mAuthentication;
        /// <summary>
        /// Supplied by the caller and never disposed here; every request is sent synchronously
        /// through it.
        /// </summary>
        private readonly HttpClient mHttpClient;

        internal static IntegrationManagerConnectionClient Build(
            string baseUrl,
            string keyId,
            string secretKey,
            HttpClient httpClient)
        {
            if (!Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
                throw new ArgumentException($"'{baseUrl}' is not a valid url", nameof(baseUrl));

            // The header value is the Base64 of the UTF-8 text "keyId:secretKey", built once and
            // reused for every request.
            return new IntegrationManagerConnectionClient(
                baseUrl.TrimEnd('/'),
                new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{keyId}:{secretKey}"))),
                httpClient);
        }

        IntegrationManagerConnectionClient(
            string baseUrl,
            AuthenticationHeaderValue authentication,
            HttpClient httpClient)
        {
            mBaseUrl = baseUrl;
            mAuthentication = authentication;
            mHttpClient = httpClient;
        }

        internal VcsAccessCredential GetCredential(Guid projectId, Guid connectionId)
        {
            string json = GetWithRetries(
                mHttpClient,
                mAuthentication,
                $"{mBaseUrl}/projects/{projectId}/" +
                $"integrations/connections/{connectionId}/credential",
                connectionId);

            var response = Deserialize(json, connectionId);

            // A null or empty credential is reported like an unreadable body. VcsAccessClient does
            // not cache that key message, so the next request asks again.
            if (response == null || string.IsNullOrEmpty(response.Credential))
            {
                mLog.ErrorFormat(
                    "The Integration Manager response for the connection {0} has no credential",
                    connectionId);
                throw new CmException(
                    "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
            }

            // The expiry is converted to a UTC DateTime. VcsAccessClient then caches the
            // credential until a minute before it, or for its configured lifetime when that is
            // shorter or there is no expiry.
            return new VcsAccessCredential(
                response.ProviderType,
                null,
                response.Credential,
                response.ExpiresAt == null ?
                    null : (DateTime?)response.ExpiresAt.Value.UtcDateTime);
        }

        static string GetWithRetries(
            HttpClient httpClient,
            AuthenticationHeaderValue authentication,
            string url,
            Guid connectionId)
        {
            // Trace with the two delays: attempt 1 fails and 1 > 2 is false, so it waits 200 ms;
            // attempt 2 fails and it waits 400 ms; attempt 3 fails and 3 > 2, so it throws after
            // three attempts.
            int attemptsMade = 1;

            while (true)
            {
                // Reset on each pass. A transient status leaves lastError null, so the final
                // CmException then has no inner exception and only lastFailure names the status.
                Exception lastError = null;
                string lastFailure;

                try
                {
                    using (HttpResponseMessage response = Send(httpClient, authentication, url))
                    {
                        if (response.IsSuccessStatusCode)
                            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        // Neither catch below handles this CmException, so a non-transient status
                        // ends the loop at once without a retry.
                        if (!IsTransient(response.StatusCode))
                            throw BuildCredentialFailure(response.StatusCode, connectionId);

                        lastFailure = $"status {(int)response.StatusCode}";
                    }
                }
                catch (HttpRequestException e)
                {
                    lastFailure = e.Message;
                    lastError = e;
                }
                catch (TaskCanceledException e)
                {
                    lastFailure = e.Message;
                    lastError = e;
                }

                if (attemptsMade > RETRY_DELAYS_IN_MS.Length)
                {
                    mLog.ErrorFormat(
                        "Cannot get the credential of the connection {0} from Integration" +
                        " Manager after {1} attempts. Last error: {2}",
                        connectionId, attemptsMade, lastFailure);
                    throw new CmException(
                        lastError, "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
                }

                mLog.WarnFormat(
                    "Attempt {0} to get the credential of the connection {1} from" +
                    " Integration Manager failed, retrying. Error: {2}",
                    attemptsMade, connectionId, lastFailure);

                Thread.Sleep(RETRY_DELAYS_IN_MS[attemptsMade - 1]);
                attemptsMade++;
            }
        }

        static HttpResponseMessage Send(
            HttpClient httpClient,
            AuthenticationHeaderValue authentication,
            string url)
        {
            // Only the request is disposed here; the response goes back to the caller's using
            // block. The Authorization header is set on each request, leaving the shared
            // HttpClient's default headers untouched.
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = authentication;
                return httpClient.Send(request);
            }
        }

        static ConnectionCredentialResponse Deserialize(string json, Guid connectionId)
        {
            try
            {
                // A JSON literal null gives a null result, which GetCredential reports as a
                // missing credential.
                return JsonSerializer.Deserialize<ConnectionCredentialResponse>(json);
            }
            catch (JsonException e)
            {
                mLog.ErrorFormat(
                    "The Integration Manager credential of the connection {0} cannot be read." +
                    " Error: {1}",
                    connectionId, e.Message);
                throw new CmException(
                    e, "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
            }
        }

        static Exception BuildCredentialFailure(HttpStatusCode statusCode, Guid connectionId)
        {
            if (statusCode == HttpStatusCode.NotFound)
            {
                mLog.InfoFormat(
                    "The connection {0} does not exist in Integration Manager",
                    connectionId);
                return new CmException("VCS_CONNECTION_NOT_FOUND", connectionId.ToString());
            }

            // A 403 yields the same key message as a 404. VcsAccessClient therefore falls back to
            // Build Automation when that client is configured, and caches the 403 as a not-found
            // failure.
            if (statusCode == HttpStatusCode.Forbidden)
            {
                mLog.WarnFormat(
                    "Integration Manager rejected the request for the connection {0}" +
                    " (status 403). Check the service account permissions.",
                    connectionId);
                return new CmException("VCS_CONNECTION_NOT_FOUND", connectionId.ToString());
            }

            if (statusCode == HttpStatusCode.Locked)
            {
                mLog.WarnFormat(
                    "The connection {0} is revoked or locked in Integration Manager",
                    connectionId);
                return new CmException(
                    "VCS_CONNECTION_TOKEN_NOT_AVAILABLE", connectionId.ToString());
            }

            // Any other non-transient status, 500 included, ends as
            // VCS_CONNECTION_CANNOT_BE_RETRIEVED, which VcsAccessClient neither caches nor falls
            // back on.
            mLog.WarnFormat(
                "The request to get the credential of the connection {0} from Integration" +
                " Manager returned status {1}",
                connectionId, (int)statusCode);
            return new CmException("VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
        }

        // Transient means worth retrying. Everything else fails at once.
        static bool IsTransient(HttpStatusCode statusCode)
        {
            // Matches only 408, 429, 502, 503 and 504. A 500 and every 4xx other than 408 and 429
            // are not retried.
            return statusCode == HttpStatusCode.RequestTimeout ||
                   statusCode == HttpStatusCode.TooManyRequests ||
                   statusCode == HttpStatusCode.BadGateway ||
                   statusCode == HttpStatusCode.ServiceUnavailable ||
                   statusCode == HttpStatusCode.GatewayTimeout;
        }

        static readonly ILog mLog = LogManager.GetLogger("vcsaccess");
    }
}
