/*
 * Removes the stored blobs of a set of file revisions from one repository. It reads their offsets
 * from the repository's blob index file, drops those ids from the index cache, and then deletes
 * the offsets from the index file.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class DeleteChangesetFileBlobs : IDeleteChangesetFileBlobs
    {
        internal DeleteChangesetFileBlobs(StorageFiles storageFiles, BlobIndexCache blobIndexCache)
        {
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
        }

        void IDeleteChangesetFileBlobs.TryDelete(uint orgId, RepId repId, HashSet<int> fileRevIds,
                                                 string deleteOperationMsg)
        {
            // An empty set returns before the index file is opened.
            if (fileRevIds.Count == 0)
                return;

            try
            {
                IMemoryMappedStorageFile indexFile =
                    mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId);

                // Offsets are read before anything is removed, so the lookup still sees every id
                // in the index.
                List<long> offsetsToDelete =
                    BlobReader.ReadOffsetsFromIndexByObjectId(
                        fileRevIds,
                        indexFile);

                // The cache may be absent; in that case the null-conditional passes null to
                // DeleteFromCache.
                BlobWriter.DeleteFromCache(
                    fileRevIds,
                    mBlobIndexCache?.GetRepositoryCacheToUpdate(orgId, repId));

                ObjectRemover.DeleteMany(offsetsToDelete, indexFile);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Blobs cannot be deleted {0}. Error:{1}",
                    deleteOperationMsg,
                    ex.Message);
            }
        }

        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
