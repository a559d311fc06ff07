/*
 * Fills a repository's child item index, a map from int id to long offset, when
 * RepositoryCacheInitializationLoader first initializes it. IdOffsetIndexLoader decodes the rows
 * from the child item index file, and the elapsed time is logged at debug level.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.Caches.Loaders
{
    public class ChildItemIndexLoader :
        RepositoryCacheInitializationLoader<int, long>.IUpdateCache
    {
        public ChildItemIndexLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<int, long>.IUpdateCache.Update(
            uint orgId,
            RepId repId,
            Dictionary<int, long> cache)
        {
            int before = Environment.TickCount;

            // LoadAllIndexes returns without adding anything when the file is null, so a
            // repository without this file ends with an empty index.
            IdOffsetIndexLoader.LoadAllIndexes(
                mStorageFiles.TryGetRepositoryChildItemIndexFile(orgId, repId),
                cache);

            mLog.DebugFormat("Time building childitem index: {0} ms.", Environment.TickCount - before);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        StorageFiles mStorageFiles;
    }
}
