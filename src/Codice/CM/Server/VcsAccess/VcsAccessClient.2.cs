/*
 * Fetches access info for a source-control connection (provider type, URL and a decrypted token)
 * from an HTTP service, and caches both the results and some failures in memory. GetAccessInfo
 * checks the cache first, keyed on organization, project and connection. On a miss it calls the
 * retrying request, deserializes the JSON, decrypts the RSA-encrypted credential with the private
 * key parsed once in Build, and stores the result for one time-to-live. The not-found,
 * token-unavailable and cannot-decrypt failures are cached for a separate time-to-live and
 * rethrown on later hits. Expired entries are dropped when they are read, and each insert also
 * drains an expiration queue, guarded by an interlocked flag so that only one thread prunes at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;

namespace Codice.CM.Server.VcsAccess
{
    internal class VcsAccessClient : IGetVcsAccessInfo
    {
        /// <summary>
        /// Throws ArgumentException unless baseUrl is an absolute URI. It builds a Basic
        /// authorization header from the base64 of the UTF-8 text "keyId:secretKey" and parses the
        /// PEM key here, so a malformed key makes Build throw.
        /// </summary>
        internal static VcsAccessClient Build(
            string baseUrl,
            string keyId,
            string secretKey,
            string credentialsPrivateKeyPem,
            TimeSpan cacheTimeToLive,
            TimeSpan failureCacheTimeToLive,
            HttpClient httpClient)
        {
            if (!Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
                throw new ArgumentException($"'{baseUrl}' is not a valid url", nameof(baseUrl));

            return new VcsAccessClient(
                baseUrl.TrimEnd('/'),
                new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{keyId}:{secretKey}"))),
                ImportPrivateKey(credentialsPrivateKeyPem),
                cacheTimeToLive,
                failureCacheTimeToLive,
                httpClient);
        }

        VcsAccessClient(
            string baseUrl,
            AuthenticationHeaderValue authentication,
            RSAParameters credentialsPrivateKey,
            TimeSpan cacheTimeToLive,
            TimeSpan failureCacheTimeToLive,
            HttpClient httpClient)
        {
            mBaseUrl = baseUrl;
            mAuthentication = authentication;
            mCredentialsPrivateKey = credentialsPrivateKey;
            mCacheTimeToLive = cacheTimeToLive;
            mFailureCacheTimeToLive = failureCacheTimeToLive;
            mHttpClient = httpClient;
        }

        /// <summary>
        /// Reads only the cache, using the caller's clock, and never calls the service. It returns
        /// false on a miss, on an expired entry (which TryGetFromCache also removes) and on a
        /// cached failure; unlike GetAccessInfo, it reports a cached failure as a plain miss and
        /// throws nothing.
        /// </summary>
        internal bool TryGetCachedVcsAccessInfo(
            string organizationId,
            Guid projectId,
            Guid connectionId,
            DateTime utcNow,
            out VcsAccessInfo accessInfo)
        {
            var accessKey = new AccessKey(organizationId, projectId, connectionId);

            if (!TryGetFromCache(accessKey, utcNow, mCache, out var cacheEntry) ||
                cacheEntry.FailureKeyMessage != null)
            {
                accessInfo = null;
                return false;
            }

            accessInfo = cacheEntry.VcsAccessInfo;
            return true;
        }

        /// <summary>
        /// An empty organization or project is reported as not found before the cache or the
        /// network is touched. A live cached failure is rethrown with the same key message as the
        /// original failure, and a live success is returned without any request.
        /// </summary>
        VcsAccessInfo IGetVcsAccessInfo.GetAccessInfo(string organizationId, Guid projectId, Guid connectionId)
        {
            if (string.IsNullOrEmpty(organizationId) || projectId == Guid.Empty)
            {
                mLog.WarnFormat(
                    "The connection {0} cannot be asked for without an organization and a project",
                    connectionId);

                throw new CmException("VCS_CONNECTION_NOT_FOUND", connectionId.ToString());
            }

            var accessKey = new AccessKey(organizationId, projectId, connectionId);

            if (TryGetFromCache(accessKey, DateTime.UtcNow, mCache, out var cacheEntry))
            {
                if (cacheEntry.FailureKeyMessage != null)
                    throw new CmException(cacheEntry.FailureKeyMessage, connectionId.ToString());

                return cacheEntry.VcsAccessInfo;
            }

            try
            {
                ConnectionTokenResponse tokenResponse = GetTokenResponseWithRetries(
                    mHttpClient,
                    mAuthentication,
                    mBaseUrl,
                    organizationId,
                    projectId,
                    connectionId);

                var accessInfo = new VcsAccessInfo(
                    tokenResponse.ProviderType,
                    tokenResponse.ConnectionInfo.Url,
                    DecryptToken(tokenResponse.EncryptedCredential, mCredentialsPrivateKey, connectionId));

                // DateTime.UtcNow is read again after the fetch, so the time-to-live counts from
                // when the response arrived, which can be several seconds after the call began if
                // there were retries.
                AddToCache(
                    accessKey,
                    accessInfo,
                    failureKeyMessage: null,
                    DateTime.UtcNow,
                    mCacheTimeToLive,
                    mCache,
                    mExpirations,
                    ref mIsRemovingExpiredEntries);

                return accessInfo;
            }
            catch (CmException ex) when (IsCacheableFailure(ex.KeyMessage))
            {
                // Only the failure kinds accepted by IsCacheableFailure are cached, and only for
                // the failure time-to-live. VCS_CONNECTION_CANNOT_BE_RETRIEVED (exhausted retries,
                // unreadable JSON, other statuses) is never cached, so the next call contacts the
                // service again.
                AddToCache(
                    accessKey,
                    accessInfo: null,
                    failureKeyMessage: ex.KeyMessage,
                    DateTime.UtcNow,
                    mFailureCacheTimeToLive,
                    mCache,
                    mExpirations,
                    ref mIsRemovingExpiredEntries);

                // A bare rethrow keeps the original stack trace for the caller.
                throw;
            }
        }

        static bool IsCacheableFailure(string keyMessage)
        {
            return keyMessage == "VCS_CONNECTION_NOT_FOUND" ||
                keyMessage == "VCS_CONNECTION_TOKEN_NOT_AVAILABLE" ||
                keyMessage == "VCS_CONNECTION_TOKEN_CANNOT_BE_DECRYPTED";
        }

        /// <summary>
        /// Makes at most RETRY_DELAYS_IN_MS.Length + 1 attempts and blocks the calling thread
        /// throughout. Transient statuses, HttpRequestException and TaskCanceledException (which
        /// includes an HttpClient timeout) are retried. For example, attempt 1 fails, then 1 &gt; 2
        /// is false, so it sleeps 200 ms; attempt 2 fails and it sleeps 400 ms; attempt 3 fails and
        /// 3 &gt; 2, so it throws.
        /// </summary>
        static ConnectionTokenResponse GetTokenResponseWithRetries(
            HttpClient httpClient,
            AuthenticationHeaderValue authentication,
            string baseUrl,
            string organizationId,
            Guid projectId,
            Guid connectionId)
        {
            string url =
                $"{baseUrl}/api/build-automation/v2/orgs/{organizationId}/projects/{projectId}/connections/{connectionId}/token";

            int attempt = 1;

            while (true)
            {
                string failureDetail;
                // Stays null when the failure was a transient status code, so in that case the
                // final CmException carries no inner exception.
                Exception exception = null;

                try
                {
                    using (HttpResponseMessage response = Send(httpClient, authentication, url))
                    {
                        if (response.IsSuccessStatusCode)
                            return Deserialize(
                                response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                                connectionId);

                        // The CmException thrown here, and any thrown by Deserialize, leaves the
                        // loop at once, because only HttpRequestException and
                        // TaskCanceledException are caught below.
                        if (!IsTransient(response.StatusCode))
                            throw BuildFailure(response.StatusCode, connectionId);

                        failureDetail = $"status {(int)response.StatusCode}";
                    }
                }
                catch (HttpRequestException ex)
                {
                    failureDetail = ex.Message;
                    exception = ex;
                }
                catch (TaskCanceledException ex)
                {
                    failureDetail = ex.Message;
                    exception = ex;
                }

                // The check runs after the failure is recorded, so the last attempt logs an error
                // instead of sleeping.
                if (attempt > RETRY_DELAYS_IN_MS.Length)
                {
                    mLog.ErrorFormat(
                        "Cannot get the connection {0} after {1} attempts. Last error: {2}",
                        connectionId,
                        attempt,
                        failureDetail);

                    throw new CmException(exception, "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
                }

                mLog.WarnFormat(
                    "Attempt {0} to get the connection {1} failed, retrying. Error: {2}",
                    attempt,
                    connectionId,
                    failureDetail);

                // The delay is indexed by attempt - 1: attempt 1 waits RETRY_DELAYS_IN_MS[0].
                Thread.Sleep(RETRY_DELAYS_IN_MS[attempt - 1]);
                attempt++;
            }
        }

        /// <summary>
        /// Sends a synchronous GET. The authorization header is set on each request, so the shared
        /// HttpClient's default headers are left unchanged. The request is disposed here, while the
        /// response is handed to the caller, which disposes it.
        /// </summary>
        static HttpResponseMessage Send(
            HttpClient httpClient,
            AuthenticationHeaderValue authentication,
            string url)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = authentication;
                return httpClient.Send(request);
            }
        }

        /// <summary>
        /// Both a JSON syntax error and a body with no usable content become the uncached
        /// CANNOT_BE_RETRIEVED failure. For example, the body "null" deserializes to null and is
        /// rejected by the check below.
        /// </summary>
        static ConnectionTokenResponse Deserialize(string json, Guid connectionId)
        {
            ConnectionTokenResponse response;

            try
            {
                response = System.Text.Json.JsonSerializer.Deserialize<ConnectionTokenResponse>(json);
            }
            catch (System.Text.Json.JsonException ex)
            {
                mLog.ErrorFormat(
                    "The response to get the connection {0} cannot be read. Error: {1}",
                    connectionId,
                    ex.Message);

                throw new CmException(ex, "VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
            }

            if (response == null || response.ConnectionInfo == null)
            {
                mLog.ErrorFormat(
                    "The response to get the connection {0} has no connection info",
                    connectionId);

                throw new CmException("VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
            }

            return response;
        }

        /// <summary>
        /// An empty or null credential yields a null token instead of an error, so a VcsAccessInfo
        /// can have a null Token. Otherwise the credential is base64-decoded, decrypted with RSA
        /// OAEP SHA-512 and read as UTF-8. An RSA instance is created and disposed on each call.
        /// </summary>
        static string DecryptToken(string encryptedCredential, RSAParameters credentialsPrivateKey, Guid connectionId)
        {
            if (string.IsNullOrEmpty(encryptedCredential))
                return null;

            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(credentialsPrivateKey);

                    return Encoding.UTF8.GetString(
                        rsa.Decrypt(Convert.FromBase64String(encryptedCredential), RSAEncryptionPadding.OaepSHA512));
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                mLog.ErrorFormat(
                    "The token of the connection {0} cannot be decrypted. Error: {1}",
                    connectionId,
                    ex.Message);

                throw new CmException(ex, "VCS_CONNECTION_TOKEN_CANNOT_BE_DECRYPTED", connectionId.ToString());
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so the caller's throw statement shows that
        /// the loop ends there. It maps 404 to NOT_FOUND and 422 to TOKEN_NOT_AVAILABLE; any other
        /// status, such as 401 or 500, maps to CANNOT_BE_RETRIEVED.
        /// </summary>
        static Exception BuildFailure(HttpStatusCode statusCode, Guid connectionId)
        {
            if (statusCode == HttpStatusCode.NotFound)
            {
                mLog.WarnFormat("The connection {0} does not exist", connectionId);
                return new CmException("VCS_CONNECTION_NOT_FOUND", connectionId.ToString());
            }

            if (statusCode == HttpStatusCode.UnprocessableEntity)
            {
                mLog.WarnFormat("The connection {0} cannot provide a token", connectionId);
                return new CmException("VCS_CONNECTION_TOKEN_NOT_AVAILABLE", connectionId.ToString());
            }

            mLog.WarnFormat(
                "The request to get the connection {0} returned status {1}",
                connectionId,
                (int)statusCode);

            return new CmException("VCS_CONNECTION_CANNOT_BE_RETRIEVED", connectionId.ToString());
        }

        /// <summary>
        /// Removes an expired entry through the KeyValuePair overload of TryRemove. That overload
        /// deletes only if the stored value still equals the one just read (by CacheEntry.Equals),
        /// so an entry another thread has just refreshed survives.
        /// </summary>
        static bool TryGetFromCache(
            AccessKey key,
            DateTime utcNow,
            ConcurrentDictionary<AccessKey, CacheEntry> cache,
            out CacheEntry cacheEntry)
        {
            if (!cache.TryGetValue(key, out cacheEntry))
                return false;

            if (!IsExpired(cacheEntry.ExpirationUtcTime, utcNow))
                return true;

            cache.TryRemove(new System.Collections.Generic.KeyValuePair<AccessKey, CacheEntry>(key, cacheEntry));
            cacheEntry = default;
            return false;
        }

        /// <summary>
        /// Overwrites any existing entry for the key. Each insert adds a new queue item, so a key
        /// that is re-added has several queued expirations, and the stale ones are discarded during
        /// pruning.
        /// </summary>
        static void AddToCache(
            AccessKey key,
            VcsAccessInfo accessInfo,
            string failureKeyMessage,
            DateTime utcNow,
            TimeSpan cacheTimeToLive,
            ConcurrentDictionary<AccessKey, CacheEntry> cache,
            ConcurrentQueue<QueuedExpiration> expirationQueue,
            ref int isRemovingExpiredEntries)
        {
            // For example, utcNow 10:00 with a 30-minute time-to-live gives an expiry of 10:30.
            DateTime expirationUtcTime = utcNow.Add(cacheTimeToLive);

            cache[key] = new CacheEntry(accessInfo, failureKeyMessage, expirationUtcTime);
            expirationQueue.Enqueue(new QueuedExpiration(key, expirationUtcTime));

            RemoveExpiredEntries(utcNow, cache, expirationQueue, ref isRemovingExpiredEntries);
        }

        /// <summary>
        /// If another thread holds the flag (the CompareExchange finds 1), this call returns at
        /// once without pruning. The loop drains from the head only while the head is due; it stops
        /// at the first item that is not yet due, so due items queued behind it stay until then,
        /// although reads still drop them lazily.
        /// </summary>
        static void RemoveExpiredEntries(
            DateTime utcNow,
            ConcurrentDictionary<AccessKey, CacheEntry> cache,
            ConcurrentQueue<QueuedExpiration> expirationQueue,
            ref int isRemovingExpiredEntries)
        {
            if (Interlocked.CompareExchange(ref isRemovingExpiredEntries, 1, 0) != 0)
                return;

            try
            {
                while (expirationQueue.TryPeek(out QueuedExpiration queuedExpiration) &&
                    utcNow >= queuedExpiration.UtcTime)
                {
                    expirationQueue.TryDequeue(out queuedExpiration);

                    // Re-checks the dictionary's current entry. If the key was re-added with a
                    // later expiry, the old queue item is simply discarded, and the conditional
                    // TryRemove also spares an entry replaced concurrently.
                    if (cache.TryGetValue(queuedExpiration.Key, out CacheEntry cacheEntry) &&
                        utcNow >= cacheEntry.ExpirationUtcTime)
                    {
                        cache.TryRemove(
                            new System.Collections.Generic.KeyValuePair<AccessKey, CacheEntry>(
                                queuedExpiration.Key,
                                cacheEntry));
                    }
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception while pruning cannot leave
                // pruning disabled for good.
                Volatile.Write(ref isRemovingExpiredEntries, 0);
            }
        }

        /// <summary>
        /// The expiry instant itself already counts as expired.
        /// </summary>
        static bool IsExpired(DateTime expirationUtcTime, DateTime utcNow)
        {
            return utcNow >= expirationUtcTime;
        }

        /// <summary>
        /// Only 408, 429, 502, 503 and 504 are retried; for example, a 500 fails on the first
        /// attempt.
        /// </summary>
        static bool IsTransient(HttpStatusCode statusCode)
        {
            return
                statusCode == HttpStatusCode.RequestTimeout ||
                statusCode == HttpStatusCode.TooManyRequests ||
                statusCode == HttpStatusCode.BadGateway ||
                statusCode == HttpStatusCode.ServiceUnavailable ||
                statusCode == HttpStatusCode.GatewayTimeout;
        }

        /// <summary>
        /// ExportParameters(true) keeps the private exponent and CRT values that decryption needs.
        /// </summary>
        static RSAParameters ImportPrivateKey(string privateKeyPem)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(privateKeyPem);

                return rsa.ExportParameters(true);
            }
        }

        /// <summary>
        /// An int, so that Interlocked can use it: 1 while a thread is pruning, 0 otherwise.
        /// </summary>
        int mIsRemovingExpiredEntries;

        readonly string mBaseUrl;
        readonly AuthenticationHeaderValue mAuthentication;
        readonly RSAParameters mCredentialsPrivateKey;
        readonly TimeSpan mCacheTimeToLive;
        readonly TimeSpan mFailureCacheTimeToLive;
        readonly HttpClient mHttpClient;
        /// <summary>
        /// The dictionary holds the latest entry for each key, while the queue holds every
        /// scheduled expiration in insertion order.
        /// </summary>
        readonly ConcurrentDictionary<AccessKey, CacheEntry> mCache = new();
        readonly ConcurrentQueue<QueuedExpiration> mExpirations = new();

        /// <summary>
        /// The organization is compared with ordinal case-insensitive matching, so "Org" and "org"
        /// share one entry. The hash uses only the connection Guid, which stays consistent with
        /// equality because equal keys always share that Guid.
        /// </summary>
        readonly struct AccessKey : IEquatable<AccessKey>
        {
            internal AccessKey(string organizationId, Guid projectId, Guid connectionId)
            {
                mOrganizationId = organizationId;
                mProjectId = projectId;
                mConnectionId = connectionId;
            }

            public bool Equals(AccessKey other)
            {
                return
                    mConnectionId == other.mConnectionId &&
                    mProjectId == other.mProjectId &&
                    mOrganizationId.Equals(other.mOrganizationId, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                if (obj is AccessKey accessKey)
                    return Equals(accessKey);

                return false;
            }

            public override int GetHashCode()
            {
                return mConnectionId.GetHashCode();
            }

            readonly string mOrganizationId;
            readonly Guid mProjectId;
            readonly Guid mConnectionId;
        }

        /// <summary>
        /// Holds either a VcsAccessInfo or a failure key message, plus its expiry. Equality
        /// compares VcsAccessInfo by reference; the conditional TryRemove calls rely on this so
        /// that they remove only the exact entry that was read.
        /// </summary>
        readonly struct CacheEntry : IEquatable<CacheEntry>
        {
            internal readonly VcsAccessInfo VcsAccessInfo;
            internal readonly string FailureKeyMessage;
            internal readonly DateTime ExpirationUtcTime;

            internal CacheEntry(
                VcsAccessInfo accessInfo,
                string failureKeyMessage,
                DateTime expirationUtcTime)
            {
                VcsAccessInfo = accessInfo;
                FailureKeyMessage = failureKeyMessage;
                ExpirationUtcTime = expirationUtcTime;
            }

            public bool Equals(CacheEntry other)
            {
                return
                    ReferenceEquals(VcsAccessInfo, other.VcsAccessInfo) &&
                    FailureKeyMessage == other.FailureKeyMessage &&
                    ExpirationUtcTime == other.ExpirationUtcTime;
            }

            public override bool Equals(object obj)
            {
                if (obj is CacheEntry cacheEntry)
                    return Equals(cacheEntry);

                return false;
            }

            public override int GetHashCode()
            {
                return ExpirationUtcTime.GetHashCode();
            }
        }

        /// <summary>
        /// One scheduled expiry check, recording which key to look at and from what time it may be
        /// due.
        /// </summary>
        readonly struct QueuedExpiration
        {
            internal readonly AccessKey Key;
            internal readonly DateTime UtcTime;

            internal QueuedExpiration(
                AccessKey key,
                DateTime utcTime)
            {
                Key = key;
                UtcTime = utcTime;
            }
        }

        /// <summary>
        /// Two delays give three attempts in total, with waits of 200 ms and then 400 ms.
        /// </summary>
        static readonly int[] RETRY_DELAYS_IN_MS = new int[] { 200, 400 };

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("vcsaccess");
    }
}
