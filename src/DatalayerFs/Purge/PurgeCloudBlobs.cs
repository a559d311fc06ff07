/*
 * Purges revisions stored in the cloud by overwriting each archive segment with the given purged
 * bytes. For each segment it writes an uncompressed file into the repository's write cache,
 * uploads that file, and collects the revision and segment ids. Once the loop ends, it marks all
 * collected segments as archived in the repository blob index file and its cache in a single call.
 * If a read cache proxy is set, it then removes those segments from it. The result is the data
 * bytes written plus a metadata length for each segment.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.PlasticCacheServer;

using DatalayerFs.Caches;
using DatalayerFs.Cloud;
using DatalayerFs.Serializers;

namespace DatalayerFs.Purge
{
    internal class PurgeCloudBlobs : PurgeRevisions.IPurgeBlobs
    {
        internal PurgeCloudBlobs(string serverId, string writeCachePath,
            System.Func<string, uint, RepId, string> calculateOrgIdRepIdPrefix,
            Proxy readCache, UploadWriteCacheToCloud uploadToCloud,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            mServerId = serverId;
            mWriteCachePath = writeCachePath;
            mReadCache = readCache;
            mCalculateOrgIdRepIdPrefix = calculateOrgIdRepIdPrefix;
            mUploadToCloud = uploadToCloud;
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
        }

        ulong PurgeRevisions.IPurgeBlobs.FromStore(
            uint orgId, RepId repId, List<ArchiveSegment> segments, byte[] purgedData)
        {
            string organization = OrganizationFolder.Get(orgId);

            string writeCacheLocation = CacheRepositoryPath.Get(organization, repId, mWriteCachePath);

            // With no server id, the prefix length fed to the metadata calculation is zero.
            int fullWriteFilePathLength = mServerId == null ?
                0 : mCalculateOrgIdRepIdPrefix(mServerId, orgId, repId).Length;

            // The starting total is data bytes only, for example 3 segments with a 100-byte
            // purgedData give 300; metadata bytes are added in the loop.
            ulong purgedBytes = (ulong)(segments.Count * purgedData.Length);

            var revIds = new List<long>(segments.Count);
            var segmentIds = new List<ulong>(segments.Count);

            foreach (ArchiveSegment segment in segments)
            {
                // The returned path is the file just written, which the upload on the next step
                // sends to the cloud.
                string writeFilePath = CacheFile.Write(
                    writeCacheLocation,
                    segment.RevId, PacketFileReader.PacketCompression.PacketCompressionNone,
                    segment.Segment, segment.bLast, purgedData, purgedData.Length);

                mUploadToCloud.Upload(
                    orgId, repId, segment.RevId, segment.Segment, writeFilePath);

                // Metadata size depends on the revision, the segment and the prefix length worked
                // out above.
                purgedBytes += CalculateBlobMetadataLength.Calculate(
                    segment.RevId, segment.Segment, fullWriteFilePathLength);

                revIds.Add(segment.RevId);
                segmentIds.Add(segment.Segment);
            }

            // The index is updated only after every segment in the list has been written and
            // uploaded.
            BlobWriter.WriteArchivedIndexes(revIds, segmentIds,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCache(orgId, repId));

            // The read cache is optional; without it the segments need no further removal.
            if (mReadCache == null)
                return purgedBytes;

            CloudDeleteBlobs.DeleteArchiveSegmentsFromReadCache(
                organization, repId, segments.ToArray(), mReadCache);

            return purgedBytes;
        }

        readonly string mServerId;
        readonly string mWriteCachePath;
        readonly Proxy mReadCache;
        readonly System.Func<string, uint, RepId, string> mCalculateOrgIdRepIdPrefix;
        readonly UploadWriteCacheToCloud mUploadToCloud;
        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;
    }
}
