/*
 * Keeps, for each organization and for each (organization, repository) pair, a fixed array of
 * cache slots, and builds each slot lazily through a factory the caller passes in. Both
 * dictionaries are guarded by mSyncLock, while each container's Caches array is its own lock for
 * reading and writing slots, so slot work never holds the global lock. Every lookup through
 * GetContainer creates a missing container and stamps LastUse with the current UTC time. The
 * cleaning methods use that stamp to drop least recently used or stale containers, and percentage
 * cleaning handles repositories first so that it can spare organizations that still have
 * repository containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace DatalayerFs.Caches
{
    public class CachesContainer
    {
        /// <summary>
        /// Returns the slot's cache, or builds and stores it on first request; because buildCache
        /// runs while the container's array is locked, concurrent callers for the same repository
        /// wait and share one instance, but any other slot access for that repository also waits
        /// until the build finishes.
        /// </summary>
        internal TCache GetRepositoryCache<TCache>(
            uint orgId,
            RepId repId,
            RepositoryCache cacheType,
            Func<uint, RepId, TCache> buildCache)
        {
            var key = new OrgIdAndRepIdCacheKey(orgId, repId);
            Container<OrgIdAndRepIdCacheKey> container =
                GetContainer(key, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                // Slots are stored as object, so every caller of a given cacheType must use the
                // same TCache, otherwise this cast throws InvalidCastException.
                TCache cache = (TCache)container.Caches[cacheIdx];
                // A null slot means the cache was never built or was cleared by
                // ClearRepositoryCache or ClearAllRepositoryCachesForOrganization.
                if (cache != null)
                    return cache;

                cache = buildCache(orgId, repId);
                container.Caches[cacheIdx] = cache;

                return cache;
            }
        }

        /// <summary>
        /// Never builds a cache, but GetContainer still creates an empty container if needed and
        /// refreshes LastUse, so a lookup alone keeps the repository from looking idle to the
        /// cleaners.
        /// </summary>
        internal bool TryGetRepositoryCache<TCache>(
            uint orgId,
            RepId repId,
            RepositoryCache cacheType,
            out TCache cache)
        {
            var key = new OrgIdAndRepIdCacheKey(orgId, repId);
            Container<OrgIdAndRepIdCacheKey> container =
                GetContainer(key, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                cache = (TCache)container.Caches[cacheIdx];
                return cache != null;
            }
        }

        /// <summary>
        /// Overwrites whatever the slot holds; passing null has the same effect as
        /// ClearRepositoryCache.
        /// </summary>
        internal void SetRepositoryCache<TCache>(
            uint orgId,
            RepId repId,
            RepositoryCache cacheType,
            TCache cache)
        {
            var key = new OrgIdAndRepIdCacheKey(orgId, repId);
            Container<OrgIdAndRepIdCacheKey> container =
                GetContainer(key, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                container.Caches[cacheIdx] = cache;
            }
        }

        /// <summary>
        /// Drops the whole container with every slot, without touching LastUse elsewhere; the next
        /// Get call for this pair starts from a new empty container.
        /// </summary>
        internal void RemoveRepositoryContainer(
            uint orgId,
            RepId repId)
        {
            var key = new OrgIdAndRepIdCacheKey(orgId, repId);
            lock (mSyncLock)
            {
                mContainersByRepository.Remove(key);
            }
        }

        /// <summary>
        /// Nulling the slot makes the next GetRepositoryCache call rebuild it through its factory;
        /// if the container is missing, one is created just to be cleared.
        /// </summary>
        internal void ClearRepositoryCache(
            uint orgId,
            RepId repId,
            RepositoryCache cacheType)
        {
            var key = new OrgIdAndRepIdCacheKey(orgId, repId);
            Container<OrgIdAndRepIdCacheKey> container =
                GetContainer(key, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                container.Caches[cacheIdx] = null;
            }
        }

        /// <summary>
        /// Matching containers are collected under mSyncLock and cleared afterwards one container
        /// lock at a time, so the global lock is never held while waiting on a container lock;
        /// LastUse is not refreshed here.
        /// </summary>
        internal void ClearAllRepositoryCachesForOrganization(
            uint orgId,
            RepositoryCache cacheType)
        {
            var containers = new List<Container<OrgIdAndRepIdCacheKey>>();

            lock (mSyncLock)
            {
                foreach (Container<OrgIdAndRepIdCacheKey> container in mContainersByRepository.Values)
                {
                    if (container.Key.mOrgId == orgId)
                        containers.Add(container);
                }
            }

            foreach (Container<OrgIdAndRepIdCacheKey> container in containers)
            {
                lock (container.Caches)
                {
                    int cacheIdx = (int)cacheType;
                    container.Caches[cacheIdx] = null;
                }
            }
        }

        /// <summary>
        /// Organization counterpart of GetRepositoryCache, with the same build-under-container-lock
        /// behaviour and the same rule that a cacheType always maps to one TCache.
        /// </summary>
        internal TCache GetOrganizationCache<TCache>(
            uint orgId,
            OrganizationCache cacheType,
            Func<uint, TCache> buildCache)
        {
            Container<uint> container =
                GetContainer(orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                TCache cache = (TCache)container.Caches[cacheIdx];
                if (cache != null)
                    return cache;

                cache = buildCache(orgId);
                container.Caches[cacheIdx] = cache;
                return cache;
            }
        }

        /// <summary>
        /// Never builds, but creates the organization container if missing and refreshes its
        /// LastUse.
        /// </summary>
        internal bool TryGetOrganizationCache<TCache>(
            uint orgId,
            OrganizationCache cacheType,
            out TCache cache)
        {
            Container<uint> container =
                GetContainer(orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                cache = (TCache)container.Caches[cacheIdx];
                return cache != null;
            }
        }

        internal void SetOrganizationCache<TCache>(
            uint orgId,
            OrganizationCache cacheType,
            TCache cache)
        {
            Container<uint> container =
                GetContainer(orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                container.Caches[cacheIdx] = cache;
            }
        }

        internal void ClearOrganizationCache(
            uint orgId,
            OrganizationCache cacheType)
        {
            Container<uint> container =
                GetContainer(orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;
                container.Caches[cacheIdx] = null;
            }
        }

        /// <summary>
        /// Removes the organization container and every repository container of that organization
        /// in one mSyncLock section.
        /// </summary>
        internal void ClearAllOrganizationCaches(
            uint orgId)
        {
            lock (mSyncLock)
            {
                mContainersByOrganization.Remove(orgId);

                // The keys are copied with ToList because removing from the dictionary while
                // enumerating its live Keys collection would throw InvalidOperationException.
                IEnumerable<OrgIdAndRepIdCacheKey> repKeys = mContainersByRepository.Keys.Where(
                    k => (k.mOrgId == orgId)).ToList();

                foreach (var key in repKeys)
                {
                    mContainersByRepository.Remove(key);
                }
            }
        }

        internal void Reset()
        {
            lock (mSyncLock)
            {
                mContainersByOrganization.Clear();
                mContainersByRepository.Clear();
            }
        }

        /// <summary>
        /// Removes the oldest percentToClean percent of repository containers, then uses the newest
        /// LastUse among them as the cutoff for organizations. Example: 10 repository containers at
        /// 30% gives 10*30/100 = 3 removed; with 3 containers at 30% the integer result is 0, the
        /// cutoff stays DateTime.MinValue and no organization container can pass the strict
        /// less-than test.
        /// </summary>
        internal void CleanByNumber(int percentToClean)
        {
            // Environment.TickCount gives milliseconds, used only for the elapsed time in the log
            // line.
            int startTime = Environment.TickCount;

            mLog.DebugFormat("Cleaning {0}% of the caches", percentToClean);

            DateTime lastDateToClean = CleanRepositoryContainersPercentage(
                percentToClean,
                mContainersByRepository,
                mSyncLock);

            // Receives the live Keys collection, which is read only inside the callee's lock,
            // after the repository removals above.
            CleanOrganizationContainersPercentage(
                percentToClean,
                lastDateToClean,
                mContainersByOrganization,
                mContainersByRepository.Keys,
                mSyncLock);

            mLog.DebugFormat("Cleaned caches by number in {0} ms", Environment.TickCount - startTime);
        }

        /// <summary>
        /// Removes every container whose LastUse is strictly before now minus timeSpan; for example
        /// with a 30 minute span at 12:00 UTC, anything last used before 11:30 goes. Unlike
        /// CleanByNumber, organization containers are removed here even if repository containers of
        /// that organization remain.
        /// </summary>
        internal void CleanNotUsedSince(TimeSpan timeSpan)
        {
            int startTime = Environment.TickCount;

            DateTime lastDateToClean = DateTime.UtcNow.Subtract(timeSpan);

            mLog.DebugFormat("Cleaning caches not used since {0}.", lastDateToClean);

            lock (mSyncLock)
            {
                List<OrgIdAndRepIdCacheKey> containersToRemove = mContainersByRepository.Values
                    .Where(container => container.LastUse < lastDateToClean)
                    .Select(container => container.Key)
                    .ToList();

                for (int i = 0; i < containersToRemove.Count; i++)
                {
                    mContainersByRepository.Remove(containersToRemove[i]);
                }
            }

            lock (mSyncLock)
            {
                List<uint> orgContainersToRemove = mContainersByOrganization.Values
                    .Where(container => container.LastUse < lastDateToClean)
                    .Select(container => container.Key)
                    .ToList();

                for (int i = 0; i < orgContainersToRemove.Count; i++)
                {
                    mContainersByOrganization.Remove(orgContainersToRemove[i]);
                }
            }

            mLog.DebugFormat("Cleaned not used caches in {0} ms", Environment.TickCount - startTime);
        }

        /// <summary>
        /// Sorts repository containers by LastUse ascending and takes the first
        /// Count*percentToClean/100 (integer division), so 100 removes them all. Returns
        /// DateTime.MinValue when nothing is taken.
        /// </summary>
        static DateTime CleanRepositoryContainersPercentage(
            int percentToClean,
            Dictionary<OrgIdAndRepIdCacheKey, Container<OrgIdAndRepIdCacheKey>> containersByRep,
            object syncLock)
        {
            DateTime lastDateToClean = DateTime.MinValue;
            List<OrgIdAndRepIdCacheKey> containersToRemove;

            lock (syncLock)
            {
                containersToRemove = containersByRep.Values
                    .OrderBy(container => container.LastUse)
                    .Take(containersByRep.Count * percentToClean / 100)
                    .Select(container => container.Key)
                    .ToList();

                if (containersToRemove.Count == 0)
                    return lastDateToClean;

                // Ascending order puts the most recently used of the removed containers last; its
                // LastUse is read before the removal loop because the entry is gone afterwards.
                lastDateToClean = containersByRep[containersToRemove[containersToRemove.Count - 1]].LastUse;

                for (int i = 0; i < containersToRemove.Count; i++)
                {
                    containersByRep.Remove(containersToRemove[i]);
                }
            }

            // Logging happens after the lock is released so the global lock is not held during log
            // output.
            for (int i = 0; i < containersToRemove.Count; i++)
            {
                OrgIdAndRepIdCacheKey key = containersToRemove[i];

                mLog.InfoFormat("Clean caches from repository {0}@{1}.", key.mRepId, key.mOrgId);
            }

            return lastDateToClean;
        }

        /// <summary>
        /// Builds the set of organizations that still own repository containers after the
        /// repository pass, then removes the oldest idle organization containers. Example: 4
        /// organization containers at 50% allow at most 2 removals, and an organization whose
        /// LastUse equals the cutoff exactly is kept.
        /// </summary>
        static void CleanOrganizationContainersPercentage(
            int percentToClean,
            DateTime lastDateToClean,
            Dictionary<uint, Container<uint>> containersByOrganization,
            ICollection<OrgIdAndRepIdCacheKey> containersByRepKeys,
            object syncLock)
        {
            HashSet<uint> orgIdsInUse;
            List<uint> orgContainersToRemove;

            lock (syncLock)
            {
                orgIdsInUse = new HashSet<uint>();

                foreach (OrgIdAndRepIdCacheKey repKey in containersByRepKeys)
                {
                    orgIdsInUse.Add(repKey.mOrgId);
                }

                // Only organizations that have no repository container left and were last used
                // before the cutoff can be removed. The Take count is computed from all
                // organization containers, not from the filtered ones.
                orgContainersToRemove = containersByOrganization.Values
                    .OrderBy(container => container.LastUse)
                    .Where(container => (container.LastUse < lastDateToClean) &&
                        !orgIdsInUse.Contains(container.Key))
                    .Take(containersByOrganization.Count * percentToClean / 100)
                    .Select(container => container.Key)
                    .ToList();

                for (int i = 0; i < orgContainersToRemove.Count; i++)
                {
                    containersByOrganization.Remove(orgContainersToRemove[i]);
                }
            }

            for (int i = 0; i < orgContainersToRemove.Count; i++)
            {
                mLog.InfoFormat("Clean caches from organization {0}", orgContainersToRemove[i]);
            }
        }

        /// <summary>
        /// Looks up or creates the container and stamps LastUse, all under syncLock.
        /// </summary>
        static Container<TKey> GetContainer<TKey>(
            TKey key,
            int numCaches,
            Dictionary<TKey, Container<TKey>> containers,
            object syncLock)
        {
            lock (syncLock)
            {
                Container<TKey> container;
                if (!containers.TryGetValue(key, out container))
                {
                    container = new Container<TKey>(key, numCaches);
                    containers[key] = container;
                }

                container.LastUse = DateTime.UtcNow;
                return container;
            }
        }

        /// <summary>
        /// Read and written only under mSyncLock, like mContainersByOrganization.
        /// </summary>
        readonly Dictionary<OrgIdAndRepIdCacheKey, Container<OrgIdAndRepIdCacheKey>> mContainersByRepository =
            new Dictionary<OrgIdAndRepIdCacheKey, Container<OrgIdAndRepIdCacheKey>>(
                new OrgIdAndRepIdCacheKeyEqualityComparer());

        readonly Dictionary<uint, Container<uint>> mContainersByOrganization =
            new Dictionary<uint, Container<uint>>();

        /// <summary>
        /// Guards both dictionaries and the LastUse stamps, not the cache slots, which are locked
        /// through each container's Caches array.
        /// </summary>
        readonly object mSyncLock = new object();

        /// <summary>
        /// Slot count equals the number of enum members: 12 for RepositoryCache and 6 for
        /// OrganizationCache. Since the enums use default consecutive values from 0, each member is
        /// a valid index.
        /// </summary>
        static readonly int mNumRepositoryCaches = Enum.GetValues(typeof(RepositoryCache)).Length;
        static readonly int mNumOrganizationCaches = Enum.GetValues(typeof(OrganizationCache)).Length;
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// Groups the cache slots of one key; Key is also used by the cleaners to find the
        /// dictionary entry to remove.
        /// </summary>
        class Container<TKey>
        {
            internal readonly TKey Key;
            internal readonly object[] Caches;
            internal DateTime LastUse;

            internal Container(TKey key, int numCaches)
            {
                Key = key;
                Caches = new object[numCaches];
            }
        }

        /// <summary>
        /// Member order sets the slot index, for example ItemName is 3 and ChildItemIndex is 5, so
        /// inserting a member shifts every later index.
        /// </summary>
        internal enum RepositoryCache
        {
            Acl,
            AclId,
            Seid,
            ItemName,
            BlobIndex,
            ChildItemIndex,
            RevisionIndex,
            Tree,
            WorkspaceUvcsBlobMapping,
            BlobReference,
            WorkspaceGitLfsRevisions,
            CollabRevisions,
        }

        /// <summary>
        /// PurgeExtension is slot 4 of each organization container.
        /// </summary>
        internal enum OrganizationCache
        {
            Acl,
            AclId,
            Seid,
            SeidActivator,
            PurgeExtension,
            RepositoryType,
        }
    }
}
