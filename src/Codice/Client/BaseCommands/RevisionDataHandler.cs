/*
 * Fetches revision content as DataPackets and records timing and size in StatTimer. Unless the
 * cache server is disabled, it first tries that server and falls back to the packet downloader
 * when no name is configured, the cache returns null or the call throws. A single revision is
 * fetched by segment; a batch uses segment 0 for every revision. Cache handlers live in a static
 * CacheDictionary that is created on first use and keyed by the authoritative server. An exception
 * on the cache path logs a warning, calls DisableCacheServer and resets the call context to the
 * default user.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Download;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class RevisionDataHandler
    {
        /// <summary>
        /// Goes straight to the item handler, with no cache lookup and no statistics.
        /// </summary>
        public static ChildItem[] GetDirectoryRevisionData(
            IItemHandler itemHandler,
            RepId repId,
            long revId)
        {
            return itemHandler.GetRevisionChildren(repId, revId);
        }

        internal static DataPacket GetRevisionData(
            string server,
            RepId repId,
            long revId,
            ulong segment,
            StandardDataPacketDownloader packetDownloader)
        {
            int iStartTime = Environment.TickCount;

            DataPacket dataPacket = GetFileData(
                server, repId, revId, segment, packetDownloader);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGetObjectData, iStartTime);

            // The elapsed time is already recorded above even when no packet came back; only the
            // size is skipped.
            if (dataPacket == null)
                return null;

            StatTimer.AddAmount(
                StatTimer.KnownAmounts.DownloadedDataSize, (int)dataPacket.GetSize());

            return dataPacket;
        }

        internal static DataPacket GetRevisionsData(
            string server,
            RepId repId,
            long[] revIds,
            StandardDataPacketDownloader packetDownloader)
        {
            int startTime = StatTimer.GetTime();

            DataPacket result = GetFilesData(
                server, repId, revIds, packetDownloader);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerGetObjectsData, startTime);

            return result;
        }

        static DataPacket GetFileData(
            string server,
            RepId repId,
            long revId,
            ulong segment,
            StandardDataPacketDownloader packetDownloader)
        {
            // When the cache server is disabled in the config, the code goes straight to the
            // downloader and never creates the cache dictionary.
            if (ClientConfig.Get().IsCacheServerDisabled())
                return packetDownloader.GetSegmentData(revId, segment);

            string cacheServer = ClientConfig.Get().GetCacheServer();
            // The cache API works on arrays, so the single revision and segment are wrapped in
            // one-element arrays.
            long[] revIds = new long[1] { revId };
            ulong[] segments = new ulong[1] { segment };

            DataPacket packet;
            if (TryGetFilesDataFromCachedServer(
                server, repId, revIds, segments, cacheServer,
                packetDownloader, out packet))
            {
                // Packets from the cache get the downloader's decryptor attached; packets from the
                // downloader are returned as they come.
                packet.SetCryptoInfo(packetDownloader.GetDecryptor(), null);
                return packet;
            }

            return packetDownloader.GetSegmentData(revId, segment);
        }

        static DataPacket GetFilesData(
            string server,
            RepId repId,
            long[] revIds,
            StandardDataPacketDownloader packetDownloader)
        {
            if (ClientConfig.Get().IsCacheServerDisabled())
                return packetDownloader.GetSmallFilesData(revIds);

            string cacheServer = ClientConfig.Get().GetCacheServer();
            // One segment number per revision, all 0, so every entry in the batch asks for segment
            // 0.
            ulong[] segments = ArrayBuilder.BuildArray(revIds.Length, 0UL);

            DataPacket packet;
            if (TryGetFilesDataFromCachedServer(
                server, repId, revIds, segments, cacheServer,
                packetDownloader, out packet))
            {
                packet.SetCryptoInfo(packetDownloader.GetDecryptor(), null);
                return packet;
            }

            return packetDownloader.GetSmallFilesData(revIds);
        }

        static bool TryGetFilesDataFromCachedServer(
            string server,
            RepId repId,
            long[] revIds,
            ulong[] segments,
            string cacheServer,
            StandardDataPacketDownloader packetDownloader,
            out DataPacket packet)
        {
            // An empty or null cache server name counts as no cache; this returns before the
            // dictionary is created.
            if (string.IsNullOrEmpty(cacheServer))
            {
                packet = null;
                return false;
            }

            // The dictionary is created only on the first call, so the cache server name used then
            // holds for the life of the process.
            InitializeCacheDictionary(cacheServer);
            try
            {
                ICacheHandler cacheHandler = mCacheDictionary.GetCacheServer(server);

                // One enData type per revision, matching the lengths of revIds and segments.
                EnumDataType[] types = ArrayBuilder.BuildArray(
                    revIds.Length, EnumDataType.enData);

                packet = cacheHandler.GetObjectsData(
                    server, repId, revIds, types, segments);

                if (packet != null)
                    return true;

                // A null packet is logged only at debug level and does not disable the cache, so
                // the next call tries the cache again.
                mLog.DebugFormat(
                    "The Proxy Server didn't return a valid DataPacket. " +
                    "Check your license type. You need an Enterprise Edition " +
                    "to use a Proxy Server.");

                return false;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "There was an error accessing the cache server {0}. {1}",
                    cacheServer, ex.Message);
                mLog.WarnFormat(
                    "Disabling cache server {0}.", cacheServer);
                // After the failure, DisableCacheServer is called and the call context is reset to
                // the default user, then control falls through to the return false below.
                ClientConfig.Get().DisableCacheServer();

                CmConnection.Get().InitCallContextWithDefaultUser();
            }

            packet = null;
            return false;
        }

        static void InitializeCacheDictionary(string cacheServer)
        {
            lock (mCacheHandlerLock)
            {
                if (mCacheDictionary != null)
                    return;

                mCacheDictionary = new CacheDictionary(cacheServer);
            }
        }

        static CacheDictionary mCacheDictionary;

        /// <summary>
        /// Maps each authoritative server name to the cache handler used to reach it through the
        /// one cache server.
        /// </summary>
        class CacheDictionary
        {
            internal CacheDictionary(
                string cacheServer)
            {
                mCacheServer = cacheServer;
                mCache = new Dictionary<string, ICacheHandler>();
            }

            /// <summary>
            /// A handler is created on the first request for a server and reused afterwards. The
            /// lock lets concurrent first requests share one handler instead of creating two.
            /// </summary>
            internal ICacheHandler GetCacheServer(string authServer)
            {
                lock (mLock)
                {
                    if (mCache.TryGetValue(authServer, out ICacheHandler cacheHandler))
                        return cacheHandler;

                    cacheHandler = CmConnection.Get().GetCacheHandler(mCacheServer, authServer);
                    mCache[authServer] = cacheHandler;
                    return cacheHandler;
                }
            }

            internal object mLock = new object();

            string mCacheServer;
            Dictionary<string, ICacheHandler> mCache;
        }

        static readonly ILog mLog = LogManager.GetLogger("RevisionDataHandler");
        /// <summary>
        /// Guards the lazy creation of mCacheDictionary.
        /// </summary>
        static object mCacheHandlerLock = new object();
    }
}
