/*
 * Memoizes another IRepositorySpecResolver's answers per RepositorySpec in a dictionary that is
 * guarded by one lock object. GetRepInfo checks the cache first and, on a miss, asks the wrapped
 * resolver and stores whatever it returns. Set seeds entries. Remove, RemoveByServerAndRepId and
 * ClearCache drop entries so that the next lookup goes back to the wrapped resolver.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    internal class CachedRepositorySpecResolver : IRepositorySpecResolver
    {
        internal CachedRepositorySpecResolver(IRepositorySpecResolver resolver)
        {
            mResolver = resolver;
            mSolvedRepositories = new Dictionary<RepositorySpec, RepositoryInfo>();
        }

        public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            if (repSpec == null)
                return null;

            RepositoryInfo resultRepInfo;

            // The lookup and the store each take the lock separately, so concurrent misses on one
            // spec may each call the wrapped resolver, and the later store wins.
            if (TryGetRepositoryInfo(repSpec, out resultRepInfo))
                return resultRepInfo;

            // A null result is cached too, so that spec is not resolved again until it is removed
            // or the cache is cleared.
            resultRepInfo = mResolver.GetRepInfo(repSpec);
            SetRepositoryInfo(repSpec, resultRepInfo);

            return resultRepInfo;
        }

        internal void ClearCache()
        {
            lock (mSyncRoot)
            {
                mSolvedRepositories.Clear();
            }
        }

        internal void Remove(RepositoryInfo repInfo)
        {
            // Removal only hits an entry whose key equals the spec rebuilt from this info.
            RepositorySpec spec = repInfo.GetRepSpec();

            lock (mSyncRoot)
            {
                mSolvedRepositories.Remove(spec);
            }
        }

        internal void RemoveByServerAndRepId(
            string server,
            RepId repId)
        {
            lock (mSyncRoot)
            {
                RepositorySpec specToRemove = null;
                foreach (KeyValuePair<RepositorySpec, RepositoryInfo> solvedSpec in
                         mSolvedRepositories)
                {
                    // Entries holding a cached null result have no id to match, so they are
                    // skipped.
                    if (solvedSpec.Value == null || !solvedSpec.Value.Id.Equals(repId))
                        continue;

                    if (!solvedSpec.Value.Server.Equals(server,
                                                        StringComparison.OrdinalIgnoreCase))
                        continue;

                    specToRemove = solvedSpec.Key;
                    // The key is removed after the loop because changing the dictionary while
                    // enumerating it throws, and only the first match is dropped.
                    break;
                }

                if (specToRemove == null)
                    return;

                mSolvedRepositories.Remove(specToRemove);
            }
        }

        internal void Set(RepositoryInfo repInfo)
        {
            SetRepositoryInfo(repInfo.GetRepSpec(), repInfo);
        }

        bool TryGetRepositoryInfo(RepositorySpec repSpec, out RepositoryInfo repInfo)
        {
            lock (mSyncRoot)
            {
                return mSolvedRepositories.TryGetValue(repSpec, out repInfo);
            }
        }

        void SetRepositoryInfo(RepositorySpec repSpec, RepositoryInfo repInfo)
        {
            lock (mSyncRoot)
            {
                mSolvedRepositories[repSpec] = repInfo;
            }
        }

        object mSyncRoot = new object();
        readonly IRepositorySpecResolver mResolver;
        Dictionary<RepositorySpec, RepositoryInfo> mSolvedRepositories;
    }
}
