/*
 * Serves read and existence queries over a repository's stored file data. Each request's id is
 * first redirected through the blob reference cache to the revision that actually holds the data,
 * while the caller's id is kept beside it in a ReadDataRequest so that answers and unsolved lists
 * still use it. Data is then taken from up to three places in turn. Revisions mapped to another
 * UVCS repository are downloaded from there, Git LFS revisions are hydrated, and the rest are
 * located through the blob index cache and read from the numbered blob data files. The existence
 * queries walk the same sources and stop at the first one that knows the revision.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.Caches.Loaders;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Workspaces;
using UvcsConnection = DatalayerFs.Serializers.Workspaces.UvcsConnection;

namespace DatalayerFs
{
    /// <summary>
    /// Holds no state of its own beyond the injected caches and storage; each call fetches the
    /// per-repository caches it needs by organization and repository id.
    /// </summary>
    internal class BlobQuery : IBlobQuery
    {
        /// <summary>
        /// The Git LFS hydrator may be null, and reads then skip hydration; the other dependencies
        /// are used without null checks.
        /// </summary>
        internal BlobQuery(
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache,
            ChildItemIndexCache childItemIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            HydrateWorkspaceGitLfsRevisions hydrateWorkspaceGitLfs)
        {
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
            mChildItemIndexCache = childItemIndexCache;
            mGetBlobReferenceCache = getBlobReferenceCache;
            mGetWorkspaceUvcsBlobMappingCache = getWorkspaceUvcsBlobMappingCache;
            mGetWorkspaceGitLfsRevisionsCache = getWorkspaceGitLfsRevisionsCache;
            mHydrateWorkspaceGitLfs = hydrateWorkspaceGitLfs;
        }

        /// <summary>
        /// Streams the requested segments into packetBuilder's writer. Order matters here: UVCS
        /// downloads run first and remove their requests, then the remaining requests are resolved
        /// against the local blob index. Any request not found there is added to
        /// packetBuilder.Unsolved under the caller's original id instead of being written.
        /// </summary>
        void IBlobQuery.ReadDataForObjects(
            uint orgId, RepId repId, IList<DataRequest> requests,
            DataPacketBuilder packetBuilder, SEID user)
        {
            // The reference cache may be null for a repository, and then every request keeps its
            // own id.
            List<ReadDataRequest> convertedRequests = ConvertToReadDataRequests(
                requests, mGetBlobReferenceCache.GetRepositoryCache(orgId, repId));

            ThreadSafeCache<int, UvcsBlob> repWorkspaceUvcsCache =
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId);

            // A null cache means the repository has no UVCS mapping, so convertedRequests stays
            // whole.
            if (repWorkspaceUvcsCache != null)
            {
                convertedRequests = DownloadDataPacketFromUvcsRepo(
                    orgId,
                    repId,
                    convertedRequests,
                    packetBuilder,
                    repWorkspaceUvcsCache,
                    user);
            }

            // Hydration receives the caller's original requests, not the redirected ones.
            if (mHydrateWorkspaceGitLfs != null)
                mHydrateWorkspaceGitLfs.Hydrate(orgId, repId, requests, user);

            ThreadSafeCache<DataRequest, long> repBlobIndexCache =
                mBlobIndexCache.GetRepositoryCache(orgId, repId);

            Dictionary<uint, List<ReadDataRequest>> requestsByDataFile = GroupRequestsByDataFile(
                convertedRequests, packetBuilder, repBlobIndexCache, mStorageFiles.BlobDataFileSize);

            // When nothing is left to read locally, because requests were served remotely, skipped
            // or reported unsolved, no data file is opened.
            if (requestsByDataFile.Count == 0)
                return;

            ReadData(
                orgId, repId, requestsByDataFile, packetBuilder, repBlobIndexCache, mStorageFiles);
        }

        /// <summary>
        /// Returns one ObjectDataInfo per request, in request order, with null where no source
        /// holds the data. Unlike ReadDataForObjects, UVCS results are gathered aside, and every
        /// request still goes through the local index lookup. BuildObjectDataInfos prefers a local
        /// blob and falls back to the UVCS result.
        /// </summary>
        IList<ObjectDataInfo> IBlobQuery.GetDataForObjects(
            uint orgId, RepId repId, IList<DataRequest> requests, SEID user)
        {
            List<ReadDataRequest> convertedRequests = ConvertToReadDataRequests(
                requests, mGetBlobReferenceCache.GetRepositoryCache(orgId, repId));

            ThreadSafeCache<int, UvcsBlob> repWorkspaceUvcsCache =
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId);

            Dictionary<DataRequest, ObjectDataInfo> fromUvcsObjectDataInfos = null;
            if (repWorkspaceUvcsCache != null)
            {
                fromUvcsObjectDataInfos = DownloadObjectDataInfosFromUvcsRepo(
                    orgId,
                    repId,
                    convertedRequests,
                    repWorkspaceUvcsCache,
                    user);
            }

            if (mHydrateWorkspaceGitLfs != null)
                mHydrateWorkspaceGitLfs.Hydrate(orgId, repId, requests, user);

            ThreadSafeCache<DataRequest, long> repBlobIndexCache =
                mBlobIndexCache.GetRepositoryCache(orgId, repId);

            // offsets is parallel to convertedRequests and holds -1 where the index has no entry.
            List<long> offsets = GetRequestsOffsets(convertedRequests, repBlobIndexCache);

            // Blobs are keyed by offset so that BuildObjectDataInfos can match each one back to
            // its request through offsets[i].
            Dictionary<long, BlobRow> indexedBlobsByOffset =
                BlobReader.ReadBlobsIndexedByOffset(orgId, repId, offsets, mStorageFiles);

            return BuildObjectDataInfos(
                convertedRequests, offsets, indexedBlobsByOffset, fromUvcsObjectDataInfos);
        }

        /// <summary>
        /// Checks only segment 0 of each revision and returns the ids as given for which any source
        /// holds data; an empty input returns before any cache is fetched.
        /// </summary>
        List<long> IBlobQuery.GetRevisionIdsWithData(
            uint orgId, RepId repId, ICollection<long> revIdsToCheck)
        {
            List<long> result = new List<long>();
            if (revIdsToCheck.Count == 0)
                return result;

            var repBlobIndexCache = mBlobIndexCache.GetRepositoryCache(orgId, repId);
            var repBlobReferenceCache = mGetBlobReferenceCache.GetRepositoryCache(orgId, repId);
            var repWorkspaceUvcsBlobMappingCache =
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId);
            var repGitLfsRevsCache = mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(orgId, repId);
            // One DataRequest is reused for every lookup, so each pass must reset type and objId
            // before use.
            var dataRequest = new DataRequest { segment = 0 };

            foreach (long revId in revIdsToCheck)
            {
                // Reset to enData because the previous pass may have left the type at enExternal.
                dataRequest.type = EnumDataType.enData;
                dataRequest.objId = revId;

                int referrerRevId;
                // For a referencing revision, the index is searched under the referred revision's
                // id; for example, rev 42 referring to 17 is looked up as 17.
                if (repBlobReferenceCache != null
                    && repBlobReferenceCache.TryGet((int)revId, out referrerRevId))
                {
                    dataRequest.objId = referrerRevId;
                }
                if (repBlobIndexCache.Contains(dataRequest))
                {
                    result.Add(revId);
                    continue;
                }

                // Archived data is indexed under enExternal with the same id and segment.
                dataRequest.type = EnumDataType.enExternal;
                if (repBlobIndexCache.Contains(dataRequest))
                {
                    result.Add(revId);
                    continue;
                }

                // The UVCS and Git LFS checks use the caller's revId, not the redirected one.
                if (repWorkspaceUvcsBlobMappingCache != null
                    && repWorkspaceUvcsBlobMappingCache.Contains((int)revId))
                {
                    result.Add(revId);
                    continue;
                }

                if (repGitLfsRevsCache != null && repGitLfsRevsCache.ContainsRevision((int)revId))
                    result.Add(revId);
            }
            return result;
        }

        /// <summary>
        /// True when the child item index cache has an entry for objId; the id is narrowed to int
        /// because that cache is keyed by int.
        /// </summary>
        bool IBlobQuery.ExistsDirectoryChildren(
            uint orgId,
            RepId repId,
            long objId)
        {
            ThreadSafeCache<int, long> repChildItemIndexCache =
                mChildItemIndexCache.GetRepositoryCache(orgId, repId);

            return repChildItemIndexCache.Contains((int)objId);
        }

        /// <summary>
        /// Returns true at the first revision with no data in any source. The checks run in the
        /// same order as in GetRevisionIdsWithData, again for segment 0 only.
        /// </summary>
        bool IBlobQuery.IsAnyChangesetRevisionDataMissing(
            uint orgId,
            RepId repId,
            long csetId,
            List<RevisionInfo> revs)
        {
            if (revs.Count == 0)
                return false;

            ThreadSafeCache<DataRequest, long> repBlobIndexCache =
                mBlobIndexCache.GetRepositoryCache(orgId, repId);
            ThreadSafeCache<int, int> repBlobReferenceCache =
                mGetBlobReferenceCache.GetRepositoryCache(orgId, repId);
            ThreadSafeCache<int, UvcsBlob> repWorkspaceUvcsBlobMappingCache =
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId);
            var repGitLfsRevsCache = mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(orgId, repId);

            DataRequest dataRequest = new DataRequest { segment = 0 };
            dataRequest.type = EnumDataType.enData;

            foreach (RevisionInfo revInfo in revs)
            {
                // Empty files and directories carry no blob, so they never count as missing.
                if (revInfo.Size == 0 || revInfo.Type == EnumRevisionType.enDirectory)
                    continue;

                // Both fields are reset for each revision, since an earlier pass may have switched
                // type to enExternal or objId to an archive id.
                dataRequest.type = EnumDataType.enData;
                dataRequest.objId = revInfo.Id;

                int archiveRevId;
                if (repBlobReferenceCache != null
                    && repBlobReferenceCache.TryGet((int)revInfo.Id, out archiveRevId))
                {
                    dataRequest.objId = archiveRevId;
                }

                if (repBlobIndexCache.Contains(dataRequest))
                    continue;

                dataRequest.type = EnumDataType.enExternal;
                if (repBlobIndexCache.Contains(dataRequest))
                    continue;

                if (repWorkspaceUvcsBlobMappingCache != null
                    && repWorkspaceUvcsBlobMappingCache.Contains((int)revInfo.Id))
                {
                    continue;
                }

                if (repGitLfsRevsCache != null && repGitLfsRevsCache.ContainsRevision((int)revInfo.Id))
                    continue;

                // Reached only after the local index under both types, the UVCS mapping and Git
                // LFS have all missed.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the (revId, segment) pairs present in any source. revIds and segments are read
        /// as parallel lists by index, so segments needs at least as many entries as revIds. Pairs
        /// are recorded with the caller's id even when the lookup used a referred one.
        /// </summary>
        HashSet<DataObjIdPlusSegment> IBlobQuery.GetExistingFileData(
            uint orgId, RepId repId, IList<long> revIds, IList<ulong> segments)
        {
            HashSet<DataObjIdPlusSegment> existingSegments = new HashSet<DataObjIdPlusSegment>();

            // A null or empty revIds gives an empty set; segments is not checked here.
            if (revIds == null || revIds.Count == 0)
                return existingSegments;

            var repBlobIndexCache = mBlobIndexCache.GetRepositoryCache(orgId, repId);
            var repBlobReferenceCache = mGetBlobReferenceCache.GetRepositoryCache(orgId, repId);
            var repWorkspaceUvcsBlobMappingCache =
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId);
            var repGitLfsRevsCache = mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(orgId, repId);
            var dataRequest = new DataRequest();

            for (int i = 0; i < revIds.Count; i++)
            {
                dataRequest.type = EnumDataType.enData;
                dataRequest.objId = revIds[i];
                // Unlike the revision-level queries, this one looks up the exact segment asked
                // for.
                dataRequest.segment = segments[i];

                int archiveRevId;
                if (repBlobReferenceCache != null
                    && repBlobReferenceCache.TryGet((int)revIds[i], out archiveRevId))
                {
                    dataRequest.objId = archiveRevId;
                }
                if (repBlobIndexCache.Contains(dataRequest))
                {
                    existingSegments.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
                    continue;
                }

                dataRequest.type = EnumDataType.enExternal;
                if (repBlobIndexCache.Contains(dataRequest))
                {
                    existingSegments.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
                    continue;
                }

                if (repWorkspaceUvcsBlobMappingCache != null
                    && repWorkspaceUvcsBlobMappingCache.Contains((int)revIds[i]))
                {
                    existingSegments.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
                    continue;
                }
                if (repGitLfsRevsCache != null
                    && repGitLfsRevsCache.ContainsRevision((int)revIds[i]))
                {
                    existingSegments.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
                    continue;
                }
            }
            return existingSegments;
        }

        /// <summary>
        /// Buckets requests by the blob data file their index position falls in, so that ReadData
        /// opens each file once. Requests with ObjId -1 are dropped without being reported, and
        /// those missing from the index go to packetBuilder.Unsolved.
        /// </summary>
        static Dictionary<uint, List<ReadDataRequest>> GroupRequestsByDataFile(
            IList<ReadDataRequest> requests,
            DataPacketBuilder packetBuilder,
            ThreadSafeCache<DataRequest, long> repBlobIndexCache,
            long blobDataFileSize)
        {
            Dictionary<uint, List<ReadDataRequest>> result = new Dictionary<uint, List<ReadDataRequest>>();

            foreach (ReadDataRequest request in requests)
            {
                if (request.ObjId == -1)
                    continue;

                long objPos;
                if (!repBlobIndexCache.TryGet(request.Data, out objPos))
                {
                    packetBuilder.Unsolved.Add(request.GetOriginalDataRequest());
                    continue;
                }

                // BlobReader derives the file number from the index position and BlobDataFileSize;
                // ReadData later converts the same position to an offset inside that file.
                uint fileNumber = BlobReader.GetFileNumber(objPos, blobDataFileSize);

                List<ReadDataRequest> reqList;
                if (!result.TryGetValue(fileNumber, out reqList))
                {
                    reqList = new List<ReadDataRequest>();
                    result[fileNumber] = reqList;
                }
                reqList.Add(request);
            }
            return result;
        }

        /// <summary>
        /// Reads every bucket with one pooled buffer of 65536 * 80 = 5,242,880 bytes, shared
        /// through the single BlobRow passed by ref. The finally block returns the buffer to the
        /// pool even when a read throws.
        /// </summary>
        static void ReadData(
            uint orgId,
            RepId repId,
            Dictionary<uint, List<ReadDataRequest>> requestsByDataFile,
            DataPacketBuilder packetBuilder,
            ThreadSafeCache<DataRequest, long> repBlobIndexCache,
            StorageFiles storageFiles)
        {
            DataPacketWriter writer = packetBuilder.GetWriter();

            byte[] readBuffer = Codice.Utils.Buffers.FlexibleBufferPool.Shared
                .TakeBufferUsingConfiguredWaitTime(65536 * 80);
            try
            {
                // The BlobRow starts out pointing at the pooled buffer and is handed by ref to
                // every read.
                BlobRow blob = new BlobRow();
                blob.Data = readBuffer;

                foreach (var entry in requestsByDataFile)
                {
                    ReadData(
                        orgId,
                        repId,
                        entry.Key,
                        entry.Value,
                        writer,
                        packetBuilder,
                        repBlobIndexCache,
                        storageFiles,
                        ref blob);
                }
            }
            finally
            {
                Codice.Utils.Buffers.FlexibleBufferPool.Shared.ReturnBuffer(readBuffer);
            }
        }

        /// <summary>
        /// Reads the requests that fall in one data file while holding a single reader acquired
        /// from its LockedStorageFile. ReleaseReader runs in finally, so the reader is released
        /// even on failure.
        /// </summary>
        static void ReadData(
            uint orgId,
            RepId repId,
            uint fileNumber,
            List<ReadDataRequest> fileRequests,
            DataPacketWriter writer,
            DataPacketBuilder packetBuilder,
            ThreadSafeCache<DataRequest, long> repBlobIndexCache,
            StorageFiles storageFiles,
            ref BlobRow blob)
        {
            LockedStorageFile blobDataFile = storageFiles.GetRepositoryBlobDataFile(
                orgId, repId, fileNumber);

            long fileSize;
            PlasticBinaryReader reader = blobDataFile.AcquireBinaryReader(out fileSize);
            try
            {
                foreach (ReadDataRequest request in fileRequests)
                {
                    long objPos;
                    // The position is looked up again, and a request whose index entry is gone by
                    // now is reported as unsolved instead of read.
                    if (!repBlobIndexCache.TryGet(request.Data, out objPos))
                    {
                        packetBuilder.Unsolved.Add(request.GetOriginalDataRequest());
                        continue;
                    }

                    // Converts the position within the whole blob store into an offset inside this
                    // file.
                    objPos = BlobReader.GetFileOffset(objPos, storageFiles.BlobDataFileSize);

                    BlobReader.ReadBufferedBlob(reader, objPos, ref blob);

                    // The packet carries the caller's ObjId, so a referencing revision receives
                    // the referred revision's bytes under its own id.
                    writer.WriteData(
                        request.ObjId,
                        blob.Compression,
                        request.Data.segment,
                        blob.IsLast,
                        blob.Data,
                        blob.Length);
                }
            }
            finally
            {
                blobDataFile.ReleaseReader(reader);
            }
        }

        static List<long> GetRequestsOffsets(
            IList<ReadDataRequest> requests,
            ThreadSafeCache<DataRequest, long> repBlobIndexCache)
        {
            List<long> result = new List<long>(requests.Count);

            foreach (ReadDataRequest request in requests)
            {
                long objPos;
                if (!repBlobIndexCache.TryGet(request.Data, out objPos))
                {
                    result.Add(-1);
                    continue;
                }

                result.Add(objPos);
            }
            return result;
        }

        /// <summary>
        /// Groups the requests whose redirected id has a UVCS mapping by the repository spec that
        /// holds them, so each remote repository is asked once. bUseDataId picks the id the remote
        /// request carries. True keeps the redirected id, so results can be matched on
        /// request.Data; false uses the caller's id, which is what ends up in the data packet.
        /// Requests without a mapping are left out.
        /// </summary>
        static Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>>
            GetUvcsDataRequests(
                IList<ReadDataRequest> requests,
                ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
                bool bUseDataId)
        {
            Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>> result =
                new Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>>();

            foreach (ReadDataRequest request in requests)
            {
                UvcsBlob uvcsBlob;
                if (!workspaceUvcsCache.TryGet((int)request.Data.objId, out uvcsBlob))
                    continue;

                List<DownloadFromOtherRepository.Request> uvcsServerRequests;
                if (!result.TryGetValue(uvcsBlob.RepIdSpec, out uvcsServerRequests))
                {
                    uvcsServerRequests = new List<DownloadFromOtherRepository.Request>();
                    result.Add(uvcsBlob.RepIdSpec, uvcsServerRequests);
                }

                uvcsServerRequests.Add(new DownloadFromOtherRepository.Request(
                    bUseDataId ? request.Data.objId : request.ObjId,
                    uvcsBlob.Id,
                    request.Data.segment));
            }

            return result;
        }

        /// <summary>
        /// Returns null when nothing maps to UVCS, which BuildObjectDataInfos treats as no remote
        /// results. Otherwise the downloads from all repositories fill one dictionary that uses
        /// DataRequestEqualityComparer, so later lookups by request value find them.
        /// </summary>
        static Dictionary<DataRequest, ObjectDataInfo> DownloadObjectDataInfosFromUvcsRepo(
            uint orgId,
            RepId repId,
            IList<ReadDataRequest> requests,
            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
            SEID user)
        {
            if (workspaceUvcsCache.IsEmpty())
                return null;

            Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>>
                uvscObjectRequests = GetUvcsDataRequests(requests, workspaceUvcsCache, true);

            if (uvscObjectRequests.Count == 0)
                return null;

            var objectDataInfos = new Dictionary<DataRequest, ObjectDataInfo>(
                uvscObjectRequests.Count, DataRequestEqualityComparer.Comparer);

            foreach (KeyValuePair<UvcsConnection.RepIdSpecRow,
                List<DownloadFromOtherRepository.Request>> entry in uvscObjectRequests)
            {
                DownloadFromOtherRepository.DownloadForObjectInfos(
                    orgId,
                    repId,
                    entry.Key.Server,
                    entry.Key.RepId,
                    entry.Value,
                    objectDataInfos,
                    user);
            }

            return objectDataInfos;
        }

        /// <summary>
        /// Writes the UVCS-held segments straight into the packet and returns the requests still to
        /// be served locally; when nothing maps, the input list itself is returned.
        /// </summary>
        static List<ReadDataRequest> DownloadDataPacketFromUvcsRepo(
            uint orgId,
            RepId repId,
            List<ReadDataRequest> requests,
            DataPacketBuilder packetBuilder,
            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
            SEID user)
        {
            if (workspaceUvcsCache.IsEmpty())
                return requests;

            Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>>
                uvscObjectRequests = GetUvcsDataRequests(requests, workspaceUvcsCache, false);

            if (uvscObjectRequests.Count == 0)
                return requests;

            DataPacketWriter writer = packetBuilder.GetWriter();

            foreach (KeyValuePair<UvcsConnection.RepIdSpecRow,
                List<DownloadFromOtherRepository.Request>> entry in uvscObjectRequests)
            {
                DownloadFromOtherRepository.DownloadForDataPacket(
                    orgId,
                    repId,
                    entry.Key.Server,
                    entry.Key.RepId,
                    entry.Value,
                    writer,
                    user);
            }

            // Every request whose redirected id has a UVCS mapping is dropped here, which matches
            // the selection made by GetUvcsDataRequests.
            var originalRequestsLeft = new List<ReadDataRequest>();

            foreach (ReadDataRequest request in requests)
            {
                if (!workspaceUvcsCache.Contains((int)request.Data.objId))
                    originalRequestsLeft.Add(request);
            }

            return originalRequestsLeft;
        }

        /// <summary>
        /// Pairs each caller request with the request to look up. That is a copy carrying the
        /// referred id when the reference cache has an entry, and otherwise the same request; a
        /// null cache means no redirection at all. Example: request (objId 42, segment 3), where 42
        /// refers to 17, yields ObjId 42 and Data (17, 3, same type).
        /// </summary>
        static List<ReadDataRequest> ConvertToReadDataRequests(
            IList<DataRequest> requests,
            ThreadSafeCache<int, int> blobReferenceCache)
        {
            List<ReadDataRequest> result = new List<ReadDataRequest>(requests.Count);

            foreach (DataRequest dataRequest in requests)
            {
                DataRequest fixedRequest = dataRequest;
                int referredObjId;
                if (blobReferenceCache != null
                    && blobReferenceCache.TryGet((int)dataRequest.objId, out referredObjId))
                {
                    // A new DataRequest is built, so the caller's request keeps its own id.
                    fixedRequest = new DataRequest();
                    fixedRequest.objId = referredObjId;
                    fixedRequest.segment = dataRequest.segment;
                    fixedRequest.type = dataRequest.type;
                }
                result.Add(new ReadDataRequest(dataRequest.objId, fixedRequest));
            }

            return result;
        }

        /// <summary>
        /// Produces one entry per request at the same index. The local blob found through
        /// offsets[i] wins, then the UVCS result for request.Data is used, and otherwise the entry
        /// is null.
        /// </summary>
        static IList<ObjectDataInfo> BuildObjectDataInfos(
            IList<ReadDataRequest> requests,
            List<long> offsets,
            Dictionary<long, BlobRow> indexedBlobsByOffset,
            Dictionary<DataRequest, ObjectDataInfo> fromUvcsObjectDataInfos)
        {
            List<ObjectDataInfo> objectDataInfos = new List<ObjectDataInfo>();

            // The initial value is only a placeholder, since TryGetValue overwrites it on every
            // call.
            var dummyBlobRow = new BlobRow();

            for (int i = 0; i < requests.Count; i++)
            {
                ReadDataRequest request = requests[i];

                if (indexedBlobsByOffset.TryGetValue(offsets[i], out dummyBlobRow))
                {
                    objectDataInfos.Add(BuildObjectDataInfo(
                        request.ObjId, request.Data.type, ref dummyBlobRow));
                    continue;
                }

                if (fromUvcsObjectDataInfos == null)
                {
                    objectDataInfos.Add(null);
                    continue;
                }

                ObjectDataInfo objectDataInfo;
                if (fromUvcsObjectDataInfos.TryGetValue(requests[i].Data, out objectDataInfo))
                {
                    ObjectDataInfo result = objectDataInfo;
                    // UVCS results are keyed by the redirected request, so a referencing revision
                    // gets a copy that carries the caller's ObjId and reuses the same Data.
                    if (requests[i].IsReference)
                    {
                        result = new ObjectDataInfo();
                        result.Id = requests[i].ObjId;
                        result.Data = objectDataInfo.Data;
                        result.bLastSegment = objectDataInfo.bLastSegment;
                        result.CompressionType = objectDataInfo.CompressionType;
                        result.DataType = objectDataInfo.DataType;
                    }
                    objectDataInfos.Add(result);
                    continue;
                }

                objectDataInfos.Add(null);
            }

            return objectDataInfos;
        }

        /// <summary>
        /// Copies the blob row's fields into a new ObjectDataInfo, casting the compression value to
        /// EnumCompressionType.
        /// </summary>
        static ObjectDataInfo BuildObjectDataInfo(long objId, EnumDataType dataType, ref BlobRow blob)
        {
            return new ObjectDataInfo()
            {
                Id = objId,
                CompressionType = (EnumCompressionType)blob.Compression,
                bLastSegment = blob.IsLast,
                mData = blob.Data,
                DataType = dataType,
            };
        }

        /// <summary>
        /// Per-repository caches are fetched from these on every call. The reference, UVCS and Git
        /// LFS repository caches may come back null and are checked before use, but the blob index
        /// cache is not.
        /// </summary>
        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly GetBlobReferenceCache mGetBlobReferenceCache;
        readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
        readonly GetWorkspaceGitLfsRevisionsCache mGetWorkspaceGitLfsRevisionsCache;
        readonly HydrateWorkspaceGitLfsRevisions mHydrateWorkspaceGitLfs;

        /// <summary>
        /// Keeps the id the caller asked for next to the request actually looked up; the two differ
        /// only when the blob reference cache redirected it.
        /// </summary>
        class ReadDataRequest
        {
            internal readonly long ObjId;
            internal readonly DataRequest Data;
            /// <summary>
            /// True for a redirected request, for example ObjId 42 with Data.objId 17.
            /// </summary>
            internal bool IsReference { get { return ObjId != Data.objId; } }

            internal ReadDataRequest(long objId, DataRequest data)
            {
                ObjId = objId;
                Data = data;
            }

            /// <summary>
            /// Rebuilds the request with the caller's id, so unsolved entries name what was asked
            /// for and not the referred revision.
            /// </summary>
            internal DataRequest GetOriginalDataRequest()
            {
                DataRequest request = new DataRequest();
                request.objId = ObjId;
                request.segment = Data.segment;
                request.type = Data.type;
                return request;
            }
        }
    }
}
