/*
 * Holds one process-wide IGetVcsAccessInfo, built by Initialize from settings and read through
 * TryGet. Initialize does nothing unless the base URL, key id, secret and key path are all set. It
 * reads the private key file, resolving a relative path against the server directory, and parses
 * the two time-to-live values and the request timeout, falling back to defaults. Any failure is
 * logged and the field is left unassigned. The test hooks replace or clear the same volatile
 * field.
 */
using System;
using System.IO;
using System.Net.Http;

namespace Codice.CM.Server.VcsAccess
{
    internal static class VcsAccessService
    {
        internal static void Initialize(VcsAccessSettings settings)
        {
            // Returning early leaves any previously assigned instance in place; this path never
            // clears the field.
            if (!IsConfigured(settings))
                return;

            try
            {
                string baseUrl = settings.BaseUrl;
                string keyId = settings.KeyId;
                string secretKey = settings.SecretKey;

                string credentialsPrivateKey = File.ReadAllText(
                    GetCredentialsPrivateKeyPath(settings));

                TimeSpan cacheTimeToLive = ParseTimeSpanOrDefault(
                    settings.CacheTimeToLiveTimeSpan,
                    DEFAULT_CACHE_TIME_TO_LIVE);

                TimeSpan failureCacheTimeToLive = ParseTimeSpanOrDefault(
                    settings.FailureCacheTimeToLiveTimeSpan,
                    DEFAULT_FAILURE_CACHE_TIME_TO_LIVE);

                // When the request timeout elapses, the client sees a TaskCanceledException, which
                // VcsAccessClient treats as a retryable failure.
                HttpClient httpClient = new HttpClient
                {
                    Timeout = ParseTimeSpanOrDefault(
                        settings.RequestTimeoutTimeSpan,
                        DEFAULT_REQUEST_TIMEOUT)
                };

                mGetAccessInfo = VcsAccessClient.Build(
                    baseUrl,
                    keyId,
                    secretKey,
                    credentialsPrivateKey,
                    cacheTimeToLive,
                    failureCacheTimeToLive,
                    httpClient);
            }
            catch (Exception ex)
            {
                // A missing key file, a bad PEM or an invalid URL all end here. The field is not
                // assigned, so TryGet stays false unless an earlier instance was set.
                mLog.ErrorFormat(
                    "The VCS access client cannot be initialized. Error: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the volatile field once, so the caller keeps a consistent instance even if the
        /// field is replaced afterwards.
        /// </summary>
        internal static bool TryGet(out IGetVcsAccessInfo getAccessInfo)
        {
            getAccessInfo = mGetAccessInfo;
            return getAccessInfo != null;
        }

        internal static void SetForTesting(IGetVcsAccessInfo getAccessInfo)
        {
            mGetAccessInfo = getAccessInfo;
        }

        internal static void ResetForTesting()
        {
            mGetAccessInfo = null;
        }

        static bool IsConfigured(VcsAccessSettings settings)
        {
            return
                settings != null &&
                !string.IsNullOrEmpty(settings.BaseUrl) &&
                !string.IsNullOrEmpty(settings.KeyId) &&
                !string.IsNullOrEmpty(settings.SecretKey) &&
                !string.IsNullOrEmpty(settings.CredentialsPrivateKeyPath);
        }

        static string GetCredentialsPrivateKeyPath(VcsAccessSettings settings)
        {
            if (!Path.IsPathRooted(settings.CredentialsPrivateKeyPath))
                return Path.Combine(ServerPath.Get(), settings.CredentialsPrivateKeyPath);

            return settings.CredentialsPrivateKeyPath;
        }

        /// <summary>
        /// "00:30:00" parses as 30 minutes, but a lone "30" parses as 30 days. A null or
        /// unparseable value gives the fallback.
        /// </summary>
        static TimeSpan ParseTimeSpanOrDefault(string value, TimeSpan fallback)
        {
            if (!TimeSpan.TryParse(value, out TimeSpan timeSpan))
                return fallback;

            return timeSpan;
        }

        static readonly TimeSpan DEFAULT_CACHE_TIME_TO_LIVE = TimeSpan.FromMinutes(30);
        static readonly TimeSpan DEFAULT_FAILURE_CACHE_TIME_TO_LIVE = TimeSpan.FromMinutes(1);
        static readonly TimeSpan DEFAULT_REQUEST_TIMEOUT = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Volatile so that an instance assigned by Initialize or a test hook is visible to TryGet
        /// on other threads.
        /// </summary>
        static volatile IGetVcsAccessInfo mGetAccessInfo;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("vcsaccess");
    }
}
