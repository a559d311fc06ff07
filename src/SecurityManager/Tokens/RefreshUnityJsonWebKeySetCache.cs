/*
 * Periodically refreshes a shared JSON Web Key Set cache. Register reads the refresh interval from
 * settings and gives a new instance to the activity scheduler, which later calls Execute to
 * refresh the cache.
 */
using System;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.Tokens
{
    public class RefreshUnityJsonWebKeySetCache : IScheduledActivity
    {
        readonly JsonWebKeySetCache mJsonWebKeySetCache;

        public static void Register(
            UnityTokenSettings settings,
            JsonWebKeySetCache keysCache)
        {
            // If the setting is missing or is not a valid TimeSpan string, the interval falls back
            // to six hours.
            if (!TimeSpan.TryParse(settings.KeysRefreshTimeSpan, out TimeSpan refreshCacheTimeSpan))
            {
                refreshCacheTimeSpan = TimeSpan.FromHours(6);
            }

            ActivityScheduler.Get().RegisterActivity(
                new RefreshUnityJsonWebKeySetCache(keysCache),
                (int)refreshCacheTimeSpan.TotalMilliseconds,
                "Refresh Unity signing keys");
        }

        /// <summary>
        /// Called by the scheduler at each interval, passing its cancellation token on to the cache
        /// refresh.
        /// </summary>
        void IScheduledActivity.Execute(CancellationToken cancellationToken)
        {
            mJsonWebKeySetCache.Refresh(cancellationToken);
        }

        RefreshUnityJsonWebKeySetCache(
            JsonWebKeySetCache jsonWebKeySetCache)
        {
            mJsonWebKeySetCache = jsonWebKeySetCache;
        }
    }
}
