/*
 * Fills a repository's revision index, a map from int id to long offset, when
 * RepositoryCacheInitializationLoader first initializes it. The rows are decoded from the
 * revisions index file, and the elapsed time is logged at debug level.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;

namespace DatalayerFs.Caches.Loaders
{
    internal class RevisionIndexLoader :
        RepositoryCacheInitializationLoader<int, long>.IUpdateCache
    {
        internal RevisionIndexLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<int, long>.IUpdateCache.Update(
            uint orgId,
            RepId repId,
            Dictionary<int, long> cache)
        {
            int before = Environment.TickCount;
            // LoadAllIndexes reads from byte 10 to the end of the mapped file, skipping rows whose
            // Id is -1.
            IdOffsetIndexLoader.LoadAllIndexes(mStorageFiles.GetRepositoryRevisionsIndexFile(orgId, repId), cache);
            mLog.DebugFormat("Time building revision index: {0} ms.", Environment.TickCount - before);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        StorageFiles mStorageFiles;
    }
}
