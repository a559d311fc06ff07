/*
 * Keeps an in-memory set of revision ids for each organization and repository, loaded from that
 * repository's collab revision blobs file. Index objects come from the shared CachesContainer,
 * which is given the factory chosen in Build. Every GetRepositoryCache call refreshes the index
 * before returning it. Single-instance servers read the file once per index, while multi-instance
 * servers reread it whenever its last edit time moves past the previous load. Repositories whose
 * file is absent when the factory runs get an index with no updater, so its set stays empty.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.Caches
{
    internal class CollabBlobIndexCache
    {
        internal static CollabBlobIndexCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            // The file's existence is checked only when the factory builds an index, not on later
            // lookups of that same index object.
            if (bIsMultiInstanceServer)
                return new CollabBlobIndexCache(
                    (orgId, repId) => 
                        !ExistsCollabRevFile(orgId, repId, storageFiles) ?
                            new RepositoryIndex(null) :
                            new RepositoryIndex(new MultiInstanceUpdateCache(
                                storageFiles.GetRepositoryCollabRevisionBlobsFile(orgId, repId))),
                    cachesContainer);

            return new CollabBlobIndexCache(
                (orgId, repId) => 
                    !ExistsCollabRevFile(orgId, repId, storageFiles) ?
                        new RepositoryIndex(null) :
                        new RepositoryIndex(new SingleInstanceInitializeCache(
                            storageFiles.GetRepositoryCollabRevisionBlobsFile(orgId, repId))),
                    cachesContainer);
        }

        private static bool ExistsCollabRevFile(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return File.Exists(storageFiles.Paths.GetRepositoryCollabRevisionBlobsFile(orgId, repId));
        }

        internal RepositoryIndex GetRepositoryCache(uint orgId, RepId repId)
        {
            var result = mCachesContainer.GetRepositoryCache(
                orgId,
                repId,
                CachesContainer.RepositoryCache.CollabRevisions,
                mBuildCache);

            // Refreshing on every lookup lets callers see file changes without a separate reload
            // step.
            result.UpdateContentIfNeeded();

            return result;
        }

        private CollabBlobIndexCache(Func<uint, RepId, RepositoryIndex> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        internal class RepositoryIndex
        {
            internal RepositoryIndex(IUpdateContent updateContent)
            {
                mUpdateContent = updateContent;
            }

            internal bool IsEmpty()
            {
                lock (mSyncLock) { return mIndex.Count == 0; }
            }

            internal bool ContainsRevision(int revId)
            {
                lock (mSyncLock) { return mIndex.Contains(revId); }
            }

            internal List<int> GetAllRevisionIds()
            {
                // Returns a copy so callers can iterate it after the lock is released.
                lock (mSyncLock) { return new List<int>(mIndex); }
            }

            /// <summary>
            /// Removal changes only the in-memory set. A later reload from the file replaces the
            /// whole set, including any ids removed here.
            /// </summary>
            internal void Remove(IEnumerable<int> revIds)
            {
                lock (mSyncLock)
                {
                    foreach (var revId in revIds)
                        mIndex.Remove(revId);
                }
            }

            internal void UpdateContentIfNeeded()
            {
                if (mUpdateContent == null) // contents won't need to be updated
                    return;

                lock (mSyncLock)
                {
                    // The updater returns either the same set or a freshly read one, so the
                    // reference swap happens under the lock that guards all readers.
                    mIndex = mUpdateContent.UpdateIfNeeded(mIndex);
                }
            }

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
            public HashSet<int> UpdateIfNeeded(HashSet<int> content)
            {
                // Reads the file on the first call only. After that, the in-memory set, with any
                // removals, is kept as is.
                if (mbIsInitialized)
                    return content;

                var contentFromFile = CollabRevisionBlobsReader.ReadAll(mFile);
                mbIsInitialized = true;
                return contentFromFile;
            }

            internal SingleInstanceInitializeCache(IMemoryMappedStorageFile file)
            {
                mFile = file;
            }

            private bool mbIsInitialized;
            private readonly IMemoryMappedStorageFile mFile;
        }

        private class MultiInstanceUpdateCache : RepositoryIndex.IUpdateContent
        {
            HashSet<int> RepositoryIndex.IUpdateContent.UpdateIfNeeded(HashSet<int> content)
            {
                DateTime lastModificationUtc = GetLastEditionUtcTimeOnMultiInstance(mFile);
                // Starting from DateTime.MinValue forces a read on the first call. After that, the
                // file is reread only when its edit time is strictly later than the last load, so
                // an unchanged file keeps the current set.
                if (lastModificationUtc <= mLastResetTime)
                    return content;

                var contentFromFile = CollabRevisionBlobsReader.ReadAll(mFile);
                mLastResetTime = lastModificationUtc;
                return contentFromFile;
            }

            static DateTime GetLastEditionUtcTimeOnMultiInstance(IMemoryMappedStorageFile file)
            {
                // The cast requires the file object to be a StandardPerfMemoryMappedFile and
                // throws InvalidCastException otherwise.
                return ((StandardPerfMemoryMappedFile)file).GetLastEditionUtcTimeOnMultiInstance();
            }

            internal MultiInstanceUpdateCache(IMemoryMappedStorageFile file)
            {
                mFile = file;
            }

            private readonly IMemoryMappedStorageFile mFile;
            private DateTime mLastResetTime = DateTime.MinValue;
        }

        private readonly Func<uint, RepId, RepositoryIndex> mBuildCache;

        private readonly CachesContainer mCachesContainer;
    }
}
