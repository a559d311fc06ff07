/*
 * Resolves branch ids and GUIDs into BranchInfo objects, caching them per repository so a branch
 * is normally fetched from the server once. A dictionary maps each RepositorySpec to its own
 * RepositoryBranchesCache, created on first use under a lock on that dictionary. Each cache keeps
 * id and GUID indexes in step, so a branch found by one lookup is also found by the other. On a
 * miss the resolver looks up the repository, gets a branch handler for its server from a static
 * provider (the connection unless one was injected) and stores the answer, null included.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    public class BranchResolver : IBranchResolver, IBranchResolverWithPersmissionProtection
    {
        /// <summary>
        /// BuildPreCachedBranchResolver creates a new BranchResolver and preload its cache using
        /// the information provided as parameters.
        /// </summary>
        /// <param name="branchIdsByRepository">
        /// A dictionary where the key is the branch Repository and the value is a list of branch IDs
        /// </param>
        /// <returns>
        /// A <see cref="BranchResolver"/>
        /// </returns>
        public static BranchResolver BuildPreCachedBranchResolver(
            Dictionary<RepositorySpec, HashSet<long>> branchIdsByRepository)
        {
            BranchResolver result = new BranchResolver();

            foreach (RepositorySpec repSpec in branchIdsByRepository.Keys)
            {
                List<long> branchIds = branchIdsByRepository[repSpec].ToList();

                // Empty id sets are skipped so no server request is made for them; every other
                // repository costs one batched request.
                if (branchIds.Count == 0)
                    continue;

                List<BranchInfo> branchInfos = ResolveBranches(repSpec, branchIds);

                RepositoryBranchesCache branchesCache = result.GetRepositoryCache(repSpec);
                branchesCache.AddBranches(branchInfos);
            }

            return result;
        }

        public BranchInfo GetBranchInfo(RepositorySpec repSpec, long brId)
        {
            // -1 is treated as no branch, and such requests return null without touching any
            // cache.
            if (repSpec == null || brId == -1)
                return null;

            RepositoryBranchesCache repCache = GetRepositoryCache(repSpec);

            return GetBranchInfo(
                repSpec,
                brId,
                repCache);
        }

        public BranchInfo GetBranchInfoWithPermissionProtection(
            RepositorySpec repSpec,
            long brId)
        {
            if (repSpec == null || brId == -1)
                return null;

            RepositoryBranchesCache repCache = GetRepositoryCache(repSpec);

            // Branches that already raised a security error are remembered, so later calls return
            // null without asking the server again.
            if (repCache.ContainsBranchWithoutPermissions(brId))
                return null;

            try
            {
                return GetBranchInfo(
                    repSpec,
                    brId,
                    repCache);
            }
            catch (CmSecurityException)
            {
                // Only CmSecurityException is absorbed here; any other failure from the server
                // reaches the caller and nothing is cached for it.
                repCache.AddBranchWithoutPermissions(brId);
                return null;
            }
        }

        public BranchInfo GetBranchInfo(
            RepositorySpec repSpec,
            Guid brGuid)
        {
            if (repSpec == null || brGuid == Guid.Empty)
                return null;

            RepositoryBranchesCache repCache = GetRepositoryCache(repSpec);

            if (!repCache.TryGetBranchFromGuid(brGuid, out BranchInfo branchInfo))
            {
                // A null answer from the server is stored too, so the next lookup of the same GUID
                // returns null from the cache rather than querying again.
                branchInfo = repCache.AddBranchByGuid(brGuid, ResolveBranch(repSpec, brGuid));
            }

            return branchInfo;
        }

        public void SetBranchInfo(RepositorySpec repSpec, BranchInfo brInfo)
        {
            if (repSpec == null || brInfo == null)
                return;

            RepositoryBranchesCache repCache = GetRepositoryCache(repSpec);

            // Lets callers seed the cache with a branch they already hold, overwriting any entry
            // for that id and indexing it by GUID as well.
            repCache.AddBranchById(brInfo.Id, brInfo);
        }

        public void Clear()
        {
            // Drops every repository cache, including the record of branches without permissions;
            // a lookup already in progress keeps using the cache it fetched.
            lock (mCache)
            {
                mCache.Clear();
            }
        }

        /// <summary>
        /// SetBranchHandlerProvider sets the BranchHandlerProvider that will be
        /// used to create new IBranchHandlers
        /// </summary>
        /// <remarks>
        /// This method is internal to expose it to the tests.
        /// It is used to change the IBranchHandlerProvider in tests to be able
        /// to provided mocked branch handlers to the classes under test.
        /// </remarks>
        internal static void SetBranchHandlerProvider(IBranchHandlerProvider branchHandlerProvider)
        {
            mBranchHandlerProvider = branchHandlerProvider;
        }

        RepositoryBranchesCache GetRepositoryCache(RepositorySpec repSpec)
        {
            lock (mCache)
            {
                // Checking and inserting under the same lock means concurrent callers for one
                // RepositorySpec share a single cache instance.
                if (!mCache.TryGetValue(repSpec, out RepositoryBranchesCache repCache))
                {
                    repCache = new RepositoryBranchesCache();
                    mCache[repSpec] = repCache;
                }

                return repCache;
            }
        }

        static BranchInfo GetBranchInfo(
            RepositorySpec repSpec,
            long brId,
            RepositoryBranchesCache cache)
        {
            // The server call happens outside the cache lock, so two threads missing the same id
            // may both resolve it; the later write wins.
            if (!cache.TryGetBranchFromId(brId, out BranchInfo branchInfo))
            {
                branchInfo = cache.AddBranchById(brId, ResolveBranch(repSpec, brId));
            }

            return branchInfo;
        }

        static BranchInfo ResolveBranch(RepositorySpec repSpec, Guid brGuid)
        {
            RepositoryInfo repository = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            IBranchHandler branchHandler = GetBranchHandlerProvider().GetBranchHandler(repository.Server);

            return branchHandler.GetBranchInfo(repository.Id, brGuid);
        }

        static BranchInfo ResolveBranch(RepositorySpec repSpec, long brId)
        {
            RepositoryInfo repository = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            IBranchHandler branchHandler = GetBranchHandlerProvider().GetBranchHandler(repository.Server);

            return branchHandler.GetBranchInfo(repository.Id, brId);
        }

        static List<BranchInfo> ResolveBranches(RepositorySpec repSpec, List<long> branchIds)
        {
            RepositoryInfo repository = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            IBranchHandler branchHandler = GetBranchHandlerProvider().GetBranchHandler(repository.Server);

            return branchHandler.GetBranchInfos(repository.Id, branchIds);
        }

        static IBranchHandlerProvider GetBranchHandlerProvider()
        {
            // A null provider means none was injected, so the shared connection is used.
            if (mBranchHandlerProvider == null)
                return CmConnection.Get();
            return mBranchHandlerProvider;
        }

        readonly Dictionary<RepositorySpec, RepositoryBranchesCache> mCache =
            new Dictionary<RepositorySpec, RepositoryBranchesCache>();

        static IBranchHandlerProvider mBranchHandlerProvider;

        /// <summary>
        /// Per-repository store whose methods all take mSyncLock, so lookups in one repository do
        /// not wait on another's lock.
        /// </summary>
        class RepositoryBranchesCache
        {
            internal BranchInfo AddBranchById(long brId, BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    mIdCache[brId] = brInfo;
                    // A null result is kept under the requested id only, since there is no GUID to
                    // index it by.
                    if (brInfo != null)
                        mGuidCache[brInfo.GUID] = brInfo;

                    return brInfo;
                }
            }

            internal BranchInfo AddBranchByGuid(Guid brGuid, BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    mGuidCache[brGuid] = brInfo;
                    if (brInfo != null)
                        mIdCache[brInfo.Id] = brInfo;

                    return brInfo;
                }
            }

            internal void AddBranches(List<BranchInfo> branchInfos)
            {
                lock (mSyncLock)
                {
                    // Entries are written under both keys with no null check, replacing earlier
                    // entries for the same id or GUID.
                    foreach (BranchInfo brInfo in branchInfos)
                    {
                        mIdCache[brInfo.Id] = brInfo;
                        mGuidCache[brInfo.GUID] = brInfo;
                    }
                }
            }

            internal void AddBranchWithoutPermissions(long brId)
            {
                lock (mSyncLock)
                {
                    mBranchesWithoutPermissionsCache[brId] = null;
                }
            }

            internal bool ContainsBranchWithoutPermissions(long brId)
            {
                lock (mSyncLock)
                {
                    return mBranchesWithoutPermissionsCache.ContainsKey(brId);
                }
            }

            internal bool TryGetBranchFromId(long brId, out BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    return mIdCache.TryGetValue(brId, out brInfo);
                }
            }

            internal bool TryGetBranchFromGuid(Guid brGuid, out BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    return mGuidCache.TryGetValue(brGuid, out brInfo);
                }
            }

            readonly Dictionary<long, BranchInfo> mIdCache = new Dictionary<long, BranchInfo>();
            readonly Dictionary<Guid, BranchInfo> mGuidCache = new Dictionary<Guid, BranchInfo>();
            /// <summary>
            /// Used as a set: only the keys matter, and the stored value is always null.
            /// </summary>
            readonly Dictionary<long, object> mBranchesWithoutPermissionsCache = new Dictionary<long, object>();

            readonly object mSyncLock = new object();
        }
    }
}
