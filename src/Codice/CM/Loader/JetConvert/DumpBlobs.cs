/*
 * Copies selected blobs of one repository out of its local blob data files into a write cache
 * folder and hands each cached file to the cloud uploader. ForCloud groups the work by data file
 * and shares one pooled buffer and one BlobRow across every read. DumpFileBlobsForCloud reads each
 * blob, writes it to the cache and only then uploads it.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server.Cloud;
using Codice.Utils;
using Codice.Utils.Buffers;
using DatalayerFs;
using DatalayerFs.Cloud;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetConvert
{
    internal static class DumpBlobs
    {
        internal static void ForCloud(
            uint orgId,
            RepId repId,
            Dictionary<uint, List<BlobIndex>> requestsByDataFile,
            StorageFiles storageFiles,
            UploadToCloud uploadToCloud,
            string writeCacheBasePath)
        {
            // A 5 MiB pooled buffer backs the reusable BlobRow; the finally block hands it back to
            // the pool even if a read, write or upload throws.
            byte[] bytes = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(5 * 1024 * 1024);

            try
            {
                string repFolderInCache = CacheRepositoryPath.Get(
                    OrganizationFolder.Get(orgId),
                    repId,
                    writeCacheBasePath);

                // One row is reused for every blob in every file and passed by ref, so each read
                // fills it in place rather than allocating.
                BlobRow blob = new BlobRow();
                blob.Data = bytes;

                foreach (KeyValuePair<uint, List<BlobIndex>> dataToRead in requestsByDataFile)
                {
                    DumpFileBlobsForCloud(
                        orgId,
                        repId,
                        storageFiles.GetRepositoryBlobDataFile(orgId, repId, dataToRead.Key),
                        dataToRead.Value,
                        storageFiles,
                        ref blob,
                        uploadToCloud,
                        repFolderInCache);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(bytes);
            }
        }

        static void DumpFileBlobsForCloud(
            uint orgId,
            RepId repId,
            LockedStorageFile blobFile,
            List<BlobIndex> fileRequests,
            StorageFiles storageFiles,
            ref BlobRow blob,
            UploadToCloud uploadToCloud,
            string repFolderInCache)
        {
            long storageSize;
            PlasticBinaryReader reader = blobFile.AcquireBinaryReader(out storageSize);
            try
            {
                foreach (BlobIndex request in fileRequests)
                {
                    // Request offsets are turned into positions inside this particular data file
                    // using the configured data file size.
                    long blobFileOffset = DatalayerFs.Serializers.BlobReader.GetFileOffset(
                        request.Offset, storageFiles.BlobDataFileSize);

                    DatalayerFs.Serializers.BlobReader.ReadBufferedBlob(reader, blobFileOffset, ref blob);

                    // The cache file is keyed by object id and segment and gets the compression
                    // and last-segment flag, and its returned path is what the upload step uses,
                    // so this write must come first.
                    string pathToUpload = CacheFile.Write(
                        repFolderInCache,
                        request.ObjectId,
                        blob.Compression,
                        (ulong)request.Segment,
                        blob.IsLast,
                        blob.Data,
                        blob.Length);

                    uploadToCloud.Upload(
                        orgId,
                        repId,
                        request.ObjectId,
                        (ulong)request.Segment,
                        pathToUpload);
                }
            }
            finally
            {
                // The reader goes back to the locked file even when a request fails part way
                // through.
                blobFile.ReleaseReader(reader);
            }
        }
    }
}
