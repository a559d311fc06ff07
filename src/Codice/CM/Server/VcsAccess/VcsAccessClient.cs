using System;
using System.Collections.Concurrent;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.VcsAccess
{
    // Gets the credentials of the VCS connections, from two sources: those stored in Integration
    // Manager, and those held in a Build Automation workspace.
    internal class VcsAccessClient : IGetVcsAccess, IGetVcsAccessInfo
    {
        // A token might expire between the cache and the Git fetch that uses it, so a cached
        // token is dropped a minute before its expiration.
        static readonly TimeSpan EXPIRATION_MARGIN = TimeSpan.FromMinutes(1);

        static readonly ILog mLog = LogManager.GetLogger("vcsaccess");

        readonly IntegrationManagerConnectionClient mIntegrationManagerClient;
        readonly UbaConnectionClient mUbaClient;
        readonly TimeSpan mCacheTimeToLive;
        readonly TimeSpan mFailureCacheTimeToLive;

        // The caching and the expired entries removal are per connection. The data structures
        // are thread safe, so a cache miss runs in the calling thread.
        readonly ConcurrentDictionary<AccessKey, CacheEntry> mCache =
            new ConcurrentDictionary<AccessKey, CacheEntry>();

        readonly ConcurrentQueue<QueuedExpiration> mExpirations =
            new ConcurrentQueue<QueuedExpiration>();

        /// <summary>
        /// 1 while one thread removes expired entries, 0 otherwise. It is set with
        /// Interlocked.CompareExchange.
        /// </summary>
        int mIsRemovingExpiredEntries;

        internal VcsAccessClient(
            IntegrationManagerConnectionClient integrationManagerClient,
            UbaConnectionClient ubaClient,
            TimeSpan cacheTimeToLive,
            TimeSpan failureCacheTimeToLive)
        {
            mIntegrationManagerClient = integrationManagerClient;
            mUbaClient = ubaClient;
            mCacheTimeToLive = cacheTimeToLive;
            mFailureCacheTimeToLive = failureCacheTimeToLive;
        }

        // A cached credential, answered without throwing so that the hot path never pays for an
        // exception. False when there is nothing cached to reuse: the connection was never asked
        // for, its cached answer expired, or it is cached as broken.
        internal bool TryGetCachedCredential(
            string organizationId,
            Guid projectId,
            Guid connectionId,
            DateTime utcNow,
            out VcsAccessCredential credential)
        {
            var key = new AccessKey(organizationId, projectId, connectionId);

            // A cached failure reads as a miss here. GetCredential is what rethrows it.
            if (!TryGetFromCache(key, utcNow, mCache, out CacheEntry cacheEntry) ||
                cacheEntry.FailureKeyMessage != null)
            {
                credential = null;
                return false;
            }

            credential = cacheEntry.Credential;
            return true;
        }

        VcsAccessInfo IGetVcsAccessInfo.GetAccessInfo(
            string organizationId, Guid projectId, Guid connectionId)
        {
            VcsAccessCredential credential = ((IGetVcsAccess)this).GetCredential(
                organizationId, projectId, connectionId);

            return new VcsAccessInfo(credential.ProviderType, credential.Url, credential.Token);
        }

        VcsAccessCredential IGetVcsAccess.GetCredential(
            string organizationId, Guid projectId, Guid connectionId)
        {
            // Without an organization or a project the connection cannot be resolved. This failure
            // is thrown before the cache is read and is never cached.
            if (string.IsNullOrEmpty(organizationId) || projectId == Guid.Empty)
            {
                mLog.WarnFormat(
                    "The connection {0} cannot be asked for without an organization and a project",
                    connectionId);
                throw new CmException(
                    "VCS_CONNECTION_NOT_FOUND", connectionId.ToString());
            }

            var key = new AccessKey(organizationId, projectId, connectionId);

            // A cached failure is rethrown with the same key message, so callers see the same
            // exception until it expires.
            if (TryGetFromCache(key, DateTime.UtcNow, mCache, out CacheEntry cacheEntry))
            {
                if (cacheEntry.FailureKeyMessage != null)
                    throw new CmException(cacheEntry.FailureKeyMessage, connectionId.ToString());

                return cacheEntry.Credential;
            }

            try
            {
                VcsAccessCredential credential = FetchCredential(
                    organizationId, projectId, connectionId,
                    mIntegrationManagerClient, mUbaClient);

                // The expiry is computed from the time after the fetch, since the remote calls and
                // their retries can take a while.
                DateTime utcNow = DateTime.UtcNow;
                TimeSpan timeToLive = GetTimeToLive(
                    credential.ExpiresAtUtc, utcNow, mCacheTimeToLive);

                // A credential expiring within the margin is returned but not cached, so the next
                // call fetches it again.
                if (timeToLive > TimeSpan.Zero)
                    AddToCache(
                        key, credential, null, utcNow, timeToLive,
                        mCache, mExpirations, ref mIsRemovingExpiredEntries);

                return credential;
            }
            catch (CmException e) when (IsCacheableFailure(e.KeyMessage))
            {
                // CANNOT_BE_RETRIEVED is not cached, so an outage or an unexpected status is
                // retried on the next call. Cached failures live for the failure time to live,
                // whatever their kind.
                AddToCache(
                    key, null, e.KeyMessage, DateTime.UtcNow, mFailureCacheTimeToLive,
                    mCache, mExpirations, ref mIsRemovingExpiredEntries);
                throw;
            }
        }

        // Integration Manager is asked first. Only a connection missing from Integration Manager
        // is asked to Build Automation: any other failure (an unreachable tenant, a revoked
        // connection) is not a reason to change where the connection is resolved.
        static VcsAccessCredential FetchCredential(
            string organizationId,
            Guid projectId,
            Guid connectionId,
            IntegrationManagerConnectionClient integrationManagerClient,
            UbaConnectionClient ubaClient)
        {
            // Without an Integration Manager client every connection goes straight to Build
            // Automation. Without a Build Automation client, the NOT_FOUND from Integration
            // Manager propagates unchanged.
            if (integrationManagerClient != null)
            {
                try
                {
                    return integrationManagerClient.GetCredential(projectId, connectionId);
                }
                catch (CmException e) when (ubaClient != null &&
                                            e.KeyMessage == "VCS_CONNECTION_NOT_FOUND")
                {
                    mLog.InfoFormat(
                        "The connection {0} is not in Integration Manager, asking Build" +
                        " Automation",
                        connectionId);
                }
            }

            return ubaClient.GetCredential(organizationId, projectId, connectionId);
        }

        /// <summary>
        /// The configured time to live, shortened so the entry expires a minute before the token.
        /// Example: a token expiring at 10:30 at 10:00 gives 10 minutes when 10 are configured, and
        /// 29 when 60 are. The result can be zero or negative.
        /// </summary>
        static TimeSpan GetTimeToLive(
            DateTime? expiresAtUtc, DateTime utcNow, TimeSpan cacheTimeToLive)
        {
            if (expiresAtUtc == null)
                return cacheTimeToLive;

            TimeSpan timeToLive = expiresAtUtc.Value - EXPIRATION_MARGIN - utcNow;

            return timeToLive < cacheTimeToLive ? timeToLive : cacheTimeToLive;
        }

        // The failures worth caching are about the connection itself: it does not exist yet, the
        // credential logic cannot provide the token, or the token cannot be read with the
        // configured key.
        static bool IsCacheableFailure(string keyMessage)
        {
            return keyMessage == "VCS_CONNECTION_NOT_FOUND" ||
                   keyMessage == "VCS_CONNECTION_TOKEN_NOT_AVAILABLE" ||
                   keyMessage == "VCS_CONNECTION_TOKEN_CANNOT_BE_DECRYPTED";
        }

        static bool TryGetFromCache(
            AccessKey key,
            DateTime utcNow,
            ConcurrentDictionary<AccessKey, CacheEntry> cache,
            out CacheEntry cacheEntry)
        {
            if (!cache.TryGetValue(key, out cacheEntry))
                return false;

            if (IsExpired(cacheEntry.ExpirationUtcTime, utcNow))
            {
                // Removes only if the entry is still the one read, so a fresh entry stored
                // meanwhile by another thread is kept.
                cache.TryRemove(
                    new System.Collections.Generic.KeyValuePair<AccessKey, CacheEntry>(
                        key, cacheEntry));
                cacheEntry = default;
                return false;
            }

            return true;
        }

        static void AddToCache(
            AccessKey key,
            VcsAccessCredential credential,
            string failureKeyMessage,
            DateTime utcNow,
            TimeSpan cacheTimeToLive,
            ConcurrentDictionary<AccessKey, CacheEntry> cache,
            ConcurrentQueue<QueuedExpiration> expirationQueue,
            ref int isRemovingExpiredEntries)
        {
            DateTime expirationUtcTime = utcNow.Add(cacheTimeToLive);

            // The indexer replaces any previous entry. Its older queued expiration does no harm,
            // because removal checks the current entry's own time.
            cache[key] = new CacheEntry(credential, failureKeyMessage, expirationUtcTime);
            expirationQueue.Enqueue(new QueuedExpiration(key, expirationUtcTime));

            RemoveExpiredEntries(utcNow, cache, expirationQueue, ref isRemovingExpiredEntries);
        }

        // Only one thread removes the expired entries at a time. The others find nothing to do
        // and go back to their own work.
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
                // The queue is in insertion order, not expiration order, since the time to live
                // varies per entry. The loop stops at the first entry not yet due. Later entries
                // already due wait for another call or are dropped when read.
                while (expirationQueue.TryPeek(out QueuedExpiration queuedExpiration) &&
                       utcNow >= queuedExpiration.UtcTime)
                {
                    expirationQueue.TryDequeue(out _);

                    // The key may have been stored again with a later expiration, so only an entry
                    // that is itself expired is removed, and only if unchanged.
                    if (cache.TryGetValue(queuedExpiration.Key, out CacheEntry cacheEntry) &&
                        IsExpired(cacheEntry.ExpirationUtcTime, utcNow))
                        cache.TryRemove(
                            new System.Collections.Generic.KeyValuePair<AccessKey, CacheEntry>(
                                queuedExpiration.Key, cacheEntry));
                }
            }
            finally
            {
                // Released in finally so that an exception cannot leave removal locked for good.
                Volatile.Write(ref isRemovingExpiredEntries, 0);
            }
        }

        static bool IsExpired(DateTime expirationUtcTime, DateTime utcTime)
        {
            return utcTime >= expirationUtcTime;
        }

        // The cache is per organization because the same connection guid could exist in two
        // different organizations.
        readonly struct AccessKey : IEquatable<AccessKey>
        {
            readonly string mOrganizationId;
            readonly Guid mProjectId;
            readonly Guid mConnectionId;

            internal AccessKey(string organizationId, Guid projectId, Guid connectionId)
            {
                mOrganizationId = organizationId;
                mProjectId = projectId;
                mConnectionId = connectionId;
            }

            public bool Equals(AccessKey other)
            {
                return mConnectionId == other.mConnectionId &&
                       mProjectId == other.mProjectId &&
                       mOrganizationId.Equals(other.mOrganizationId, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                return obj is AccessKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                // Hashing only the connection id keeps the hash consistent with the
                // case-insensitive organization comparison in Equals.
                return mConnectionId.GetHashCode();
            }
        }

        // Either a credential or the reason it could not be obtained. Caching the failures
        // avoids asking Integration Manager or Build Automation again on every request.
        readonly struct CacheEntry : IEquatable<CacheEntry>
        {
            internal readonly VcsAccessCredential Credential;
            internal readonly string FailureKeyMessage;
            internal readonly DateTime ExpirationUtcTime;

            internal CacheEntry(
                VcsAccessCredential credential, string failureKeyMessage, DateTime expirationUtcTime)
            {
                Credential = credential;
                FailureKeyMessage = failureKeyMessage;
                ExpirationUtcTime = expirationUtcTime;
            }

            /// <summary>
            /// Reference equality on the credential lets TryRemove with a key-value pair tell the
            /// entry that was read from one stored later.
            /// </summary>
            public bool Equals(CacheEntry other)
            {
                return ReferenceEquals(Credential, other.Credential) &&
                       FailureKeyMessage == other.FailureKeyMessage &&
                       ExpirationUtcTime == other.ExpirationUtcTime;
            }

            public override bool Equals(object obj)
            {
                return obj is CacheEntry entry && Equals(entry);
            }

            public override int GetHashCode()
            {
                return ExpirationUtcTime.GetHashCode();
            }
        }

        // Queued in insertion order.
        readonly struct QueuedExpiration
        {
            internal readonly AccessKey Key;
            internal readonly DateTime UtcTime;

            internal QueuedExpiration(AccessKey key, DateTime utcTime)
            {
                Key = key;
                UtcTime = utcTime;
            }
        }
    }
}
