/*
 * Stores file data for cloud-backed repositories. Each incoming segment is written to a file under
 * the repository's write cache folder, handed to the uploader with that path, and counted toward
 * the repository's data usage along with a per-blob metadata overhead. SaveFilesData and
 * InsertDataPacket both follow this path, collect archived (object, segment) pairs during the
 * loop, and update the repository's blob index file and its cache once after the loop. The removal
 * methods clear index entries first and then delegate file, cloud and read cache deletion to
 * CloudDeleteBlobs. ArchiveData and UnarchiveData adjust usage using blob sizes queried from the
 * cloud.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server.Cloud;
using Codice.Utils.Buffers;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// Implements IBlobStore explicitly, so its members can only be called through that interface.
    /// </summary>
    internal class CloudBlobStore : IBlobStore
    {
        private readonly string mServerId;
        private readonly string mWriteCachePath;
        private readonly FlexibleBufferPool mBufferPool;
        private readonly UploadWriteCacheToCloud mUploadToCloud;
        private readonly IDeleteRevisionBlobs mDeleteRevisionBlobs;
        private readonly IExistOnCloud mExistOnCloud;
        private readonly IGetSizeOnCloud mSizeOnCloud;
        /// <summary>
        /// Called with the server id, organization and repository; only the length of the returned
        /// prefix is used, as input to the blob metadata size.
        /// </summary>
        private readonly Func<string, uint, RepId, string> mCalculateOrgIdRepIdPrefix;
        /// <summary>
        /// Read cache whose cached segments are deleted when their content is replaced, archived or
        /// removed.
        /// </summary>
        private readonly Proxy mReadCache;
        private readonly StorageFiles mStorageFiles;
        private readonly BlobIndexCache mBlobIndexCache;
        private readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
        private readonly GetWorkspaceGitLfsRevisionsCache mGetWorkspaceGitLfsRevisionsCache;
        private readonly GetBlobReferenceCache mGetBlobReferenceCache;

        internal CloudBlobStore(
            string serverId,
            string writeCachePath,
            FlexibleBufferPool bufferPool,
            UploadWriteCacheToCloud uploadToCloud,
            IExistOnCloud existOnCloud,
            IGetSizeOnCloud sizeOnCloud,
            IDeleteRevisionBlobs deleteRevisionBlobs,
            Func<string, uint, RepId, string> calculateOrgIdRepIdPrefix,
            Proxy readCache,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache)
        {
            mServerId = serverId;
            mWriteCachePath = writeCachePath;
            mBufferPool = bufferPool;
            mUploadToCloud = uploadToCloud;
            mSizeOnCloud = sizeOnCloud;
            mExistOnCloud = existOnCloud;
            mDeleteRevisionBlobs = deleteRevisionBlobs;
            mCalculateOrgIdRepIdPrefix = calculateOrgIdRepIdPrefix;
            mReadCache = readCache;
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
            mGetBlobReferenceCache = getBlobReferenceCache;
            mGetWorkspaceUvcsBlobMappingCache = getWorkspaceUvcsBlobMappingCache;
            mGetWorkspaceGitLfsRevisionsCache = getWorkspaceGitLfsRevisionsCache;
        }

        void IBlobStore.SaveFilesData(uint orgId, RepId repId, IList<ObjectData> fileDatas)
        {
            // An empty list returns before any index update or usage change is made.
            if (fileDatas.Count == 0)
            {
                return;
            }

            string orgFolder = OrganizationFolder.Get(orgId);

            string writeCachePathToUse = CacheRepositoryPath.Get(
                orgFolder, repId, mWriteCachePath);

            // The prefix length is computed once per call and added to every blob's metadata
            // length, so usage counts storage key overhead as well as data bytes.
            int serverPrefixLen = mCalculateOrgIdRepIdPrefix(mServerId, orgId, repId).Length;

            // This read-side cache is only queried here; the index deletion after the loop uses
            // the separate cache returned by GetRepositoryCacheToUpdate.
            ThreadSafeCache<DataRequest, long> cache =
                mBlobIndexCache.GetRepositoryCache(orgId, repId);

            List<long> archivedDataIds = new List<long>();
            List<ulong> archivedDataSegments = new List<ulong>();

            // One request object is reused as the lookup key for every item; only objId and
            // segment change per iteration.
            DataRequest dataRequest = new DataRequest();
            dataRequest.type = EnumDataType.enExternal;

            uint totalNewBytes = 0;
            foreach (ObjectData fileData in fileDatas)
            {
                // A DataLen of -1 means the whole buffer. For example, with a 1024-byte Data and
                // DataLen -1, 1024 bytes are written; with DataLen 500, only the first 500 bytes
                // are written.
                int lenToWrite = fileData.DataLen == -1
                    ? fileData.Data.Length
                    : fileData.DataLen;

                string path = CacheFile.Write(
                    writeCachePathToUse,
                    fileData.FIdObject,
                    fileData.CompressionType,
                    fileData.Segment,
                    fileData.bLast,
                    fileData.Data,
                    lenToWrite);

                dataRequest.objId = fileData.FIdObject;
                dataRequest.segment = fileData.Segment;

                // A segment arriving as database data while the blob index cache still lists it is
                // queued so its index entry is deleted after the loop. Its read cache copy is
                // dropped now.
                if (fileData.DataType == RevisionDataType.DataInDB && cache.Contains(dataRequest))
                {
                    archivedDataIds.Add(fileData.FIdObject);
                    archivedDataSegments.Add(fileData.Segment);

                    mReadCache.DeleteData(orgFolder, repId, fileData.FIdObject, fileData.Segment);
                }

                // The upload reads the file that CacheFile.Write just created, so writing must
                // come before this call.
                mUploadToCloud.Upload(
                    orgId,
                    repId,
                    fileData.FIdObject,
                    fileData.Segment,
                    path);

                // Usage grows by the bytes written plus the metadata length derived from the
                // object id, segment and prefix length.
                totalNewBytes += (uint)lenToWrite;
                totalNewBytes += CalculateBlobMetadataLength.Calculate(
                    fileData.FIdObject, fileData.Segment, serverPrefixLen);
            }

            // Runs even when no archived entries were found; the lists are then empty.
            BlobWriter.DeleteArchivedDataForObjectIdAndSegments(
                archivedDataIds,
                archivedDataSegments,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            ServerPartialUsage.AddDataBytes(orgId, repId, totalNewBytes);
        }

        void IBlobStore.InsertDataPacket(uint orgId, RepId repId, DataPacket packet, IObjectTranslator translator, bool bCheckDataExists)
        {
            string orgFolder = OrganizationFolder.Get(orgId);

            string writeCachePathToUse = CacheRepositoryPath.Get(
                orgFolder, repId, mWriteCachePath);

            // Must run before the reader is created from the packet.
            packet.DisableFailOnNotDecryptedData();

            PacketFileReader.FileData fileData = new PacketFileReader.FileData();

            PacketFileReader reader = packet.GetReader();
            try
            {
                // Without an existence check, the buffer is sized to the whole packet. With the
                // check, it is sized to the largest single file data found by the metadata pass.
                int maxFileDataSize = (int)packet.GetSize();
                HashSet<DataObjIdPlusSegment> existingDataRefs = null;

                // The check takes two passes over the packet. GetMetadataInfo reads only metadata
                // and rewinds the reader, then the loop below reads the data.
                if (bCheckDataExists)
                {
                    var metadata = GetMetadataInfo(reader, translator);
                    maxFileDataSize = metadata.MaxFileDataSize;
                    // Collects the (object, segment) pairs among the packet's entries that already
                    // exist in the write cache, the read cache, the cloud or the given reference
                    // caches. The loop skips those pairs.
                    existingDataRefs = ExistingFileData.Get(
                        orgId,
                        repId,
                        metadata.FileDatas,
                        mWriteCachePath,
                        mReadCache.BasePath,
                        mExistOnCloud,
                        mGetBlobReferenceCache.GetRepositoryCache(orgId, repId),
                        mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId),
                        mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(orgId, repId));
                }

                // A single pooled buffer holds every entry's data in turn. The finally block
                // returns it to the pool.
                fileData.Data = mBufferPool.TakeBufferUsingConfiguredWaitTime(maxFileDataSize);

                int serverPrefixLen = mCalculateOrgIdRepIdPrefix(mServerId, orgId, repId).Length;
                uint totalNewBytes = 0;

                List<long> archivedObjIds = new List<long>();
                List<ulong> archivedSegments = new List<ulong>();

                while (!reader.Eof())
                {
                    int dataLen = reader.ReadFileData(ref fileData);

                    // Ids are translated before the existence lookup, just as GetMetadataInfo
                    // translates them, so both sides compare the same keys.
                    if (translator != null)
                        fileData.objId = translator.Translate(fileData.objId);

                    // existingDataRefs is null unless bCheckDataExists is set, so the flag must be
                    // tested first.
                    if (bCheckDataExists &&
                        existingDataRefs.Contains(
                            new DataObjIdPlusSegment(fileData.objId, fileData.segment)))
                    {
                        continue;
                    }

                    // Archived entries are still written and uploaded like any other. Their ids
                    // are collected so index entries are added for them after the loop.
                    if (fileData.IsArchivedData())
                    {
                        archivedObjIds.Add(fileData.objId);
                        archivedSegments.Add(fileData.segment);
                    }

                    string path = CacheFile.Write(
                        writeCachePathToUse,
                        fileData.objId,
                        fileData.compression,
                        fileData.segment,
                        fileData.bLastSegment,
                        fileData.Data,
                        dataLen);

                    mUploadToCloud.Upload(
                        orgId,
                        repId,
                        fileData.objId,
                        fileData.segment,
                        path);

                    totalNewBytes += (uint)dataLen;
                    totalNewBytes += CalculateBlobMetadataLength.Calculate(
                        fileData.objId, fileData.segment, serverPrefixLen);
                }

                // Adds archived index entries, the reverse of SaveFilesData, which deletes them.
                // It uses the read-side cache accessor.
                BlobWriter.WriteArchivedIndexes(
                    archivedObjIds,
                    archivedSegments,
                    mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                    mBlobIndexCache.GetRepositoryCache(orgId, repId));

                ServerPartialUsage.AddDataBytes(orgId, repId, totalNewBytes);
            }
            finally
            {
                // Runs on success or failure, returning the pooled buffer and closing the packet
                // reader.
                mBufferPool.ReturnBuffer(fileData.Data);
                reader.CloseRead();
            }
        }

        /// <summary>
        /// Result of the metadata pass: the translated (object, segment) pairs and the largest data
        /// length in the packet.
        /// </summary>
        private struct PacketMetadata
        {
            internal readonly List<DataObjIdPlusSegment> FileDatas;
            internal readonly int MaxFileDataSize;

            internal PacketMetadata(List<DataObjIdPlusSegment> fileDatas, int maxFileDataSize)
            {
                FileDatas = fileDatas;
                MaxFileDataSize = maxFileDataSize;
            }
        }

        /// <summary>
        /// bIsDataMoved is passed as bKeepDataInReadCache. When it is true, read cache copies are
        /// left in place.
        /// </summary>
        void IBlobStore.RemoveFilesData(uint orgId, RepId repId, IList<long> revIds, bool bIsDataMoved)
        {
            HashSet<int> revIdsToRemove = new HashSet<int>();
            foreach (long revId in revIds)
            {
                // Index deletion takes int ids, so each long revision id is cast. The full long
                // list is still passed to the cloud deletion.
                revIdsToRemove.Add((int)revId);
            }

            BlobWriter.DeleteDataForObjectIds(
                revIdsToRemove,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            CloudDeleteBlobs.DeleteFiles(
                orgId,
                repId,
                new List<long>(revIds),
                mWriteCachePath,
                mDeleteRevisionBlobs,
                mReadCache,
                bIsDataMoved);
        }

        void IBlobStore.RemoveFilesDataImmediately(uint orgId, RepId repId, IList<long> revIds)
        {
            HashSet<int> revIdsToRemove = new HashSet<int>();
            foreach (long revId in revIds)
            {
                revIdsToRemove.Add((int)revId);
            }

            BlobWriter.DeleteDataForObjectIds(
                revIdsToRemove,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            // Pending uploads for these revisions get up to 2 minutes (120 s) to be cancelled.
            // Index entries are already deleted when the TimeoutException is thrown, but no blobs
            // are removed.
            TimeSpan uploadWaitTime = TimeSpan.FromMinutes(2);
            if (!mUploadToCloud.CancelUploadsForRevisions(
                    orgId, repId, new HashSet<long>(revIds), uploadWaitTime))
            {
                throw new TimeoutException(string.Format(
                    "The uploads of revisions {0} in repository {1}@{2} did not finish within {3}s, "
                        + "so their data cannot be removed",
                    string.Join(", ", revIds), repId, orgId, (int)uploadWaitTime.TotalSeconds));
            }

            CloudDeleteBlobs.DeleteFilesImmediately(
                orgId,
                repId,
                new List<long>(revIds),
                mWriteCachePath,
                mDeleteRevisionBlobs,
                mReadCache);
        }

        void IBlobStore.ArchiveData(
            uint orgId,
            RepId repId,
            ArchiveSegment[] segments,
            Guid volume,
            string comment,
            string baseFileName)
        {
            string orgFolder = OrganizationFolder.Get(orgId);

            string writeCachePathToUse = CacheRepositoryPath.Get(
                orgFolder, repId, mWriteCachePath);

            // Archiving is refused while any segment still has a file in the write cache. That
            // check runs before any read cache entry or usage is changed.
            if (CloudDeleteBlobs.ExistArchiveSegmentInWriteCache(segments, writeCachePathToUse))
                throw new CmException("CANNOT_ARCHIVE_NOT_UPLOADED_REVISION");

            CloudDeleteBlobs.DeleteArchiveSegmentsFromReadCache(orgFolder, repId, segments, mReadCache);

            // The cloud size of the current blobs is subtracted from usage before their smaller
            // replacements are written and added back below.
            long totalBytesToRemove = CalculateExistingSizeForSegments(
                orgId, repId, segments, mSizeOnCloud);
            ServerPartialUsage.RemoveDataBytes(orgId, repId, (ulong)totalBytesToRemove);

            int serverPrefixLen = mCalculateOrgIdRepIdPrefix(mServerId, orgId, repId).Length;
            List<long> revIds = new List<long>();
            List<ulong> archivedSegments = new List<ulong>();

            uint totalNewBytes = 0;
            foreach (ArchiveSegment segment in segments)
            {
                // Each segment's new content is a serialized external-data descriptor holding the
                // volume, comment, base file name, repository and revision. It is stored with
                // NoneExternal compression.
                byte[] extData = ExternalDataInfo.Create(
                    volume, comment, baseFileName, repId, segment.RevId).ToByteArray();

                string path = CacheFile.Write(
                    writeCachePathToUse,
                    segment.RevId,
                    (int)EnumCompressionType.NoneExternal,
                    segment.Segment,
                    segment.bLast,
                    extData,
                    extData.Length);

                mUploadToCloud.Upload(
                    orgId,
                    repId,
                    segment.RevId,
                    segment.Segment,
                    path);

                totalNewBytes += (uint)extData.Length;
                totalNewBytes += CalculateBlobMetadataLength.Calculate(
                    segment.RevId, segment.Segment, serverPrefixLen);

                revIds.Add(segment.RevId);
                archivedSegments.Add(segment.Segment);
            }

            // After all uploads are queued, each archived revision and segment gets an index
            // entry.
            BlobWriter.WriteArchivedIndexes(
                revIds,
                archivedSegments,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCache(orgId, repId));

            ServerPartialUsage.AddDataBytes(orgId, repId, totalNewBytes);
        }

        /// <summary>
        /// Writes no data. It only subtracts the current cloud size of the given revisions'
        /// segments from repository usage.
        /// </summary>
        void IBlobStore.UnarchiveData(uint orgId, RepId repId, long[] revIds)
        {
            List<RevisionInfo> revInfos = DataQueryFactory.Get().GetRevisionInfos(
                orgId, repId, new List<long>(revIds));

            long totalBytesToRemove = CalculateExistingSizeForArchivedRevisions(
                orgId, repId, revInfos, mSizeOnCloud);

            ServerPartialUsage.RemoveDataBytes(orgId, repId, (ulong)totalBytesToRemove);
        }

        /// <summary>
        /// Builds one reference per archive segment and returns the cloud's total size for them.
        /// </summary>
        private static long CalculateExistingSizeForSegments(
            uint orgId,
            RepId repId,
            ArchiveSegment[] segments,
            IGetSizeOnCloud getSizeOnCloud)
        {
            List<DataObjIdPlusSegment> dataRefsRead =
                new List<DataObjIdPlusSegment>(segments.Length);
            foreach (ArchiveSegment segment in segments)
            {
                dataRefsRead.Add(new DataObjIdPlusSegment(segment.RevId, segment.Segment));
            }

            return getSizeOnCloud.GetTotalSizeForSegments(orgId, repId, dataRefsRead);
        }

        /// <summary>
        /// Derives each revision's segments from its size in 4194304-byte steps.
        /// </summary>
        private static long CalculateExistingSizeForArchivedRevisions(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revInfos,
            IGetSizeOnCloud getSizeOnCloud)
        {
            List<DataObjIdPlusSegment> dataRefsRead = new List<DataObjIdPlusSegment>();

            foreach (RevisionInfo revInfo in revInfos)
            {
                ulong nSegment = 0;
                // For example, a Size of 10,000,000 yields segments 0, 1 and 2, since 8388608 <
                // 10,000,000 but 12582912 is not. A Size of 0 yields no segments.
                while ((long)(nSegment * 4194304ul) < revInfo.Size)
                {
                    dataRefsRead.Add(new DataObjIdPlusSegment(revInfo.Id, nSegment++));
                }
            }

            return getSizeOnCloud.GetTotalSizeForSegments(orgId, repId, dataRefsRead);
        }

        // GetMetadataInfo allows us to preallocate the necessary memory for the file contents only
        // once.
        private static PacketMetadata GetMetadataInfo(PacketFileReader reader, IObjectTranslator translator)
        {
            int maxFileDataSize = 0;
            List<DataObjIdPlusSegment> fileDatas = new List<DataObjIdPlusSegment>();
            PacketFileReader.FileData fileData =
                new PacketFileReader.FileData();

            while (!reader.Eof())
            {
                // ReadFileMetadata returns the entry's data length, so the running maximum becomes
                // the buffer size the caller takes from the pool.
                maxFileDataSize = Math.Max(maxFileDataSize, reader.ReadFileMetadata(ref fileData));
                if (translator == null)
                {
                    fileDatas.Add(new DataObjIdPlusSegment(fileData.objId, fileData.segment));
                    continue;
                }

                fileDatas.Add(new DataObjIdPlusSegment(
                    translator.Translate(fileData.objId), fileData.segment));
            }

            // Resets the reader so the caller's data loop can read the same entries again from the
            // start.
            reader.Reset();
            return new PacketMetadata(fileDatas, maxFileDataSize);
        }
    }
}
