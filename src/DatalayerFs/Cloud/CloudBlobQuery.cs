/*
 * Answers existence and data-read queries for blobs in one organization's repository by layering
 * several per-repository caches over local disk caches and cloud storage. Existence checks first
 * redirect ids through the blob reference cache, then look in the workspace UVCS mapping, the
 * workspace Git LFS revisions, the write cache and the read cache, and ask the cloud only for ids
 * still unfound. Data reads go through the read cache proxy, which calls the nested
 * DownloadDataFromServer on misses; that handler tries the write cache, then UVCS if configured,
 * then the cloud under a five-minute timeout. GetDataForObjects collects decoded results in
 * SaveObjectDataInfosResult, while ReadDataForObjects streams them into a caller's packet builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Caches;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// Per-repository caches are fetched from their getters on every call, so one instance serves
    /// any organization and repository pair passed in.
    /// </summary>
    internal class CloudBlobQuery : IBlobQuery
    {
        /// <summary>
        /// The download chain is built once here and shared by every read; downloadFromUvcs and
        /// hydrateWorkspaceGitLfs may be null, since both are null-checked where they are used.
        /// </summary>
        internal CloudBlobQuery(
            Proxy readCache,
            IExistOnCloud existOnCloud,
            IDownloadFromCloud downloadFromCloud,
            ChildItemIndexCache childItemIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            DownloadFromUvcs downloadFromUvcs,
            HydrateWorkspaceGitLfsRevisions hydrateWorkspaceGitLfs,
            string writeCachePath)
        {
            mWriteCachePath = writeCachePath;
            mExistOnCloud = existOnCloud;
            mReadCache = readCache;
            mChildItemIndexCache = childItemIndexCache;
            mGetBlobReferenceCache = getBlobReferenceCache;
            mGetWorkspaceUvcsBlobMappingCache = getWorkspaceUvcsBlobMappingCache;
            mGetWorkspaceGitLfsRevisionsCache = getWorkspaceGitLfsRevisionsCache;
            mHydrateWorkspaceGitLfs = hydrateWorkspaceGitLfs;
            mDownloadFromServer = new DownloadDataFromServer(
                mWriteCachePath, downloadFromCloud, downloadFromUvcs);
        }

        /// <summary>
        /// Answers only from the child item index cache; no server or disk is consulted, so an id
        /// not yet indexed reports false.
        /// </summary>
        bool IBlobQuery.ExistsDirectoryChildren(uint orgId, RepId repId, long objId)
        {
            ThreadSafeCache<int, long> repositoryCache =
                mChildItemIndexCache.GetRepositoryCache(
                    orgId, repId);
            // The cache is keyed by int, so the long object id is cast, as the other int-keyed
            // lookups in this class also do.
            return repositoryCache.Contains((int)objId);
        }

        HashSet<DataObjIdPlusSegment> IBlobQuery.GetExistingFileData(
            uint orgId,
            RepId repId,
            IList<long> revIds,
            IList<ulong> segments)
        {
            // Empty input returns a fresh empty set before any per-repository cache is fetched.
            if (revIds.Count == 0)
            {
                return new HashSet<DataObjIdPlusSegment>();
            }

            List<DataObjIdPlusSegment> dataObjIds =
                new List<DataObjIdPlusSegment>(revIds.Count);

            // Revision ids and segments are paired by index, so segments must have at least
            // revIds.Count entries or the indexer throws.
            for (int i = 0; i < revIds.Count; i++)
            {
                dataObjIds.Add(new DataObjIdPlusSegment(
                    revIds[i],
                    segments[i]));
            }

            // Uses the same cache set and lookup order inputs as GetExistingRevisions, but keyed
            // by id plus segment.
            return ExistingFileData.Get(
                orgId,
                repId,
                dataObjIds,
                mWriteCachePath,
                mReadCache.BasePath,
                mExistOnCloud,
                mGetBlobReferenceCache.GetRepositoryCache(
                    orgId, repId),
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(
                    orgId, repId),
                mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(
                    orgId, repId));
        }

        bool IBlobQuery.IsAnyChangesetRevisionDataMissing(
            uint orgId, RepId repId, long csetId, List<RevisionInfo> revs)
        {
            if (revs.Count == 0)
            {
                return false;
            }

            // Only non-directory revisions with a positive size need stored data, so zero-size
            // files and directories never count as missing; for sizes 10 (file), 0 (file) and a
            // directory, only the first id is checked.
            List<long> revIds = revs
                .Where(rev =>
                    rev.Size > 0 &&
                    rev.Type != EnumRevisionType.enDirectory)
                .Select(rev => rev.Id)
                .ToList();

            HashSet<long> existing = GetExistingRevisions(
                orgId,
                repId,
                revIds,
                mWriteCachePath,
                mReadCache.BasePath,
                mExistOnCloud,
                mGetBlobReferenceCache.GetRepositoryCache(
                    orgId, repId),
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(
                    orgId, repId),
                mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(
                    orgId, repId));

            // Missing means some filtered id is absent from the found set; when the filter leaves
            // no ids, IsSupersetOf of an empty list is true and the method returns false.
            return !existing.IsSupersetOf(revIds);
        }

        List<long> IBlobQuery.GetRevisionIdsWithData(
            uint orgId, RepId repId, ICollection<long> revIdsToCheck)
        {
            if (revIdsToCheck.Count == 0)
            {
                return new List<long>(0);
            }

            // The input is copied into a list for the lookup; the returned order follows the hash
            // set's enumeration, not the order of revIdsToCheck.
            return new List<long>(GetExistingRevisions(
                orgId,
                repId,
                new List<long>(revIdsToCheck),
                mWriteCachePath,
                mReadCache.BasePath,
                mExistOnCloud,
                mGetBlobReferenceCache.GetRepositoryCache(
                    orgId, repId),
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(
                    orgId, repId),
                mGetWorkspaceGitLfsRevisionsCache.GetRepositoryCache(
                    orgId, repId)));
        }

        IList<ObjectDataInfo> IBlobQuery.GetDataForObjects(
            uint orgId,
            RepId repId,
            IList<DataRequest> requests,
            SEID user)
        {
            if (requests.Count == 0)
            {
                return new List<ObjectDataInfo>(0);
            }

            // Hydration runs before the read-cache requests are built and is skipped when no
            // hydrator was supplied.
            mHydrateWorkspaceGitLfs?.Hydrate(orgId, repId, requests, user);
            // Each request keeps its own object id next to the id whose data is actually read, as
            // built by BuildReadCacheRequests.
            List<ReadDataObjIdPlusSegment> readCacheRequests =
                BuildReadCacheRequests(requests, mGetBlobReferenceCache.GetRepositoryCache(
                    orgId, repId));
            // Capacity matches the request count because each request adds one entry: decoded data
            // or a null placeholder.
            SaveObjectDataInfosResult result = new SaveObjectDataInfosResult(
                requests.Count);

            mReadCache.ReadData(
                OrganizationFolder.Get(orgId),
                repId,
                readCacheRequests,
                mDownloadFromServer,
                result,
                user);

            return result.GetDataForObjects();
        }

        void IBlobQuery.ReadDataForObjects(
            uint orgId,
            RepId repId,
            IList<DataRequest> requests,
            DataPacketBuilder packetBuilder,
            SEID user)
        {
            if (requests.Count == 0)
            {
                return;
            }

            mHydrateWorkspaceGitLfs?.Hydrate(orgId, repId, requests, user);
            List<ReadDataObjIdPlusSegment> readCacheRequests =
                BuildReadCacheRequests(requests, mGetBlobReferenceCache.GetRepositoryCache(
                    orgId, repId));
            // Unlike GetDataForObjects, results are written into the caller's packet builder, so
            // nothing is returned.
            Proxy.ISaveResult result = new ProxySavePackageResult(
                packetBuilder);

            mReadCache.ReadData(
                OrganizationFolder.Get(orgId),
                repId,
                readCacheRequests,
                mDownloadFromServer,
                result,
                user);
        }

        /// <summary>
        /// Searches layers from cheapest to most remote and passes only still-unfound ids to each
        /// next layer. Every return path calls AdaptResult with the replacement map and the
        /// original revIds, so any new early return must do the same.
        /// </summary>
        static HashSet<long> GetExistingRevisions(
            uint orgId,
            RepId repId,
            List<long> revIds,
            string writeCachePath,
            string readCachePath,
            IExistOnCloud existOnCloud,
            ThreadSafeCache<int, int> blobReferenceCache,
            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
            WorkspaceGitLfsRevisionsCache.RepositoryIndex workspaceGitLfsCache)
        {
            HashSet<long> result = new HashSet<long>();

            (List<long> requestsToCheck, Dictionary<long, long> idReplacements) =
                ExistingFileReferences<long>.ResolveFileReferences(
                    revIds,
                    blobReferenceCache,
                    ToLookupKey,
                    ApplyLookupResult);

            // UVCS and Git LFS are both checked against the same list, and their combined hits are
            // pruned in one step afterwards.
            result.UnionWith(GetExistingRevisionsOnUvcs(
                requestsToCheck, workspaceUvcsCache));
            result.UnionWith(GetExistingRevisionsOnGitLfs(
                requestsToCheck, workspaceGitLfsCache));
            requestsToCheck = GetPendingRevIdsToCheck(
                requestsToCheck, result);

            string organizationFolder = OrganizationFolder.Get(orgId);
            string writeCacheRepPath = CacheRepositoryPath.Get(
                organizationFolder, repId, writeCachePath);

            // Example: of five ids, if two are in UVCS and two in the write cache, only one
            // reaches the read cache, and if it is found there the cloud is never asked.
            HashSet<long> existingInWriteCache = ExistOnCache.GetExistingRevisions(
                writeCacheRepPath, requestsToCheck);
            result.UnionWith(existingInWriteCache);
            requestsToCheck = GetPendingRevIdsToCheck(requestsToCheck, existingInWriteCache);

            // Returns early so the read cache path is not built and no cloud request is made when
            // everything was found locally.
            if (requestsToCheck.Count == 0)
            {
                ExistingFileReferences<long>.AdaptResult(
                    idReplacements, result, revIds);
                return result;
            }

            string readCacheRepPath = CacheRepositoryPath.Get(
                organizationFolder, repId, readCachePath);

            HashSet<long> existingInReadCache = ExistOnCache.GetExistingRevisions(
                readCacheRepPath, requestsToCheck);
            result.UnionWith(existingInReadCache);
            requestsToCheck = GetPendingRevIdsToCheck(requestsToCheck, existingInReadCache);

            if (requestsToCheck.Count == 0)
            {
                ExistingFileReferences<long>.AdaptResult(idReplacements, result, revIds);
                return result;
            }

            // Cloud hits are added without pruning because no later layer follows.
            result.UnionWith(existOnCloud.GetExistingRevisions(
                orgId, repId, requestsToCheck));
            ExistingFileReferences<long>.AdaptResult(
                idReplacements, result, revIds);
            return result;
        }

        /// <summary>
        /// Cast to the int key type of the blob reference cache.
        /// </summary>
        static int ToLookupKey(long revId)
        {
            return (int)revId;
        }

        /// <summary>
        /// The revision id is discarded and replaced by the id it references.
        /// </summary>
        static long ApplyLookupResult(int referenceId, long revId)
        {
            return referenceId;
        }

        static HashSet<long> GetExistingRevisionsOnUvcs(
            List<long> revIds,
            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache)
        {
            HashSet<long> existing = new HashSet<long>();

            // A null or empty mapping returns an empty set without iterating the ids.
            if (workspaceUvcsCache == null || workspaceUvcsCache.IsEmpty())
            {
                return existing;
            }

            foreach (long revId in revIds)
            {
                if (workspaceUvcsCache.Contains((int)revId))
                {
                    existing.Add(revId);
                }
            }

            return existing;
        }

        static HashSet<long> GetExistingRevisionsOnGitLfs(
            List<long> revIds,
            WorkspaceGitLfsRevisionsCache.RepositoryIndex workspaceGitLfsRevisionsCache)
        {
            // Same shortcut as the UVCS check; otherwise IntersectWith returns the found ids.
            if (workspaceGitLfsRevisionsCache == null || workspaceGitLfsRevisionsCache.IsEmpty())
            {
                return new HashSet<long>(0);
            }

            return workspaceGitLfsRevisionsCache.IntersectWith(revIds);
        }

        static List<long> GetPendingRevIdsToCheck(
            List<long> revIds,
            HashSet<long> existing)
        {
            // Returns the same list instance when nothing was found, so callers must not assume a
            // copy.
            if (existing.Count == 0)
            {
                return revIds;
            }

            // Capacity is revIds.Count minus existing.Count, so existing must not hold more
            // entries than revIds or the List constructor throws on a negative capacity.
            List<long> pending = new List<long>(
                revIds.Count - existing.Count);

            foreach (long revId in revIds)
            {
                if (!existing.Contains(revId))
                {
                    pending.Add(revId);
                }
            }

            return pending;
        }

        /// <summary>
        /// Builds one read request per data request, keeping the requested id, the id to read and
        /// the segment; for example, if the reference cache maps 42 to 17, the request carries 42
        /// as its id but reads the data of 17.
        /// </summary>
        static List<ReadDataObjIdPlusSegment> BuildReadCacheRequests(
            IList<DataRequest> requests,
            ThreadSafeCache<int, int> blobReferenceCache)
        {
            List<ReadDataObjIdPlusSegment> result =
                new List<ReadDataObjIdPlusSegment>(requests.Count);

            foreach (DataRequest request in requests)
            {
                long objIdToRead = request.objId;

                // A null reference cache leaves every request reading its own id.
                if (blobReferenceCache != null &&
                    blobReferenceCache.TryGet((int)request.objId, out int referenceObjId))
                {
                    objIdToRead = referenceObjId;
                }

                result.Add(new ReadDataObjIdPlusSegment(
                    request.objId, objIdToRead, request.segment));
            }

            return result;
        }

        /// <summary>
        /// Read cache miss handler that fills the read cache in stages, each stage receiving only
        /// the requests the previous one returned no data for.
        /// </summary>
        class DownloadDataFromServer
            : Proxy.IDownloadDataFromServer
        {
            internal DownloadDataFromServer(
                string writeCachePath,
                IDownloadFromCloud downloadFromCloud,
                DownloadFromUvcs downloadFromUvcs)
            {
                mWriteCachePath = writeCachePath;
                mDownloadFromCloud = downloadFromCloud;
                mDownloadFromUvcs = downloadFromUvcs;
            }

            Proxy.DownloadResult Proxy.IDownloadDataFromServer.DownloadAndCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string readCacheRepPath,
                ProxyLeastRecentlyUsed readCacheLru,
                SEID user)
            {
                // The server argument is an organization folder name, since it is parsed back into
                // an organization id below, so the write cache path is built from the same folder
                // name the existence checks use.
                string writeCacheRepPath = CacheRepositoryPath.Get(
                    server, repId, mWriteCachePath);

                Proxy.DownloadResult downloadResult = CopyFromWriteCache.Copy(
                    server,
                    repId,
                    requests,
                    writeCacheRepPath,
                    readCacheRepPath,
                    readCacheLru);

                // If the write cache supplies everything, no UVCS or cloud request is made.
                if (downloadResult.RequestsThatReturnedNoData.Count == 0)
                {
                    return downloadResult;
                }

                requests = downloadResult.RequestsThatReturnedNoData;
                // Sizes from all stages are summed into the returned result; for example, 3 MB
                // copied from the write cache, 2 MB from UVCS and 1 MB from the cloud report 6 MB.
                long size = downloadResult.Size;
                uint orgId = OrganizationFolder.Parse(server);

                // The UVCS stage runs only when a UVCS downloader was supplied; otherwise the
                // remaining requests go straight to the cloud.
                if (mDownloadFromUvcs != null)
                {
                    Proxy.DownloadResult uvcsResult = mDownloadFromUvcs.Download(
                        server,
                        orgId,
                        repId,
                        requests,
                        readCacheRepPath,
                        readCacheLru,
                        user);

                    if (uvcsResult.RequestsThatReturnedNoData.Count == 0)
                    {
                        uvcsResult.Size += size;
                        return uvcsResult;
                    }

                    requests = uvcsResult.RequestsThatReturnedNoData;
                    size += uvcsResult.Size;
                }

                // The cloud stage always runs for whatever remains and is cancelled after five
                // minutes; the token source is disposed once the download returns.
                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
                {
                    cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(5));

                    Proxy.DownloadResult downloadFromCloudResult =
                        DownloadFromCloud(
                            orgId,
                            repId,
                            requests,
                            readCacheRepPath,
                            readCacheLru,
                            mDownloadFromCloud,
                            cancellationTokenSource.Token);

                    downloadFromCloudResult.Size += size;

                    return downloadFromCloudResult;
                }
            }

            static Proxy.DownloadResult DownloadFromCloud(
                uint orgId,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string readCacheRepPath,
                ProxyLeastRecentlyUsed readCacheLru,
                IDownloadFromCloud downloadFromCloud,
                CancellationToken cancellationToken)
            {
                // Elapsed milliseconds come from the difference of two TickCount readings.
                int startTime = Environment.TickCount;

                Proxy.DownloadResult result = downloadFromCloud.Download(
                    orgId,
                    repId,
                    requests,
                    readCacheRepPath,
                    readCacheLru,
                    cancellationToken);

                // Logs size in MB with two decimals and the number of requests sent, not the
                // number that returned data.
                mLog.InfoFormat("Cloud storage download: {0:f2} MB. {1} chunks. {2} ms",
                    result.Size / (1024f * 1024f),
                    requests.Count,
                    (Environment.TickCount - startTime));

                return result;
            }

            readonly string mWriteCachePath;
            readonly IDownloadFromCloud mDownloadFromCloud;
            readonly DownloadFromUvcs mDownloadFromUvcs;

            static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        }

        /// <summary>
        /// Collects read results into a list of ObjectDataInfo instead of a packet, for
        /// GetDataForObjects.
        /// </summary>
        class SaveObjectDataInfosResult
            : Proxy.ISaveResult
        {
            internal SaveObjectDataInfosResult(int count)
            {
                mObjectDataInfos =
                    new List<ObjectDataInfo>(count);
            }

            internal List<ObjectDataInfo> GetDataForObjects()
            {
                return mObjectDataInfos;
            }

            void Proxy.ISaveResult.SaveBlob(
                long objId, byte[] data, int dataSize, bool bUpdateObjId)
            {
                // Size counts the raw packet bytes received, not the size of the decoded file
                // data.
                mSize += dataSize;
                using (MemoryStream input =
                       new MemoryStream(data, 0, dataSize, false))
                {
                    using (BinaryReader reader =
                           new BinaryReader(input))
                    {
                        // Each blob is a serialized packet whose header gives the compression and
                        // last-segment flag; archived data is reported as external, anything else
                        // as plain data.
                        PacketFileReader.FileData fileData =
                            PacketFileReader.ReadFileData(reader);
                        mObjectDataInfos.Add(new ObjectDataInfo
                        {
                            Id = objId,
                            CompressionType =
                                (EnumCompressionType)(fileData.compression),
                            bLastSegment = fileData.bLastSegment,
                            mData = fileData.Data,
                            DataType = fileData.IsArchivedData() ?
                                EnumDataType.enExternal : EnumDataType.enData
                        });
                    }
                }
            }

            void Proxy.ISaveResult.SaveMissingBlob(long objId, ulong segment)
            {
                // A null keeps one entry per request, so callers can see which requests had no
                // data.
                mObjectDataInfos.Add(null);
            }

            bool Proxy.ISaveResult.IsEmpty()
            {
                // Null placeholders count, so a result that holds only missing blobs is not empty.
                return mObjectDataInfos.Count == 0;
            }

            long Proxy.ISaveResult.GetResultSizeInBytes()
            {
                return mSize;
            }

            void Proxy.ISaveResult.ResetResult()
            {
                // List and size are reset together so the result can be reused.
                mObjectDataInfos.Clear();
                mSize = 0;
            }

            readonly List<ObjectDataInfo> mObjectDataInfos;
            long mSize;
        }

        /// <summary>
        /// Read cache proxy that runs reads and calls mDownloadFromServer on misses; its BasePath
        /// is the read cache root used by the existence checks.
        /// </summary>
        readonly Proxy mReadCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly GetBlobReferenceCache mGetBlobReferenceCache;
        readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
        readonly GetWorkspaceGitLfsRevisionsCache mGetWorkspaceGitLfsRevisionsCache;
        readonly IExistOnCloud mExistOnCloud;
        readonly string mWriteCachePath;
        /// <summary>
        /// Built once in the constructor and shared by all reads of this instance.
        /// </summary>
        readonly DownloadDataFromServer mDownloadFromServer;
        /// <summary>
        /// May be null, in which case reads skip Git LFS hydration.
        /// </summary>
        readonly HydrateWorkspaceGitLfsRevisions mHydrateWorkspaceGitLfs;
    }
}
