/*
 * Builds the cache of Unity token signing keys from settings: the configured JWKS URL, a file path
 * under the server directory, a new HttpClient and two on-demand refresh timings.
 */
using System;
using System.IO;
using System.Net.Http;

using Codice.CM.Server;

namespace SecurityManager.Tokens
{
    public static class BuildUnityJsonWebKeySetCache
    {
        public static JsonWebKeySetCache Build(UnityTokenSettings settings)
        {
            return JsonWebKeySetCache.Build(
                settings.JwksUrl,
                Path.Combine(ServerPath.Get(), JwksFile),
                new HttpClient(),
                ParseTimeSpanOrDefault(
                    settings.KeysOnDemandRefreshThrottleTimeSpan, DefaultThrottleTimeSpan),
                ParseTimeSpanOrDefault(
                    settings.KeysOnDemandRefreshWaitTimeoutTimeSpan, DefaultWaitTimeoutTimeSpan));
        }

        /// <summary>
        /// Null or unparsable values fall back to the default, so "00:02:00" gives two minutes and
        /// "abc" gives the fallback.
        /// </summary>
        static TimeSpan ParseTimeSpanOrDefault(string value, TimeSpan fallback)
        {
            return TimeSpan.TryParse(value, out TimeSpan result) ? result : fallback;
        }

        const string JwksFile = "unity_signing_keys.json";
        static readonly TimeSpan DefaultThrottleTimeSpan = TimeSpan.FromMinutes(5);
        static readonly TimeSpan DefaultWaitTimeoutTimeSpan = TimeSpan.FromSeconds(10);
    }
}
