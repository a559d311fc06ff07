/*
 * Fetches revision data from another repository, either through the local item handler (same or
 * another organization on this server) or through a remote server call. Each returned segment goes
 * to one of three sinks: a result dictionary, a data packet writer or the proxy read cache. Every
 * entry point maps its requests into parallel arrays, downloads one DataPacket, and then reads it
 * file by file. As it reads, it translates each target object id back to the local one. The file
 * reader is closed before the packet buffer is released, and both steps run in finally blocks.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Replication;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe;
using PlasticPipe.Server;

using SecurityManager;
using Locator = Codice.CM.Server.Locator;

namespace DatalayerFs
{
    internal class DownloadFromOtherRepository
    {
        /// <summary>
        /// One segment to fetch. ObjectId is the id in the target repository; LocalObjectId is the
        /// id the results are reported under.
        /// </summary>
        internal struct Request
        {
            internal readonly long LocalObjectId;
            internal readonly long ObjectId;
            internal readonly ulong Segment;

            internal Request(long localObjectId, long objectId, ulong segment)
            {
                LocalObjectId = localObjectId;
                ObjectId = objectId;
                Segment = segment;
            }
        }

        /// <summary>
        /// Adds one entry to result per returned segment, keyed by the local id, the segment and
        /// enData. Each entry carries the compression, the last-segment flag and the bytes. A null
        /// packet leaves result untouched.
        /// </summary>
        internal static void DownloadForObjectInfos(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<Request> requests,
            Dictionary<DataRequest, ObjectDataInfo> result,
            SEID user)
        {
            long[] revIds;
            ulong[] segments;
            EnumDataType[] types;

            Dictionary<long, long> requestMapping =
                InitializeRequestFields(
                    requests,
                    out revIds,
                    out segments,
                    out types);

            DataPacket reader = DownloadFromServer(
                orgId,
                repId,
                targetServer,
                targetRepId,
                revIds,
                segments,
                types,
                user);

            if (reader == null)
                return;

            // Set on the packet before any data is read from it, the same as in the other two
            // entry points.
            reader.DisableFailOnNotDecryptedData();

            try
            {
                PacketFileReader fileReader = reader.GetReader();
                try
                {
                    while (!fileReader.Eof())
                    {
                        PacketFileReader.FileData fileData = fileReader.ReadFileData();
                        // If a returned id wasn't among the requests, this throws
                        // KeyNotFoundException. The finally blocks clean up and let it propagate.
                        long localObjectId = requestMapping[fileData.objId];

                        DataRequest dataRequest = new DataRequest();
                        dataRequest.objId = localObjectId;
                        dataRequest.segment = fileData.segment;
                        dataRequest.type = EnumDataType.enData;

                        ObjectDataInfo objInfo = new ObjectDataInfo();
                        objInfo.Id = localObjectId;
                        // The packet carries compression as a raw value. It is cast to
                        // EnumCompressionType here, while the other two entry points pass it
                        // through unchanged.
                        objInfo.CompressionType = (EnumCompressionType)fileData.compression;
                        objInfo.bLastSegment = fileData.bLastSegment;
                        objInfo.mData = fileData.Data;

                        result.Add(dataRequest, objInfo);
                    }
                }
                finally
                {
                    fileReader.CloseRead();
                }
            }
            finally
            {
                reader.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Performs the same download as DownloadForObjectInfos, but streams each segment into
        /// packetWriter under its local id instead of building a dictionary.
        /// </summary>
        internal static void DownloadForDataPacket(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<Request> requests,
            DataPacketWriter packetWriter,
            SEID user)
        {
            long[] revIds;
            ulong[] segments;
            EnumDataType[] types;

            Dictionary<long, long> requestMapping =
                InitializeRequestFields(
                    requests,
                    out revIds,
                    out segments,
                    out types);

            DataPacket reader = DownloadFromServer(
                orgId,
                repId,
                targetServer,
                targetRepId,
                revIds,
                segments,
                types,
                user);

            if (reader == null)
                return;

            reader.DisableFailOnNotDecryptedData();

            try
            {
                PacketFileReader fileReader = reader.GetReader();
                try
                {
                    while (!fileReader.Eof())
                    {
                        PacketFileReader.FileData fileData = fileReader.ReadFileData();
                        long localObjectId = requestMapping[fileData.objId];

                        packetWriter.WriteData(
                            localObjectId,
                            fileData.compression,
                            fileData.segment,
                            fileData.bLastSegment,
                            fileData.Data);
                    }
                }
                finally
                {
                    fileReader.CloseRead();
                }
            }
            finally
            {
                reader.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Writes each returned segment into the repository's read cache folder and records it in
        /// the LRU under orgFolder and targetRepId. It returns the total payload bytes written.
        /// Example: segments of 1000 and 500 bytes return 1500, while the LRU is told 1025 and 525
        /// because of the header length.
        /// </summary>
        internal static int DownloadForProxy(
            string orgFolder,
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<Request> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            SEID user)
        {
            long[] revIds;
            ulong[] segments;
            EnumDataType[] types;

            Dictionary<long, long> requestMapping =
                InitializeRequestFields(
                    requests,
                    out revIds,
                    out segments,
                    out types);

            int downloadedBytes = 0;

            DataPacket reader = DownloadFromServer(
                orgId,
                repId,
                targetServer,
                targetRepId,
                revIds,
                segments,
                types,
                user);

            if (reader == null)
                return downloadedBytes;

            reader.DisableFailOnNotDecryptedData();

            try
            {
                PacketFileReader fileReader = reader.GetReader();
                try
                {
                    while (!fileReader.Eof())
                    {
                        PacketFileReader.FileData fileData = fileReader.ReadFileData();
                        long localObjectId = requestMapping[fileData.objId];

                        int dataLength = fileData.Data.Length;
                        CacheFile.Write(
                            readCacheRepoPath,
                            localObjectId,
                            fileData.compression,
                            fileData.segment,
                            fileData.bLastSegment,
                            fileData.Data,
                            dataLength);
                        // The LRU entry is keyed by the target repository id together with the
                        // local object id, while the file is written under the local object id
                        // only.
                        readCachelru.Use(
                            orgFolder,
                            targetRepId,
                            localObjectId,
                            (long)fileData.segment,
                            DateTime.UtcNow,
                            dataLength + CACHE_FILE_HEADER_LEN
                            );

                        // Only payload bytes are counted, and the sum is held in an int.
                        downloadedBytes += dataLength;
                    }
                }
                finally
                {
                    fileReader.CloseRead();
                }
            }
            finally
            {
                reader.ReleaseBuffer();
            }

            return downloadedBytes;
        }

        /// <summary>
        /// Chooses the source of the data. An empty targetServer reads locally from targetRepId in
        /// the caller's organization. A server that doesn't resolve to a local organization, or
        /// whose organization is migrated, is called remotely. Otherwise the organization status is
        /// checked, login rights are checked when the organization differs, and the data is read
        /// locally.
        /// </summary>
        static DataPacket DownloadFromServer(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            long[] revIds,
            ulong[] segments,
            EnumDataType[] types,
            SEID user)
        {
            if (string.IsNullOrEmpty(targetServer))
            {
                // Passing orgId as the target org means the helper leaves the log context's
                // organization unchanged.
                return DownloadFromLocalRepositoryKeepingLogContext(orgId, repId, orgId, null,
                    targetRepId, revIds, segments, types, user);
            }

            PlasticServer parsedTargetServer = ServiceLocator.GetBuildPlasticServer().FromString(targetServer);

            if (!Locator.GetLocalOrganizationId.TryGet(parsedTargetServer, out uint targetOrgId))
            {
                return DownloadFromRemoteServer(parsedTargetServer, targetRepId, revIds, segments,
                    types, user);
            }

            // A parsed server with no organization name is read locally with target org id 0.
            if (string.IsNullOrEmpty(parsedTargetServer.Organization))
            {
                return DownloadFromLocalRepositoryKeepingLogContext(orgId, repId, 0, parsedTargetServer.Organization,
                        targetRepId, revIds, segments, types, user);
            }

            string organizationStatus = GetOrganizationStatus(targetOrgId);

            if (organizationStatus == MIGRATED_STATUS)
            {
                return DownloadFromRemoteServer(parsedTargetServer, targetRepId, revIds, segments,
                    types, user);
            }

            // A status that yields an exception stops the download here, before login is checked
            // or any data is fetched.
            CmException ex = Organizations.BuildStatusException(parsedTargetServer.Organization,
                organizationStatus);

            if (ex != null)
                throw ex;

            // Login is checked only when crossing organizations; a read within the same
            // organization skips it.
            if (targetOrgId != orgId)
                SecurityFactory.CheckUserCanLogin(targetOrgId, user, null);

            return DownloadFromLocalRepositoryKeepingLogContext(orgId, repId, targetOrgId,
                    parsedTargetServer.Organization, targetRepId, revIds, segments, types,
                    user);
        }

        static string GetOrganizationStatus(uint orgId)
        {
            IGetOrganizationStatus orgConf = Organizations.GetIfConfigured();
            return orgConf.GetStatusById(orgId);
        }

        static string GetOrganizationName(uint orgId)
        {
            return Organizations.GetOrganizationNameFromId(
                Organizations.GetIfConfigured(), orgId);
        }

        /// <summary>
        /// While reading, switches the Organization log property to the target organization. In
        /// finally, it resets the repository id in the log context and restores the caller's
        /// organization name if it was changed, even when the read throws.
        /// </summary>
        static DataPacket DownloadFromLocalRepositoryKeepingLogContext(
            uint orgId,
            RepId repId,
            uint targetOrgId,
            string targetOrganization,
            RepId targetRepId,
            long[] revIds,
            ulong[] segments,
            EnumDataType[] types,
            SEID user)
        {
            bool isOtherOrganization = targetOrgId != orgId;

            if (isOtherOrganization)
                LogManager.SetThreadContextProperty("Organization", targetOrganization);

            try
            {
                return DownloadFromLocalRepository(
                    targetOrgId, targetRepId, revIds, segments, types, user);
            }
            finally
            {
                Log4NetThreadContext.InitRepId(repId);

                if (isOtherOrganization)
                    LogManager.SetThreadContextProperty("Organization", GetOrganizationName(orgId));
            }
        }

        static DataPacket DownloadFromLocalRepository(
            uint targetOrgId,
            RepId targetRepId,
            long[] revIds,
            ulong[] segments,
            EnumDataType[] types,
            SEID user)
        {
            // Keeps the call registered on this thread so it can be put back once the internal
            // call, registered in its place, ends.
            PlasticMethodCall currentMethodCall =
                CallLog.GetMethodCallRegisteredOnCurrentThread();

            PlasticMethodCall itemHandlerDownloadMethodCall = CallLog.StartInternalMethod(
                $"DownloadFromOtherRepository-org:{targetOrgId}-rep:{targetRepId}");
            int start_ms = Environment.TickCount;

            try
            {
                CallLog.RegisterMethodCallOnCurrentThread(itemHandlerDownloadMethodCall);

                IServerItemHandler itemHandler = (IServerItemHandler)
                    ServiceGarage.Get().FindExternalService("ItemHandler");

                return itemHandler.GetObjectsData(
                    targetOrgId, targetRepId, revIds,
                    types, segments,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    CmEnvironment.MachineName);
            }
            finally
            {
                CallLog.UnregisterMethodCallFromCurrentThread();

                if (currentMethodCall != null)
                    CallLog.RegisterMethodCallOnCurrentThread(currentMethodCall);

                // Records the internal call's elapsed milliseconds, measured with TickCount, and
                // leaves the other counters at 0.
                CallLog.EndMethod(itemHandlerDownloadMethodCall, 0, 0, 0, 0, 0,
                    Environment.TickCount - start_ms, 0);
            }
        }

        static DataPacket DownloadFromRemoteServer(
            PlasticServer targetServer,
            RepId targetRepId,
            long[] revIds,
            ulong[] segments,
            EnumDataType[] types,
            SEID user)
        {
            // Runs the remote GetObjectsData under the target server's organization, with
            // credentials built from the user and the server's SEID working mode.
            return RunRemoteCall.Run<DataPacket>(
                targetServer.Organization,
                new Credentials(user, ServerConf.Get().GetSEIDWorkingMode()),
                Constants.IMPLICIT_TRANSACTION,
                () =>
                {
                    return ServiceLocator.GetRemoteService<IItemHandler>(targetServer).GetObjectsData(targetRepId,
                        revIds, types, segments);
                });
        }

        /// <summary>
        /// Builds parallel arrays in request order, all typed enData, plus a map from target object
        /// id to local id. If two requests share an ObjectId, the later LocalObjectId wins in the
        /// map.
        /// </summary>
        static Dictionary<long, long> InitializeRequestFields(
            List<Request> requests,
            out long[] revIds,
            out ulong[] segments,
            out EnumDataType[] types)
        {
            revIds = new long[requests.Count];
            types = new EnumDataType[requests.Count];
            segments = new ulong[requests.Count];

            Dictionary<long, long> requestMapping =
                new Dictionary<long, long>(requests.Count);

            for (int i = 0; i < requests.Count; i++)
            {
                var request = requests[i];

                revIds[i] = request.ObjectId;
                types[i] = EnumDataType.enData;
                segments[i] = request.Segment;
                requestMapping[request.ObjectId] =
                    request.LocalObjectId;
            }

            return requestMapping;
        }

        const string MIGRATED_STATUS = "migrated";
        /// <summary>
        /// Added to each payload length when sizing LRU entries; the total returned by
        /// DownloadForProxy leaves it out.
        /// </summary>
        const int CACHE_FILE_HEADER_LEN = 25;
    }
}
