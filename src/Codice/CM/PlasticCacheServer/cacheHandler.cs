/*
 * Serves cached object data for the proxy. GetObjectsData rejects servers without a suitable
 * license, turns the requested revision ids and segments into read requests, and hands them to
 * Proxy.ReadData together with the downloader defined below and a packet builder. The downloader
 * fetches segments from the origin server through its ItemHandler, stores each returned entry with
 * CacheFile, and records it in the least-recently-used index it is given. License answers are
 * cached per server string in the handler's LicensedServers instance. An empty packet, or one left
 * over after an exception, is released here rather than returned.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using Codice.LogWrapper;
using PlasticPipe;
using System.IO;
using System.Linq;

namespace Codice.CM.PlasticCacheServer
{
    public class CacheHandler : ICacheHandler
    {
        internal CacheHandler(
            string dataPath,
            ProxyLeastRecentlyUsed lru,
            AutoCleanCacheContent autoCleanCache
            )
        {
            mProxy = Proxy.Build(dataPath, lru, autoCleanCache);
        }

        DataPacket ICacheHandler.GetObjectsData(
            string server,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments)
        {
            // An empty server name gives null, the same result as a request that produced no data.
            if (string.IsNullOrEmpty(server))
                return null;

            if (!mLicensedServers.IsLicensedServer(server))
            {
                string errorMessage = string.Format(
                    "Server {0} can't be connected by a Proxy because it doesn't have an Enterprise Edition license",
                    server);
                mLog.Error(errorMessage);
                throw new Exception(errorMessage);
            }

            List<ReadDataObjIdPlusSegment> request = BuildRequests(
                revIds,
                segments);

            DataPacketBuilder builder = new DataPacketBuilder();

            try
            {
                Proxy.ISaveResult saveResult = new ProxySavePackageResult(builder);

                mProxy.ReadData(
                    server,
                    repId,
                    request,
                    mDownloadDataFromServer,
                    saveResult,
                    CmCallContext.Current.GetUser());

                builder.GetWriter().EndWrite();

                // An empty packet is released and reported as null, so only packets carrying data
                // leave this method and their buffers are the caller's to release.
                if (builder.GetWriter().IsEmpty())
                {
                    builder.Packet.ReleaseBuffer();
                    return null;
                }

                return builder.Packet;
            }
            catch
            {
                // Any failure while reading or building releases the packet buffer before
                // rethrowing.
                builder.Packet.ReleaseBuffer();
                throw;
            }
        }

        /// <summary>
        /// Cloud servers are accepted without a lookup. For any other server, the first call asks
        /// its InfoHandler for license data and caches true unless it is a team edition. Missing
        /// license data is cached as false, but a null InfoHandler or an exception returns false
        /// without caching, so that server is asked again on the next call. The lock is held across
        /// the remote call, so first lookups of different servers run one at a time.
        /// </summary>
        class LicensedServers
        {
            internal bool IsLicensedServer(string server)
            {
                if (ServiceLocator.GetBuildPlasticServer().FromString(server).IsCloud)
                    return true;

                lock (mLock)
                {
                    if (mLicensedServers.ContainsKey(server))
                        return mLicensedServers[server];

                    try
                    {
                        IInfoHandler serverInfo = ServiceLocator
                            .GetServiceLocallyOrRemotely<IInfoHandler>(server, "InfoHandler", null);

                        if (serverInfo == null)
                            return false;

                        LicenseData licenseData = serverInfo.GetLicenseData();

                        if (licenseData == null)
                        {
                            mLog.DebugFormat(
                                "\tServer [{0}] didn't return a valid license info." +
                                "Data from that server won't be cached.",
                                server);
                            mLicensedServers[server] = false;
                            return false;
                        }

                        mLicensedServers[server] = !IsLimitedLicense(licenseData);
                        return mLicensedServers[server];
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "\tAn error occurred trying to retrieve the license type of server [{0}] : {1}",
                            server, ex.Message
                        );
                        return false;
                    }
                }
            }

            static bool IsLimitedLicense(LicenseData licData)
            {
                return LicenseEditionTypes.IsTeamEdition(licData);
            }

            object mLock = new object();
            Dictionary<string, bool> mLicensedServers = new Dictionary<string, bool>();
        }

        class DownloadDataFromServer : Proxy.IDownloadDataFromServer
        {
            /// <summary>
            /// Returns an empty result for an empty request or when the server sends nothing.
            /// Otherwise the result carries the packet size and the requests that no entry in the
            /// packet answered. For requests (5,0) and (9,0) with a packet holding only 5-0,
            /// RequestsThatReturnedNoData is [(9,0)].
            /// </summary>
            Proxy.DownloadResult Proxy.IDownloadDataFromServer.DownloadAndCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> request,
                string repoDataPath,
                ProxyLeastRecentlyUsed lru,
                SEID user)
            {
                if (request.Count == 0)
                    return new Proxy.DownloadResult();

                FromRequest(
                    request,
                    out long[] revIds,
                    out ulong[] segments,
                    out EnumDataType[] types);

                LogServerRequests(server, repId, request);

                PlasticServer plasticServer = ServiceLocator.GetBuildPlasticServer()
                    .FromString(server);

                CloudOrganizationRegion cloudRegion = null;

                // For cloud servers the organization's region must resolve for the calling user,
                // or a CmException is thrown before anything is downloaded.
                if (plasticServer.IsCloud &&
                    !ServiceLocator.TryGetOrganizationRegion(
                        plasticServer, user, out cloudRegion, out string message))
                {
                    throw new CmException(
                        "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                        plasticServer.Organization, message);
                }

                DataPacket packet = DownloadFromServer(
                    server, repId, revIds, segments, types);

                if (packet == null)
                {
                    mLog.Debug("\tNo data was returned by server.");
                    return new Proxy.DownloadResult();
                }

                packet.DisableFailOnNotDecryptedData();

                try
                {
                    List<DataObjIdPlusSegment> downloadedRequests =
                        WritePacketToCache(server, repId, packet, repoDataPath, lru);

                    // Contains uses DataObjIdPlusSegment's equality and scans the downloaded list
                    // once per request.
                    return new Proxy.DownloadResult()
                    {
                        Size = packet.GetSize(),
                        RequestsThatReturnedNoData = request.Where(
                            req => !downloadedRequests.Contains(req)).ToList()
                    };
                }
                finally
                {
                    // The packet is released even when writing to the cache fails, while the
                    // entries written before the failure stay on disk and in the index.
                    packet?.ReleaseBuffer();
                }
            }

            static DataPacket DownloadFromServer(
                string server,
                RepId repId,
                long[] revIds,
                ulong[] segments,
                EnumDataType[] types)
            {
                IItemHandler itemHandler = ServiceLocator.GetServiceLocallyOrRemotely
                    <IItemHandler>(server, "ItemHandler", null);

                return itemHandler.GetObjectsData(repId, revIds, types, segments);
            }

            /// <summary>
            /// Splits the request into parallel arrays by index, and every entry is requested as
            /// EnumDataType.enData.
            /// </summary>
            static void FromRequest(
                List<DataObjIdPlusSegment> request,
                out long[] revIds,
                out ulong[] segments,
                out EnumDataType[] types)
            {
                revIds = new long[request.Count];
                types = new EnumDataType[request.Count];
                segments = new ulong[request.Count];

                for (int i = 0; i < request.Count; i++)
                {
                    revIds[i] = request[i].ObjId;
                    types[i] = EnumDataType.enData;
                    segments[i] = request[i].Segment;
                }
            }

            static void LogServerRequests(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> request)
            {
                foreach (DataObjIdPlusSegment req in request)
                {
                    mLog.DebugFormat("\t\trevid:{0}-{1}@{2}@{3} downloading",
                        req.ObjId, req.Segment, repId, server);
                }
            }

            static List<DataObjIdPlusSegment> WritePacketToCache(
                string server,
                RepId repId,
                DataPacket packet,
                string repoDataPath,
                ProxyLeastRecentlyUsed lru)
            {
                List<DataObjIdPlusSegment> downloadedRequests = new List<DataObjIdPlusSegment>();
                int start = Environment.TickCount;

                // Only the repository folder is created here; CacheRevisionPath creates each
                // revision folder as entries are written.
                if (!Directory.Exists(repoDataPath))
                    Directory.CreateDirectory(repoDataPath);

                PacketFileReader reader = packet.GetReader();

                try
                {
                    int count = 0;
                    while (!reader.Eof())
                    {
                        PacketFileReader.FileData fileData = reader.ReadFileData();

                        // Each entry is written to disk before lru.Use records it, so the index
                        // lists only entries whose write succeeded. A write exception stops the
                        // loop and propagates out of DownloadAndCache.
                        CacheFile.Write(
                            repoDataPath,
                            fileData.objId,
                            fileData.compression,
                            fileData.segment,
                            fileData.bLastSegment,
                            fileData.Data,
                            fileData.Data.Length);

                        // Recorded with the current UTC time and the payload length, so later
                        // cache decisions see this entry as just used.
                        lru.Use(
                            server,
                            repId,
                            fileData.objId,
                            (long)fileData.segment,
                            DateTime.UtcNow,
                            fileData.Data.Length);

                        downloadedRequests.Add(new DataObjIdPlusSegment(
                            fileData.objId, fileData.segment));

                        count++;
                    }

                    mLog.DebugFormat("\t\tWritten {0} objects to disk {1} ms. {2:f2} Mb",
                        count,
                        Environment.TickCount - start,
                        packet.GetSize() / 1024f / 1024f);

                    return downloadedRequests;
                }
                finally
                {
                    // The reader is closed on every path, including a failed write.
                    reader.CloseRead();
                }
            }
        }

        /// <summary>
        /// Pairs revIds and segments by index, so segments needs at least as many entries as revIds
        /// or an IndexOutOfRangeException is thrown.
        /// </summary>
        static List<ReadDataObjIdPlusSegment> BuildRequests(
            long[] revIds,
            ulong[] segments)
        {
            List<ReadDataObjIdPlusSegment> result = new List<ReadDataObjIdPlusSegment>(
                revIds.Length);

            for (int i = 0; i < revIds.Length; i++)
            {
                result.Add(new ReadDataObjIdPlusSegment(revIds[i], revIds[i], segments[i]));
            }

            return result;
        }

        readonly Proxy mProxy;

        /// <summary>
        /// A single instance per handler, so its license cache is shared by every call through this
        /// handler and guarded by its own lock.
        /// </summary>
        readonly LicensedServers mLicensedServers = new LicensedServers();
        readonly Proxy.IDownloadDataFromServer mDownloadDataFromServer =
            new DownloadDataFromServer();

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
