/*
 * Requested data segments are looked up in a per-repository cache that maps object ids to UvcsBlob
 * entries. Hits are grouped by the blob's RepIdSpec, and each group is downloaded from that server
 * and repository with DownloadFromOtherRepository.DownloadForProxy. The sizes are summed into the
 * result, and misses are returned in RequestsThatReturnedNoData.
 */
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.Serializers.Workspaces;
using UvcsConnection = DatalayerFs.Serializers.Workspaces.UvcsConnection;

using Codice.CM.Common;
using Codice.CM.Data;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.Utils;

namespace DatalayerFs.Cloud
{
    internal class DownloadFromUvcs
    {
        internal DownloadFromUvcs(GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache)
        {
            mGetWorkspaceUvcsBlobMappingCache = getWorkspaceUvcsBlobMappingCache;
        }

        internal DownloadResult Download(
            string localOrgFolder,
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            Codice.CM.PlasticCacheServer.ProxyLeastRecentlyUsed readCachelru,
            SEID user)
        {
            DownloadResult result = new DownloadResult();

            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache =
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId);
            // When there is no cache or it is empty, every request counts as returning no data,
            // and the caller's list object itself is placed in the result.
            if (workspaceUvcsCache == null ||
                workspaceUvcsCache.IsEmpty())
            {
                result.RequestsThatReturnedNoData = requests;
                return result;
            }

            Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>> uvcsDataRequests =
                GetUvcsDataRequests(requests, workspaceUvcsCache, result.RequestsThatReturnedNoData);

            // If every request missed the cache, nothing is downloaded and Size keeps its initial
            // value.
            if (uvcsDataRequests.Count == 0)
                return result;

            foreach (KeyValuePair<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>> kvp in uvcsDataRequests)
            {
                // Sizes add up across groups. An exception in one group propagates and leaves
                // earlier groups already downloaded.
                result.Size += DownloadFromOtherRepository.DownloadForProxy(
                    localOrgFolder,
                    orgId,
                    repId,
                    kvp.Key.Server,
                    kvp.Key.RepId,
                    kvp.Value,
                    readCacheRepoPath,
                    readCachelru,
                    user);
            }

            return result;
        }

        /// <summary>
        /// The cache is keyed by ObjId cast to int. Each hit becomes a Request carrying the local
        /// ObjId, the blob's Id in the other repository and the segment. For three requests where
        /// two map to blobs with the same RepIdSpec and one misses, the result has one key with two
        /// Requests and the miss is added to requestsThatReturnedNoData.
        /// </summary>
        private static Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>>
            GetUvcsDataRequests(
                List<DataObjIdPlusSegment> requests,
                ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
                List<DataObjIdPlusSegment> requestsThatReturnedNoData)
        {
            Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>> result =
                new Dictionary<UvcsConnection.RepIdSpecRow, List<DownloadFromOtherRepository.Request>>();

            foreach (var requestedBlob in requests)
            {
                UvcsBlob blob;
                if (!workspaceUvcsCache.TryGet((int)requestedBlob.ObjId, out blob))
                {
                    requestsThatReturnedNoData.Add(requestedBlob);
                    continue;
                }

                List<DownloadFromOtherRepository.Request> repRequests;
                if (!result.TryGetValue(blob.RepIdSpec, out repRequests))
                {
                    repRequests = new List<DownloadFromOtherRepository.Request>();
                    result.Add(blob.RepIdSpec, repRequests);
                }

                repRequests.Add(new DownloadFromOtherRepository.Request(
                    requestedBlob.ObjId,
                    blob.Id,
                    requestedBlob.Segment));
            }

            return result;
        }

        readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
    }
}
