/*
 * Reads revision data segments into a DataPacket. GetAllObjectsData turns three parallel arrays
 * into DataRequest entries and lets the blob query fill a DataPacketBuilder. For requests still
 * unsolved, it queries again with the external data type and resolves the returned bytes against
 * locations listed in externaldata.conf under the server path; no locations are used when
 * ServerConf reports IsCloud2. Whatever stays unsolved is logged as a warning and returned in
 * ReaderResult.Unsolved. The packet buffer is released when nothing was written or when an
 * exception escapes, so a packet that is returned has not been released.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    internal static class ObjectDataReader
    {
        static readonly ILog mLog = LogManager.GetLogger("ObjectDataReader");

        /// <summary>
        /// Overload without a decryptor or encryptor; like the other GetAvailableObjectsData, it
        /// returns only the packet and drops the unsolved list.
        /// </summary>
        internal static DataPacket GetAvailableObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments,
            SEID user)
        {
            return GetAvailableObjectsData(
                orgId, repId, revIds, types, segments,
                null, null, user);
        }

        internal static ReaderResult GetAllObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments,
            IDataDecryptor decryptor,
            IDataEncryptor encryptor,
            SEID user)
        {
            // types and segments must be at least as long as revIds, since BuildRequest indexes
            // all three with the same i.
            IList<DataRequest> request = BuildRequest(
                revIds, types, segments);

            DataPacketBuilder packetBuilder = new DataPacketBuilder(
                decryptor, encryptor);

            try
            {
                ReaderResult result = new ReaderResult();

                try
                {
                    ReadFiles(orgId, repId, request, packetBuilder, user);
                }
                finally
                {
                    // EndWrite runs in finally, so the writer is finished even when reading
                    // throws, before the outer catch releases the buffer.
                    packetBuilder.GetWriter().EndWrite();
                }

                result.Unsolved = packetBuilder.Unsolved;

                // An empty writer means no segment was found: the buffer is released and
                // result.Packet stays null, so GetAvailableObjectsData returns null in that case.
                if (packetBuilder.GetWriter().IsEmpty())
                {
                    packetBuilder.Packet.ReleaseBuffer();
                    return result;
                }

                result.Packet = packetBuilder.Packet;
                return result;
            }
            catch (Exception)
            {
                // Any failure from reading or finishing the writer releases the buffer, then the
                // bare throw rethrows with the original stack trace.
                packetBuilder.Packet.ReleaseBuffer();
                throw;
            }
        }

        internal static DataPacket GetAvailableObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments,
            IDataDecryptor decryptor,
            IDataEncryptor encryptor,
            SEID user)
        {
            ReaderResult result = GetAllObjectsData(
                orgId, repId, revIds, types, segments, decryptor, encryptor, user);
            
            return result.Packet;
        }

        private static void ReadFiles(
            uint orgId,
            RepId repId,
            IList<DataRequest> request,
            DataPacketBuilder packetBuilder,
            SEID user)
        {
            // With no requests there is no query and no read time is logged.
            if (request.Count == 0)
                return;

            // The start tick count in milliseconds is handed to LogReadTime after the query so it
            // can time the blob read.
            int readTime = Environment.TickCount;

            DataQueryFactory.GetBlobQuery().ReadDataForObjects(
                orgId, repId, request, packetBuilder, user);

            PerfCounters.BlobPerformance.Counter.LogReadTime(readTime);

            // The external lookup runs only for requests the blob query left unsolved.
            if (packetBuilder.Unsolved.Count == 0)
                return;

            ReadExternalData(
                orgId, repId, packetBuilder, user);

            if (packetBuilder.Unsolved.Count == 0)
                return;

            // Warnings are checked up front so the loop is skipped entirely when the warn level is
            // off.
            if (!mLog.IsWarnEnabled())
                return;

            foreach (DataRequest unsolved in packetBuilder.Unsolved)
            {
                mLog.WarnFormat(
                    "The data request objId:{0} segment:{1} cannot be found.",
                    unsolved.objId, unsolved.segment);
            }
        }

        private static IList<DataRequest> BuildRequest(
            long[] revIds, EnumDataType[] types, ulong[] segments)
        {
            List<DataRequest> request = new List<DataRequest>();

            for (int i = 0; i < revIds.Length; i++)
            {
                DataRequest p = new DataRequest();
                p.objId = revIds[i];
                p.type = types[i];
                p.segment = segments[i];
                request.Add(p);
            }

            return request;
        }

        static void ReadExternalData(
            uint orgId,
            RepId repId,
            DataPacketBuilder packetBuilder,
            SEID user)
        {
            // Each unsolved request is copied with its type switched to enExternal, keeping objId
            // and segment. The loop below pairs files[i] with lstReq[i] by index and calls
            // DeleteUnsolved without changing this separate list.
            IList<DataRequest> lstReq = new List<DataRequest>();

            foreach (DataRequest req in packetBuilder.Unsolved)
            {
                DataRequest p = new DataRequest();
                p.objId = req.objId;
                p.segment = req.segment;
                p.type = EnumDataType.enExternal;
                lstReq.Add(p);
            }

            int readTime = Environment.TickCount;

            // If the query returns nothing, the method returns before LogReadTime, so no read time
            // is recorded for this pass.
            IList<ObjectDataInfo> files = DataQueryFactory.GetBlobQuery().GetDataForObjects(
                orgId, repId, lstReq, user);

            if (files.Count == 0)
                return;

            // The configuration file is read only when some data came back; with an empty list
            // every ReadExternalData call returns a default FileData.
            List<string> externalDataLocations = ServerConf.Get().IsCloud2()
                ? new List<string>(0)
                : ExternalDataConfiguration.GetExternalDataLocations(
                    Path.Combine(ServerPath.Get(), "externaldata.conf"));

            {
                // readTime was taken before the query, so the logged time also includes loading
                // the external data configuration.
                PerfCounters.BlobPerformance.Counter.LogReadTime(readTime);

                for (int i = 0; i < files.Count; i++)
                {
                    // Null entries or entries with null or empty data are skipped, and their
                    // requests remain unsolved.
                    if (files[i] == null)
                        continue;

                    if (files[i].Data == null)
                        continue;

                    if (files[i].Data.Length == 0)
                        continue;

                    DataRequest request = lstReq[i];
                    // A null return from DeleteUnsolved skips the entry, so a segment is written
                    // only for a request that was still unsolved.
                    DataRequest unsolved = packetBuilder.DeleteUnsolved(request.objId, request.segment);

                    if (unsolved == null)
                        continue;

                    PacketFileReader.FileData fileData = ReadExternalData(
                        request.segment, files[i].Data, externalDataLocations);

                    // When the external read yields a FileData whose objId matches the request,
                    // its payload and compression are written. Otherwise the bytes, compression
                    // and last-segment flag returned by the query are written unchanged.
                    if (fileData.objId == request.objId)
                    {
                        packetBuilder.GetWriter().WriteData(
                            unsolved.objId,
                            fileData.compression,
                            unsolved.segment,
                            fileData.bLastSegment,
                            fileData.Data);
                    }
                    else
                    {
                        packetBuilder.GetWriter().WriteData(
                            unsolved.objId,
                            (short) files[i].CompressionType,
                            unsolved.segment,
                            files[i].bLastSegment,
                            files[i].Data);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a default FileData when there are no locations, when the data is marked purged,
        /// when no location holds the segment's file, or when reading throws (the error is logged).
        /// The reader is closed in finally on every path where it was created.
        /// </summary>
        private static PacketFileReader.FileData ReadExternalData(
            ulong segment, byte[] externalDataBytes, List<string> externalDataLocations)
        {
            if (externalDataLocations.Count == 0)
                return default(PacketFileReader.FileData);

            ExternalDataInfo externalDataInfo = ExternalDataInfo.FromByteArray(externalDataBytes);
            if (externalDataInfo.IsPurgedData)
                return default(PacketFileReader.FileData);

            // The file name depends on the segment, and the first configured location that
            // contains it is used.
            string externalDataPath = FindExternalDataLocation(
                externalDataInfo.GetFileName(segment), externalDataLocations);
            if (externalDataPath == null)
                return default(PacketFileReader.FileData);

            ExternalStorageDataReader fileReader = null;

            try
            {
                fileReader = new ExternalStorageDataReader(
                    externalDataPath);

                PacketFileReader.FileData fileData = fileReader.Read(externalDataInfo.Volume);

                mLog.InfoFormat("External data segment read {0}", externalDataPath);

                return fileData;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error trying to read external data {0}", ex.Message);

                return default(PacketFileReader.FileData);
            }
            finally
            {
                if (fileReader != null)
                    fileReader.Close();
            }
        }

        /// <summary>
        /// Checks the locations in configured order and returns the first combined path that
        /// exists, or null. Path.Combine returns fileName itself when fileName is rooted.
        /// </summary>
        private static string FindExternalDataLocation(
            string fileName, List<string> externalDataLocations)
        {
            foreach (string externalDataPath in externalDataLocations)
            {
                string externalFilePath = Path.Combine(
                    externalDataPath, fileName);

                if (System.IO.File.Exists(externalFilePath))
                    return externalFilePath;
            }

            return null;
        }

        /// <summary>
        /// Packet stays null when nothing was written; Unsolved is the builder's list of requests
        /// found neither in the blob store nor externally.
        /// </summary>
        internal class ReaderResult
        {
            internal DataPacket Packet = null;
            internal List<DataRequest> Unsolved = null;
        }
    }
}
