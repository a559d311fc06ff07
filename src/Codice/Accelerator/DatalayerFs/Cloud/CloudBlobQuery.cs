/*
 * Serves value data for an organization's namespace by turning value ids and segments into read
 * requests against a read-cache proxy, and writes the results into the caller's packet builder.
 * The proxy is given a downloader as its fallback. That downloader first copies what it can from a
 * local write cache, and goes to cloud storage only for the requests still left without data. Each
 * cloud download has a five-minute limit and is logged with size, chunk count and elapsed time.
 * The reported size adds both sources together. The query and its downloader share the same
 * write-cache root path.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

using Codice.Accelerator.Data;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;

using IBlobQuery = Codice.Accelerator.Data.IBlobQuery;

namespace Codice.Accelerator.DatalayerFs.Cloud
{
    internal class CloudBlobQuery : IBlobQuery
    {
        internal CloudBlobQuery(
            Proxy readCache,
            global::DatalayerFs.Cloud.IDownloadFromCloud downloadFromCloud,
            string writeCachePath)
        {
            mWriteCachePath = writeCachePath;
            mReadCache = readCache;
            mDownloadFromServer = new DownloadDataFromServer(
                mWriteCachePath,
                downloadFromCloud);
        }

        void IBlobQuery.ReadDataForValues(
            uint orgId,
            uint namespaceId,
            List<uint> ids,
            List<ulong> segments,
            DataPacketBuilder packetBuilder)
        {
            // An empty id list returns at once, so the cache is never called and the packet
            // builder is left as it was.
            if (ids.Count == 0)
                return;

            var readRequests = new List<ReadDataObjIdPlusSegment>(ids.Count);

            // Ids and segments are paired by index, so segments must hold at least ids.Count
            // entries or the indexer throws. Each id is passed as both of the first two request
            // arguments.
            for (int i = 0; i < ids.Count; i++)
                readRequests.Add(new ReadDataObjIdPlusSegment(
                    ids[i],
                    ids[i],
                    segments[i]));

            // The caller's packet builder is wrapped and passed to the proxy as its result saver.
            ProxySavePackageResult resultSaver = new ProxySavePackageResult(packetBuilder);

            // The organization is turned into a folder name, and the namespace id is reused as the
            // repository id. DownloadAndCache parses its server string back into an org id with
            // OrganizationFolder.Parse.
            mReadCache.ReadData(
                global::DatalayerFs.Cloud.OrganizationFolder.Get(orgId),
                new RepId(namespaceId),
                readRequests,
                mDownloadFromServer,
                resultSaver,
                null);
        }

        readonly Proxy mReadCache;
        readonly string mWriteCachePath;
        readonly DownloadDataFromServer mDownloadFromServer;

        /// <summary>
        /// Two-stage fetch handed to the proxy: it tries the local write cache first, then cloud
        /// storage for whatever is still missing.
        /// </summary>
        class DownloadDataFromServer : Proxy.IDownloadDataFromServer
        {
            internal DownloadDataFromServer(
                string writeCachePath,
                global::DatalayerFs.Cloud.IDownloadFromCloud downloadFromCloud)
            {
                mWriteCachePath = writeCachePath;
                mDownloadFromCloud = downloadFromCloud;
            }

            Proxy.DownloadResult Proxy.IDownloadDataFromServer.DownloadAndCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string readCacheRepPath,
                ProxyLeastRecentlyUsed readCacheLru,
                SEID user)
            {
                // The write-cache location for this server and repository is derived from the
                // configured write-cache root.
                string writeCacheRepPath = CacheRepositoryPath.Get(
                    server,
                    repId,
                    mWriteCachePath);

                Proxy.DownloadResult fromWriteCacheDownloadResult =
                    global::DatalayerFs.Cloud.CopyFromWriteCache.Copy(
                        server,
                        repId,
                        requests,
                        writeCacheRepPath,
                        readCacheRepPath,
                        readCacheLru);

                // When the write cache served every request, its result is returned as is and
                // cloud storage is never contacted.
                if (fromWriteCacheDownloadResult.RequestsThatReturnedNoData.Count == 0)
                    return fromWriteCacheDownloadResult;

                // Only requests the write cache could not serve are downloaded. The bytes already
                // copied are kept so they can be added to the final total.
                requests = fromWriteCacheDownloadResult.RequestsThatReturnedNoData;
                long sizeFromWriteCache = fromWriteCacheDownloadResult.Size;

                uint orgId = global::DatalayerFs.Cloud.OrganizationFolder.Parse(server.AsSpan());

                using (CancellationTokenSource source = new CancellationTokenSource())
                {
                    // The cloud download gets a five-minute budget: the token is cancelled after
                    // that, and the source is disposed once Download returns or throws.
                    source.CancelAfter(TimeSpan.FromMinutes(5));

                    var start = Environment.TickCount;

                    Proxy.DownloadResult downloadResult = mDownloadFromCloud.Download(
                        orgId,
                        repId,
                        requests,
                        readCacheRepPath,
                        readCacheLru,
                        source.Token);
                    
                    // Size is logged in megabytes, so 3145728 bytes shows as 3.00 MB. The chunk
                    // count is the number of remaining requests, and elapsed time comes from
                    // TickCount.
                    mLog.InfoFormat("Cloud storage download: {0:f2} MB. {1} chunks. {2} ms",
                        downloadResult.Size / (1024.0f * 1024.0f), requests.Count, Environment.TickCount - start);

                    // The returned size covers both the write-cache copy and the cloud download,
                    // while RequestsThatReturnedNoData comes from the cloud result alone.
                    downloadResult.Size += sizeFromWriteCache;
                    return downloadResult;
                }
            }

            readonly string mWriteCachePath;
            readonly global::DatalayerFs.Cloud.IDownloadFromCloud mDownloadFromCloud;

            static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("datalayerfs");
        }
    }
}
