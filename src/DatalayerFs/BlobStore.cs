/*
 * Writes, removes and archives a repository's file data. Every change goes through BlobWriter
 * against the repository's blob index file, together with the index cache obtained for update, so
 * later queries see the change. Incoming packets are read in full, may have their ids translated
 * and already stored data discarded, and are then written in one batch. Archiving replaces a
 * revision's blobs with external data-info entries, and unarchiving deletes every blob for the
 * given revisions.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.LogWrapper;
using Codice.Utils;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class BlobStore : IBlobStore
    {
        /// <summary>
        /// Removes the blobs of the given revisions. Ids are collected into a set of int, so
        /// duplicates collapse, and an empty list returns before the index file is fetched.
        /// </summary>
        void IBlobStore.RemoveFilesData(
            uint orgId, RepId repId, IList<long> revIds, bool bIsDataMoved)
        {
            if (revIds.Count == 0)
                return;

            HashSet<int> revIdsSet = new HashSet<int>();
            foreach (long revId in revIds)
                revIdsSet.Add((int)revId);

            BlobWriter.DeleteDataForObjectIds(
                revIdsSet,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));
        }

        void IBlobStore.RemoveFilesDataImmediately(
            uint orgId, RepId repId, IList<long> revIds)
        {
            ((IBlobStore)this).RemoveFilesData(orgId, repId, revIds, false);
        }

        /// <summary>
        /// Checks free disk space first, then writes the objects through BlobWriter without the
        /// existence filter that InsertDataPacket can apply.
        /// </summary>
        void IBlobStore.SaveFilesData(
            uint orgId,
            RepId repId,
            IList<ObjectData> fileDatas)
        {
            mStorageFiles.EnsureMinDiskFreeSpace();

            BlobWriter.Write(
                orgId,
                repId,
                fileDatas,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// Reads the whole packet into a list before any write takes place. The reader is closed in
        /// finally even when reading, filtering or writing throws.
        /// </summary>
        void IBlobStore.InsertDataPacket(
            uint orgId,
            RepId repId,
            DataPacket packet,
            IObjectTranslator translator,
            bool bCheckDataExists)
        {
            mStorageFiles.EnsureMinDiskFreeSpace();

            mLog.Debug("RemoveFilesData - Pending 'data exists' check");

            PacketFileReader reader = packet.GetReader();
            try
            {
                List<PacketFileReader.FileData> fileDatas = new List<PacketFileReader.FileData>();
                while (!reader.Eof())
                {
                    PacketFileReader.FileData fileData = reader.ReadFileData();
                    // Ids are translated as they are read, so the existence check and the write
                    // both use the translated ids.
                    if (translator != null)
                        fileData.objId = translator.Translate(fileData.objId);
                    fileDatas.Add(fileData);
                }

                // Drops segments already held in the local index, through the repository's UVCS
                // mapping, or as its Git LFS revisions.
                if (bCheckDataExists)
                {
                    fileDatas = FileDataFilter.DiscardExistingData(
                        orgId,
                        repId,
                        fileDatas,
                        mBlobIndexCache,
                        mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId),
                        mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(orgId, repId));
                }

                BlobWriter.Write(
                    orgId,
                    repId,
                    fileDatas,
                    mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                    mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                    mStorageFiles);
            }
            finally
            {
                reader.CloseRead();
            }
        }

        void IBlobStore.ArchiveData(
            uint orgId,
            RepId repId,
            ArchiveSegment[] segments,
            System.Guid volume,
            string comment,
            string baseFileName)
        {
            // First, delete regular blobs for the archived objects so that future queries
            // will return the external datainfo instead.
            BlobWriter.DeleteDataForObjectIds(
                GetRevIdsFromSegments(segments),
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            // Now store for each segment the external datainfo with a special
            // compression value (256). Mind the compression enums are single
            // bytes, so a value beyond the byte range keeps it away from any
            // other collisions.
            List<PacketFileReader.FileData> blobs = new List<PacketFileReader.FileData>();
            foreach (ArchiveSegment segment in segments)
            {
                // Each segment gets its own external info, built from the volume, comment, base
                // file name, repository and revision.
                ExternalDataInfo dataInfo = ExternalDataInfo.Create(
                    volume,
                    comment,
                    baseFileName,
                    repId,
                    segment.RevId);

                PacketFileReader.FileData fileData = new PacketFileReader.FileData();
                fileData.objId = segment.RevId;
                fileData.segment = segment.Segment;
                fileData.bLastSegment = segment.bLast;
                fileData.compression = 256;
                fileData.Data = dataInfo.ToByteArray();
                blobs.Add(fileData);
            }
            BlobWriter.Write(
                orgId,
                repId,
                blobs,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// Deletes every index entry for these revisions, including the external entries written by
        /// ArchiveData; no regular data is written back here.
        /// </summary>
        void IBlobStore.UnarchiveData(uint orgId, RepId repId, long[] revIds)
        {
            HashSet<int> archivedRevIds = new HashSet<int>();

            foreach (long revId in revIds)
                archivedRevIds.Add((int)revId);

            // Remove the archived blobs from the index.
            BlobWriter.DeleteDataForObjectIds(
                archivedRevIds,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));
        }

        /// <summary>
        /// Several segments of one revision yield a single id, since the result is a set.
        /// </summary>
        HashSet<int> GetRevIdsFromSegments(ArchiveSegment[] segments)
        {
            HashSet<int> result = new HashSet<int>();

            foreach (ArchiveSegment segment in segments)
                result.Add((int)segment.RevId);

            return result;
        }

        internal BlobStore(
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache)
        {
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
            mGetWorkspaceUvcsBlobMappingCache = getWorkspaceUvcsBlobMappingCache;
            mGetWorkspaceGitLfsRevisionsCache = getWorkspaceGitLfsRevisionsCache;
        }

        /// <summary>
        /// Per-repository caches are fetched from these on each call. The UVCS and Git LFS ones are
        /// consulted only when InsertDataPacket checks for existing data.
        /// </summary>
        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;
        readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
        readonly GetWorkspaceGitLfsRevisionsCache mGetWorkspaceGitLfsRevisionsCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
