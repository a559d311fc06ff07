/*
 * Fetches a connection's token from the Build Automation v2 API and decrypts it with an RSA
 * private key. Build validates the base url, prepares a Basic authorization header and imports the
 * PEM key once into RSAParameters. Each GetCredential then sends a GET through
 * GetTokenResponseWithRetries, which retries transient failures for up to three attempts, parses
 * the body and requires connection info. DecryptToken turns the Base64 encrypted credential into
 * the token text using OAEP with SHA-512. Every failure surfaces as a CmException, and
 * VcsAccessClient uses its key message to decide whether to cache the failure.
 */
using System;
using System.Security.Cryptography;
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
    // Connects to a Build Automation tenant (the Build Automation API, v2) to retrieve vcs
    // connections tokens.
    internal class UbaConnectionClient
    {
        // Waits in milliseconds before retrying a transient failure.
        private static readonly int[] RETRY_DELAYS_IN_MS =
            { 200, 400 };

        private readonly string mBaseUrl;
        private readonly AuthenticationHeaderValue mAuthentication;
        /// <summary>
        /// Holds the private parameters exported by ImportPrivateKey; a fresh RSA object is loaded
        /// from them for each decryption.
        /// </summary>
        private readonly RSAParameters mCredentialsPrivateKey;
        private readonly HttpClient mHttpClient;

        internal static UbaConnectionClient Build(
            string baseUrl,
            string keyId,
            string secretKey,
            string credentialsPrivateKeyPem,
            HttpClient httpClient)
        {
            // The url must be absolute. Trailing slashes are then trimmed so the path appended in
            // GetTokenResponseWithRetries starts with a single slash.
            if (!Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
                throw new ArgumentException($"'{baseUrl}' is not a valid url", nameof(baseUrl));

            // The PEM key is parsed here, so a key that cannot be imported makes Build throw
            // instead of failing later on a request.
            return new UbaConnectionClient(
                baseUrl.TrimEnd('/'),
                new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{keyId}:{secretKey}"))),
                ImportPrivateKey(credentialsPrivateKeyPem),
                httpClient);
        }

        UbaConnectionClient(
            string baseUrl,
            AuthenticationHeaderValue authentication,
            RSAParameters credentialsPrivateKey,
            HttpClient httpClient)
        {
            mBaseUrl = baseUrl;
            mAuthentication = authentication;
            mCredentialsPrivateKey = credentialsPrivateKey;
            mHttpClient = httpClient;
        }

        internal VcsAccessCredential GetCredential(
            string organizationId, Guid projectId, Guid connectionId)
        {
            ConnectionTokenResponse response =
                GetTokenResponseWithRetries(
                    mHttpClient, mAuthentication, mBaseUrl, organizationId, projectId, connectionId);

            // The credential takes its url from the connection info and never carries an expiry,
            // so VcsAccessClient caches it for the full configured lifetime. An empty encrypted
            // credential gives a null token rather than a failure.
            return new VcsAccessCredential(
                response.ProviderType,
                response.ConnectionInfo.Url,
                DecryptToken(
                    response.EncryptedCredential,
                    mCredentialsPrivateKey,
                    connectionId),
                null);
        }

        static ConnectionTokenResponse GetTokenResponseWithRetries(
            HttpClient httpClient,
            AuthenticationHeaderValue authentication,
            string baseUrl,
            string organizationId,
            Guid projectId,
            Guid connectionId)
        {
            string url =
                $"{baseUrl}/api/build-automation/v2/orgs/{organizationId}/projects/{projectId}" +
                $"/connections/{connectionId}/token";

            // Same schedule as the Integration Manager client: attempt 1 fails and it waits 200
            // ms; attempt 2 fails and it waits 400 ms; attempt 3 fails and 3 > 2, so it throws.
            int attemptsMade = 1;

            while (true)
            {
                Exception lastError = null;
                string lastFailure;

                try
                {
                    using (HttpResponseMessage response = Send(httpClient, authentication, url))
                    {
                        // Deserialize runs inside the try, but its CmException is not caught
                        // below. An unreadable or incomplete body therefore fails at once, without
                        // a retry.
                        if (response.IsSuccessStatusCode)
                            return Deserialize(
                                response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                                connectionId);

                        // BuildFailure's CmException also escapes both catches, so the first
                        // non-transient status ends the loop.
                        if (!IsTransient(response.StatusCode))
                            throw BuildFailure(response.StatusCode, connectionId);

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
                        "Cannot get the connection {0} after {1} attempts. Last error: {2}",
                        connectionId, attemptsMade, lastFailure);
                    throw new CmException(
                        lastError, "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
                }

                mLog.WarnFormat(
                    "Attempt {0} to get the connection {1} failed, retrying. Error: {2}",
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
            // The request is disposed once Send returns; the response goes to the caller's using
            // block.
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = authentication;
                return httpClient.Send(request);
            }
        }

        static ConnectionTokenResponse Deserialize(string json, Guid connectionId)
        {
            ConnectionTokenResponse response;

            try
            {
                response = JsonSerializer.Deserialize<ConnectionTokenResponse>(json);
            }
            catch (JsonException e)
            {
                mLog.ErrorFormat(
                    "The response to get the connection {0} cannot be read. Error: {1}",
                    connectionId, e.Message);
                throw new CmException(
                    e, "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
            }

            // A body that parses but has no connection info is rejected here, because
            // GetCredential reads ConnectionInfo.Url without checking it.
            if (response == null || response.ConnectionInfo == null)
            {
                mLog.ErrorFormat(
                    "The response to get the connection {0} has no connection info",
                    connectionId);
                throw new CmException(
                    "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
            }

            return response;
        }

        static string DecryptToken(
            string encryptedCredential,
            RSAParameters credentialsPrivateKey,
            Guid connectionId)
        {
            // Null or empty means there is no token; the caller then builds a credential with a
            // null Token.
            if (string.IsNullOrEmpty(encryptedCredential))
                return null;

            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(credentialsPrivateKey);
                    // The text is Base64-decoded, decrypted with RSA using OAEP over SHA-512, then
                    // decoded as UTF-8. Bad Base64 throws FormatException, and a wrong key or
                    // padding throws CryptographicException; both are caught below.
                    return Encoding.UTF8.GetString(
                        rsa.Decrypt(
                            Convert.FromBase64String(encryptedCredential),
                            RSAEncryptionPadding.OaepSHA512));
                }
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                mLog.ErrorFormat(
                    "The token of the connection {0} cannot be decrypted. Error: {1}",
                    connectionId, e.Message);
                // VcsAccessClient caches this key message as a failure, so a token that cannot be
                // decrypted is not requested again until that cache entry expires.
                throw new CmException(
                    e, "VCS_CONNECTION_TOKEN_CANNOT_BE_DECRYPTED", connectionId.ToString());
            }
        }

        static Exception BuildFailure(HttpStatusCode statusCode, Guid connectionId)
        {
            // 404 and 422 map to key messages that VcsAccessClient caches. Every other
            // non-transient status, 401 and 403 included, becomes
            // VCS_CONNECTION_CANNOT_BE_RETRIEVED, which it does not cache.
            if (statusCode == HttpStatusCode.NotFound)
            {
                mLog.WarnFormat("The connection {0} does not exist", connectionId);
                return new CmException("VCS_CONNECTION_NOT_FOUND", connectionId.ToString());
            }

            if (statusCode == HttpStatusCode.UnprocessableEntity)
            {
                mLog.WarnFormat("The connection {0} cannot provide a token", connectionId);
                return new CmException(
                    "VCS_CONNECTION_TOKEN_NOT_AVAILABLE", connectionId.ToString());
            }

            mLog.WarnFormat(
                "The request to get the connection {0} returned status {1}",
                connectionId, (int)statusCode);
            return new CmException("VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
        }

        // Transient means worth retrying. Everything else fails at once.
        static bool IsTransient(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.RequestTimeout ||
                   statusCode == HttpStatusCode.TooManyRequests ||
                   statusCode == HttpStatusCode.BadGateway ||
                   statusCode == HttpStatusCode.ServiceUnavailable ||
                   statusCode == HttpStatusCode.GatewayTimeout;
        }

        static RSAParameters ImportPrivateKey(string privateKeyPem)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportFromPem(privateKeyPem.AsSpan());
                // Passing true exports the private parameters as well, which decryption needs. The
                // values stay usable after the RSA object is disposed.
                return rsa.ExportParameters(true);
            }
        }

        /// <summary>
        /// Uses the same "vcsaccess" logger name as the other clients in this namespace.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("vcsaccess");
    }
}
