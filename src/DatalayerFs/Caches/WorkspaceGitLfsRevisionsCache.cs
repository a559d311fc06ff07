/*
 * Keeps an in-memory set of revision ids for each organization and repository, read from a
 * workspace Git LFS revisions storage file and shared through a caches container. Build picks how
 * each index loads. On a single-instance server the file is read once. On a multi-instance server
 * it is read again whenever its change time passes the last reload. GetRepositoryCache gets or
 * creates the index and refreshes it before returning it. TryGetRepositoryCacheToUpdate hands back
 * the index without refreshing it. Each index guards its set with its own lock.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers.Workspaces.GitConnection;

namespace DatalayerFs.Caches
{
    internal class WorkspaceGitLfsRevisionsCache
    {
        internal static WorkspaceGitLfsRevisionsCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            // The lambda is stored and given to the container, which calls it with the org and
            // repository ids; the loader kind chosen here holds for every index this cache
            // creates.
            return new WorkspaceGitLfsRevisionsCache(
                (orgId, repId) => new RepositoryIndex(
                    GetCacheLoader(
                        orgId,
                        repId,
                        storageFiles,
                        bIsMultiInstanceServer)),
                cachesContainer);
        }

        internal RepositoryIndex GetRepositoryCache(
            uint orgId,
            RepId repId)
        {
            RepositoryIndex cache = mCachesContainer.GetRepositoryCache(
                orgId,
                repId,
                CachesContainer.RepositoryCache.WorkspaceGitLfsRevisions,
                mBuildCache);

            // The refresh runs on every lookup; with the single-instance loader only the first
            // call reads the file.
            cache.UpdateContentIfNeeded();
            return cache;
        }

        internal bool TryGetRepositoryCacheToUpdate(
            uint orgId,
            RepId repId,
            out RepositoryIndex index)
        {
            // Unlike GetRepositoryCache, no factory is passed and UpdateContentIfNeeded is not
            // called, so the index comes back with whatever content it already holds.
            return mCachesContainer.TryGetRepositoryCache(
                orgId,
                repId,
                CachesContainer.RepositoryCache.WorkspaceGitLfsRevisions,
                out index);
        }

        private WorkspaceGitLfsRevisionsCache(
            Func<uint, RepId, RepositoryIndex> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        private static RepositoryIndex.IUpdateContent GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
                return new MultiInstanceUpdateCache(storageFiles, orgId, repId);

            return new SingleInstanceInitializeCache(storageFiles, orgId, repId);
        }

        private readonly Func<uint, RepId, RepositoryIndex> mBuildCache;
        private readonly CachesContainer mCachesContainer;

        internal class RepositoryIndex
        {
            internal RepositoryIndex(
                IUpdateContent updateContent)
            {
                mUpdateContent = updateContent;
            }

            internal bool IsEmpty()
            {
                lock (mSyncLock)
                {
                    return mIndex.Count == 0;
                }
            }

            internal bool ContainsRevision(int revId)
            {
                lock (mSyncLock)
                {
                    return mIndex.Contains(revId);
                }
            }

            internal HashSet<int> IntersectWith(
                IEnumerable<int> revIds)
            {
                // The caller's sequence is copied before taking the lock, so enumerating it does
                // not hold the lock. Example: input {1,2,3} with index {2,5} gives {2}.
                HashSet<int> result = new HashSet<int>(revIds);

                lock (mSyncLock)
                {
                    result.IntersectWith(mIndex);
                    return result;
                }
            }

            internal HashSet<long> IntersectWith(
                IEnumerable<long> revIds)
            {
                lock (mSyncLock)
                {
                    HashSet<long> result = new HashSet<long>();
                    foreach (long revId in revIds)
                    {
                        // The lookup uses the value cast to int, but the result keeps the original
                        // long.
                        if (mIndex.Contains((int)revId))
                            result.Add(revId);
                    }

                    return result;
                }
            }

            internal void Add(IEnumerable<int> revIds)
            {
                lock (mSyncLock)
                {
                    mIndex.UnionWith(revIds);
                }
            }

            internal void Remove(int revId)
            {
                lock (mSyncLock)
                {
                    mIndex.Remove(revId);
                }
            }

            internal void Remove(IEnumerable<int> revIds)
            {
                lock (mSyncLock)
                {
                    mIndex.ExceptWith(revIds);
                }
            }

            internal void UpdateContentIfNeeded()
            {
                lock (mSyncLock)
                {
                    // The loader returns either the same set or a new one. Assigning it under the
                    // lock swaps it in for all callers, and ids added through Add since the last
                    // load are dropped when a new set is read.
                    mIndex = mUpdateContent.UpdateIfNeeded(mIndex);
                }
            }

            /// <summary>
            /// Replaced as a whole by UpdateContentIfNeeded, so it is not readonly.
            /// </summary>
            private HashSet<int> mIndex = new HashSet<int>();
            private readonly IUpdateContent mUpdateContent;

            private readonly object mSyncLock = new object();

            internal interface IUpdateContent
            {
                HashSet<int> UpdateIfNeeded(HashSet<int> content);
            }
        }

        private class SingleInstanceInitializeCache : RepositoryIndex.IUpdateContent
        {
            internal SingleInstanceInitializeCache(
                StorageFiles storageFiles,
                uint orgId,
                RepId repId)
            {
                mStorageFiles = storageFiles;
                mOrgId = orgId;
                mRepId = repId;
            }

            public HashSet<int> UpdateIfNeeded(
                HashSet<int> content)
            {
                if (mbIsInitialized)
                    return content;

                IMemoryMappedStorageFile file = mStorageFiles.TryGetWorkspaceGitLfsRevisionsFile(
                    mOrgId,
                    mRepId);

                // When there is no file, the current content is kept, yet the loader is still
                // marked initialized, so the file is never looked up again by this instance.
                HashSet<int> result = (file == null) ?
                    content :
                    GitLfsRevisionReader.ReadAll(file);

                mbIsInitialized = true;
                return result;
            }

            private bool mbIsInitialized;
            private readonly StorageFiles mStorageFiles;
            private readonly uint mOrgId;
            private readonly RepId mRepId;
        }

        private class MultiInstanceUpdateCache : RepositoryIndex.IUpdateContent
        {
            internal MultiInstanceUpdateCache(
                StorageFiles storageFiles,
                uint orgId,
                RepId repId)
            {
                mStorageFiles = storageFiles;
                mOrgId = orgId;
                mRepId = repId;
            }

            /// <summary>
            /// Explicit interface implementation, callable only through IUpdateContent.
            /// </summary>
            HashSet<int> RepositoryIndex.IUpdateContent.UpdateIfNeeded(
                HashSet<int> content)
            {
                IMemoryMappedStorageFile file = mStorageFiles.TryGetWorkspaceGitLfsRevisionsFile(
                    mOrgId,
                    mRepId);

                if (file == null)
                    return content;

                DateTime lastEditionUtcTime = GetLastEditionUtcTimeOnMultiInstance(file);
                DateTime lastWriteUtcTime = GetLastWriteUtcTimeOnMultiInstance(file);
                // The later of the two timestamps counts as the file's change time.
                DateTime fileChangeTime = lastEditionUtcTime > lastWriteUtcTime
                    ? lastEditionUtcTime
                    : lastWriteUtcTime;

                // Example: after a reload at 10:00, a file last changed at 10:00 is skipped, while
                // a change at 10:05 triggers a full reread. Since the field starts at
                // DateTime.MinValue, the first call reads the file unless its change time equals
                // DateTime.MinValue.
                if (fileChangeTime <= mLastReloadTime)
                    return content;

                HashSet<int> newContent = GitLfsRevisionReader.ReadAll(file);
                // Set only after ReadAll returns, so if the read throws, the next call tries
                // again.
                mLastReloadTime = fileChangeTime;
                return newContent;
            }

            private static DateTime GetLastEditionUtcTimeOnMultiInstance(IMemoryMappedStorageFile file)
            {
                // The cast requires the storage file to be a StandardPerfMemoryMappedFile; any
                // other implementation throws InvalidCastException.
                StandardPerfMemoryMappedFile memoryMappedFile =
                    (StandardPerfMemoryMappedFile)file;
                return memoryMappedFile.GetLastEditionUtcTimeOnMultiInstance();
            }

            private static DateTime GetLastWriteUtcTimeOnMultiInstance(IMemoryMappedStorageFile file)
            {
                StandardPerfMemoryMappedFile memoryMappedFile =
                    (StandardPerfMemoryMappedFile)file;
                return memoryMappedFile.GetLastWriteUtcTimeOnMultiInstance();
            }

            private DateTime mLastReloadTime = DateTime.MinValue;

            private readonly StorageFiles mStorageFiles;
            private readonly uint mOrgId;
            private readonly RepId mRepId;
        }
    }
}
