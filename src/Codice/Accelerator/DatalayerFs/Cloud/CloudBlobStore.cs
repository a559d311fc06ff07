/*
 * Stores packet data for a cloud-backed server, treating the namespace id as a repository id.
 * Inserting walks the packet segment by segment, writes each segment to a file in the repository's
 * write-cache folder, hands that file to the uploader, and adds the segment's size plus estimated
 * blob metadata to the organization's partial usage. Removing widens the value ids to long and
 * delegates deletion to CloudDeleteBlobs with the write cache, the delete service and the read
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Accelerator.Data;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server.Cloud;
using Codice.Utils.Buffers;

using DatalayerFs.Cloud;

namespace Codice.Accelerator.DatalayerFs.Cloud
{
    internal class CloudBlobStore : IBlobStore
    {
        internal CloudBlobStore(string serverId,
            string writeCachePath,
            FlexibleBufferPool bufferPool,
            UploadWriteCacheToCloud uploadToCloud,
            IDeleteRevisionBlobs deleteRevisionBlobs,
            Func<string, uint, RepId, string> calculateOrgIdRepIdPrefix,
            CM.PlasticCacheServer.Proxy readCache)
        {
            mServerId = serverId;
            mWriteCachePath = writeCachePath;
            mBufferPool = bufferPool;
            mUploadToCloud = uploadToCloud;
            mDeleteRevisionBlobs = deleteRevisionBlobs;
            mCalculateOrgIdRepIdPrefix = calculateOrgIdRepIdPrefix;
            mReadCache = readCache;
        }

        /// <summary>
        /// A single pooled buffer sized to the whole packet is reused for every segment; the
        /// finally block returns it and closes the reader even when a write or upload throws.
        /// </summary>
        void IBlobStore.InsertDataPacket(
            uint orgId,
            uint namespaceId,
            DataPacket packet)
        {
            RepId repId = new(namespaceId);
            string repCacheDir = CacheRepositoryPath.Get(OrganizationFolder.Get(orgId), repId, mWriteCachePath);

            // Let data be retrieved even if can't be decrypted at insertion time
            packet.DisableFailOnNotDecryptedData();

            // Filled afresh by each ReadFileData call with the segment's object id, compression,
            // segment number, last-segment flag and bytes.
            PacketFileReader.FileData fileData = new();

            PacketFileReader packetReader = packet.GetReader();

            try
            {
                int totalDataLength = (int)packet.GetSize();

                // Take a buffer the size of the data packet and just write to it
                // the files data.
                // Trouble is we don't know how big the cache for the original
                // data is. It may use less space than the data packet itself.
                fileData.Data = mBufferPool.TakeBufferUsingConfiguredWaitTime(totalDataLength);

                // The prefix length depends only on server, organization and repository, so it is
                // computed once per packet and reused in the metadata estimate for each segment.
                int orgIdRepidPrefixLength = mCalculateOrgIdRepIdPrefix(mServerId, orgId, repId).Length;
                uint partialSizeMetadata = 0;
                while (!packetReader.Eof())
                {
                    // Returns how many bytes of fileData.Data belong to this segment; only that
                    // many are written.
                    int length = packetReader.ReadFileData(ref fileData);

                    // The file must be written before Upload, which receives the returned file
                    // name.
                    string filename = CacheFile.Write(
                        repCacheDir, fileData.objId, fileData.compression, fileData.segment,
                        fileData.bLastSegment, fileData.Data, length);

                    mUploadToCloud.Upload(orgId, repId, fileData.objId, fileData.segment, filename);

                    // Assigned, not accumulated, so each segment reports only its own bytes: 1000
                    // data bytes with a 60-byte metadata estimate add 1060.
                    partialSizeMetadata = (uint)length;
                    partialSizeMetadata += CalculateBlobMetadataLength.Calculate(fileData.objId, fileData.segment, orgIdRepidPrefixLength);
                    ServerPartialUsage.AddDataBytes(orgId, repId, partialSizeMetadata);
                }
            }
            finally
            {
                mBufferPool.ReturnBuffer(fileData.Data);
                packetReader.CloseRead();
            }
        }

        /// <summary>
        /// Ids are widened from uint to long for the delete call.
        /// </summary>
        void IBlobStore.RemoveValuesData(
            uint orgId,
            uint namespaceId,
            List<uint> ids)
        {
            CloudDeleteBlobs.DeleteFiles(
                orgId,
                new RepId(namespaceId),
                ids.ConvertAll(id => (long)id).ToList(),
                mWriteCachePath,
                mDeleteRevisionBlobs,
                mReadCache,
                false);
        }

        readonly string mServerId;
        readonly string mWriteCachePath;
        readonly UploadWriteCacheToCloud mUploadToCloud;
        readonly FlexibleBufferPool mBufferPool;
        readonly IDeleteRevisionBlobs mDeleteRevisionBlobs;
        readonly CM.PlasticCacheServer.Proxy mReadCache;
        readonly Func<string, uint, RepId, string> mCalculateOrgIdRepIdPrefix;
    }
}
