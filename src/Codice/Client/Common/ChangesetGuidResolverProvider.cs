/*
 * Maps a changeset GUID within a repository to its numeric changeset id. A static provider lazily
 * builds one shared resolver: a memoizing wrapper around a resolver that asks the item handler of
 * the repository's server, and Set can replace that instance. The wrapper checks a per-repository
 * dictionary first and only on a miss calls the inner resolver and records the id.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public static class ChangesetGuidResolverProvider
    {
        public static IChangesetGuidResolver Get()
        {
            // Double-checked locking: the unlocked read serves the common case, and the second
            // check inside the lock stops two threads that both saw null from building two
            // instances.
            if (mInstance != null)
                return mInstance;

            lock (mSyncLock)
            {
                if (mInstance != null)
                    return mInstance;

                mInstance = new CachedChangesetGuidResolver(
                    new ChangesetGuidResolver(CmConnection.Get()));
                return mInstance;
            }
        }

        public static void Set(IChangesetGuidResolver resolver)
        {
            lock (mSyncLock)
            {
                mInstance = resolver;
            }
        }

        static object mSyncLock = new object();
        static IChangesetGuidResolver mInstance = null;
    }

    public class ChangesetGuidResolver : IChangesetGuidResolver
    {
        readonly Commands.IItemHandlerProvider mItemHandlerProvider;

        public ChangesetGuidResolver(Commands.IItemHandlerProvider itemHandlerProvider)
        {
            mItemHandlerProvider = itemHandlerProvider;
        }

        public long GetChangesetId(CM.Common.RepositoryInfo repInfo, Guid csetGuid)
        {
            // The begin and end calls are paired through finally, so the call context is closed
            // even when the lookup throws.
            CM.Common.CmCallContext context = CmConnection.Get().BeginNonTransactionCall();

            try
            {
                CM.Common.ChangesetInfo csetInfo = mItemHandlerProvider
                    .GetItemHandler(repInfo.Server)
                    .GetChangesetInfo(repInfo.Id, csetGuid);

                if (csetInfo == null)
                {
                    // A missing changeset becomes an error naming it as the GUID, an at sign and
                    // the repository display string, built by GetCsetSpec.
                    throw new CM.Common.CmException(
                        "CHANGESET_DOESNTEXIST",
                        GetCsetSpec(repInfo, csetGuid));
                }

                return csetInfo.ChangesetId;
            }
            finally
            {
                CmConnection.Get().EndNonTransactionCall(context);
            }
        }

        string GetCsetSpec(CM.Common.RepositoryInfo repInfo, Guid csetGuid)
        {
            return string.Format("{0}@{1}",
                csetGuid.ToString(), repInfo.GetRepSpec().ToDisplayString());
        }
    }

    public class CachedChangesetGuidResolver : IChangesetGuidResolver
    {
        readonly IChangesetGuidResolver mResolver;

        /// <summary>
        /// Outer key is the repository, inner key the changeset GUID; each inner dictionary is
        /// created on first write.
        /// </summary>
        Dictionary<CM.Common.RepositoryInfo, 
            Dictionary<Guid, long>> mRepCsetCache;

        internal CachedChangesetGuidResolver(IChangesetGuidResolver resolver)
        {
            mResolver = resolver;
            mRepCsetCache = new Dictionary<CM.Common.RepositoryInfo, Dictionary<Guid, long>>();
        }

        public long GetChangesetId(CM.Common.RepositoryInfo repInfo, Guid csetGuid)
        {
            long csetId;

            if (TryGetChangesetId(repInfo, csetGuid, out csetId))
                return csetId;

            // Runs outside mSyncRoot, so concurrent misses for one GUID may each call the inner
            // resolver; if it throws, nothing is cached and the next call retries.
            csetId = mResolver.GetChangesetId(repInfo, csetGuid);

            SetChangesetId(repInfo, csetGuid, csetId);

            return csetId;
        }

        bool TryGetChangesetId(
            CM.Common.RepositoryInfo repInfo, 
            Guid csetGuid,
            out long csetId)
        {
            lock (mSyncRoot)
            {
                // -1 is what callers see in csetId whenever the result is false.
                csetId = -1;

                Dictionary<Guid, long> csetCache;
                if (!mRepCsetCache.TryGetValue(repInfo, out csetCache))
                    return false;

                return csetCache.TryGetValue(csetGuid, out csetId);
            }
        }

        void SetChangesetId(
            CM.Common.RepositoryInfo repInfo, 
            Guid csetGuid,
            long csetId)
        {
            lock (mSyncRoot)
            {
                Dictionary<Guid, long> csetCache;
                if (!mRepCsetCache.TryGetValue(repInfo, out csetCache))
                {
                    csetCache = new Dictionary<Guid, long>();
                    mRepCsetCache.Add(repInfo, csetCache);
                }

                csetCache[csetGuid] = csetId;
            }
        }

        readonly object mSyncRoot = new object();
    }
}
