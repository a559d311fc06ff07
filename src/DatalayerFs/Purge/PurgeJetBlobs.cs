/*
 * Purges revisions held in local blob storage by replacing every listed segment's data with the
 * given purged bytes. It first reads the index offsets of existing entries for the affected
 * revision ids. It then writes the new uncompressed segments through BlobWriter and drops the
 * matching index cache entries. Finally, it deletes the objects at the offsets read earlier. The
 * result counts only data bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.Purge
{
    internal class PurgeJetBlobs : PurgeRevisions.IPurgeBlobs
    {
        internal PurgeJetBlobs(StorageFiles storageFiles, BlobIndexCache blobIndexCache)
        {
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
        }

        UInt64 PurgeRevisions.IPurgeBlobs.FromStore(uint orgId, RepId repId, List<ArchiveSegment> segments, byte[] purgedData)
        {
            var segmentsToWrite = new List<PacketFileReader.FileData>(segments.Count);

            foreach (ArchiveSegment segment in segments)
            {
                PacketFileReader.FileData fileData = new PacketFileReader.FileData();
                fileData.objId = segment.RevId;
                fileData.segment = segment.Segment;
                fileData.bLastSegment = segment.bLast;
                fileData.compression = PacketFileReader.PacketCompression.PacketCompressionNone;
                fileData.Data = purgedData;
                segmentsToWrite.Add(fileData);
            }

            IMemoryMappedStorageFile mappedFile = mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId);

            // With no BlobIndexCache the cache is null; BlobWriter.Write and
            // DeleteOldDataFromIndexCache both receive that null.
            ThreadSafeCache<DataRequest, long> indexCache = mBlobIndexCache == null ?
                null : mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId);

            // Offsets are read before Write runs, and this same list is what
            // ObjectRemover.DeleteMany removes at the end.
            List<long> offsetsInIndex = BlobReader.ReadOffsetsFromIndexByObjectId(
                segments.Select(s => (int)s.RevId).ToHashSet(), mappedFile);

            BlobWriter.Write(orgId, repId, segmentsToWrite, mappedFile, indexCache, mStorageFiles);

            DeleteOldDataFromIndexCache(segments, indexCache);

            ObjectRemover.DeleteMany(offsetsInIndex, mappedFile);

            // Unlike the cloud variant, no metadata is added: 2 segments with a 64-byte purgedData
            // return 128.
            return (ulong)(segments.Count * purgedData.Length);
        }

        static void DeleteOldDataFromIndexCache(
            List<ArchiveSegment> segments, ThreadSafeCache<DataRequest, long> indexCache)
        {
            // Nothing to remove when no index cache is in use.
            if (indexCache == null)
                return;

            // One DataRequest instance is reused for every removal, with objId and segment reset
            // on each pass while type stays enData.
            DataRequest dataRequestToDelete = new DataRequest();
            dataRequestToDelete.type = EnumDataType.enData;

            foreach (ArchiveSegment segment in segments)
            {
                dataRequestToDelete.objId = segment.RevId;
                dataRequestToDelete.segment = segment.Segment;

                indexCache.Remove(dataRequestToDelete);
            }
        }

        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;
    }
}
