/*
 * Builds one shared VCS access client from settings and stores it in a static field that the
 * TryGet overloads read. Initialize returns without touching the field when settings are null or
 * when neither endpoint has all of its values. Otherwise it creates one HttpClient and builds a
 * connection client for each configured endpoint. For the UBA endpoint it first reads the private
 * key file. It then hands both connection clients and the parsed cache lifetimes to
 * VcsAccessClient. Any exception is logged, and the field keeps its earlier value. The test hooks
 * replace or clear the field directly.
 */
using System;
using System.IO;
using System.Net.Http;

using Codice.LogWrapper;

namespace Codice.CM.Server.VcsAccess
{
    /// <summary>
    /// Bootstraps the singleton <see cref="IGetVcsAccess"/> using values from
    /// <see cref="VcsAccessSettings"/>.
    /// Two configuration paths are supported:
    /// (1) IM-only  - <see cref="VcsAccessSettings.IntegrationManagerBaseUrl"/>, KeyId, SecretKey;
    /// (2) UBA      - <see cref="VcsAccessSettings.BaseUrl"/>, KeyId, SecretKey, CredentialsPrivateKeyPath.
    /// </summary>
    internal static class VcsAccessService
    {
        /// <summary>
        /// Volatile so that a client written by Initialize or a test hook is seen by threads
        /// calling TryGet. Null means no client is available.
        /// </summary>
        static volatile IGetVcsAccess mGetVcsAccess;

        internal static void Initialize(VcsAccessSettings settings)
        {
            if (settings == null)
                return;

            // The key id and secret are shared by both checks, so both endpoints can be configured
            // at once, and then both clients are built.
            bool imConfigured = IsIntegrationManagerConfigured(
                settings.IntegrationManagerBaseUrl, settings.KeyId, settings.SecretKey);

            bool ubaConfigured = IsUbaConfigured(
                settings.BaseUrl, settings.KeyId, settings.SecretKey,
                settings.CredentialsPrivateKeyPath);

            if (!imConfigured && !ubaConfigured)
                return;

            try
            {
                // This one HttpClient is passed to both connection clients, so the timeout applies
                // to every request from either. For example, "00:00:10" gives 10 seconds, and a
                // missing or unparsable value gives the 30 second default.
                HttpClient httpClient = new HttpClient
                {
                    Timeout = ParseTimeSpanOrDefault(
                        settings.RequestTimeoutTimeSpan, DEFAULT_REQUEST_TIMEOUT),
                };

                // Both clients are forwarded to VcsAccessClient. When only one of the
                // two endpoints is configured, the corresponding client is null.
                IntegrationManagerConnectionClient integrationManagerConnectionClient =
                    imConfigured
                        ? IntegrationManagerConnectionClient.Build(
                              settings.IntegrationManagerBaseUrl,
                              settings.KeyId,
                              settings.SecretKey,
                              httpClient)
                        : null;

                UbaConnectionClient ubaConnectionClient = ubaConfigured
                    ? UbaConnectionClient.Build(
                          settings.BaseUrl,
                          settings.KeyId,
                          settings.SecretKey,
                          File.ReadAllText(GetCredentialsPrivateKeyPath(settings)),
                          httpClient)
                    : null;

                mGetVcsAccess = new VcsAccessClient(
                    integrationManagerConnectionClient,
                    ubaConnectionClient,
                    ParseTimeSpanOrDefault(
                        settings.CacheTimeToLiveTimeSpan, DEFAULT_CACHE_TIME_TO_LIVE),
                    ParseTimeSpanOrDefault(
                        settings.FailureCacheTimeToLiveTimeSpan,
                        DEFAULT_FAILURE_CACHE_TIME_TO_LIVE));
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "The VCS access client cannot be initialized. Error: {0}{1}{2}",
                    e.Message, Environment.NewLine, e.StackTrace);
            }
        }

        internal static bool TryGet(out IGetVcsAccess getVcsAccess)
        {
            // The volatile field is read once, so the value returned and the null check agree even
            // if another thread changes the field meanwhile.
            getVcsAccess = mGetVcsAccess;
            return getVcsAccess != null;
        }

        /// <summary>
        /// The same client, seen as the provider type, url and token of a connection.
        /// </summary>
        internal static bool TryGet(out IGetVcsAccessInfo getAccessInfo)
        {
            // The result is ignored: a null client fails the cast below. A client that does not
            // implement IGetVcsAccessInfo also gives false.
            IGetVcsAccess getVcsAccess;
            TryGet(out getVcsAccess);

            getAccessInfo = getVcsAccess as IGetVcsAccessInfo;
            return getAccessInfo != null;
        }

        internal static void SetForTesting(IGetVcsAccess getVcsAccess)
        {
            mGetVcsAccess = getVcsAccess;
        }

        internal static void ResetForTesting()
        {
            mGetVcsAccess = null;
        }

        static bool IsIntegrationManagerConfigured(
            string integrationManagerBaseUrl, string keyId, string secretKey)
        {
            // Null and empty both count as unset. A whitespace-only value counts as set.
            return !string.IsNullOrEmpty(integrationManagerBaseUrl) &&
                   !string.IsNullOrEmpty(keyId) &&
                   !string.IsNullOrEmpty(secretKey);
        }

        static bool IsUbaConfigured(
            string baseUrl, string keyId, string secretKey, string credentialsPrivateKeyPath)
        {
            return !string.IsNullOrEmpty(baseUrl) &&
                   !string.IsNullOrEmpty(keyId) &&
                   !string.IsNullOrEmpty(secretKey) &&
                   !string.IsNullOrEmpty(credentialsPrivateKeyPath);
        }

        static string GetCredentialsPrivateKeyPath(VcsAccessSettings settings)
        {
            // Absolute path configured: trust it as-is.
            if (Path.IsPathRooted(settings.CredentialsPrivateKeyPath))
                return settings.CredentialsPrivateKeyPath;

            return Path.Combine(ServerPath.Get(), settings.CredentialsPrivateKeyPath);
        }

        static TimeSpan ParseTimeSpanOrDefault(string value, TimeSpan fallback)
        {
            // TryParse fails on null or empty input, so unset settings use the fallback. For
            // example, "01:30:00" parses to 90 minutes.
            if (!TimeSpan.TryParse(value, out TimeSpan parsed))
                return fallback;

            return parsed;
        }

        static readonly TimeSpan DEFAULT_CACHE_TIME_TO_LIVE = TimeSpan.FromMinutes(30.0);
        static readonly TimeSpan DEFAULT_FAILURE_CACHE_TIME_TO_LIVE = TimeSpan.FromMinutes(1.0);
        static readonly TimeSpan DEFAULT_REQUEST_TIMEOUT = TimeSpan.FromSeconds(30.0);
        static readonly ILog mLog = LogManager.GetLogger("vcsaccess");
    }
}
