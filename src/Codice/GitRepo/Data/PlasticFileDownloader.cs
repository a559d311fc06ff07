/*
 * Copies revision contents from the server storage into disk files. DownloadFile asks the blob
 * query for one segment at a time through ReadSegment, reusing one request whose segment number
 * counts up from 0. It uncompresses each segment and appends it to the output until a segment
 * carries the last-segment flag. Two pooled buffers serve every segment of a file and go back to
 * the pool when the file ends, whether it succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.Utils.Buffers;

using Compression = Codice.CM.Common.Compression;

namespace Codice.GitRepo.Data
{
    /// <summary>
    /// Writes the content of revisions stored in the server into disk files, reading the stored
    /// data segment by segment (starting at 0) and uncompressing each one, for the user of the
    /// current call.
    /// </summary>
    internal static class PlasticFileDownloader
    {
        /// <summary>
        /// files maps each revision id to the file its content is written to.
        /// </summary>
        internal static void DowloadFiles(uint orgId, RepId repId, Dictionary<long, string> files)
        {
            // Files are written one after another; the first failure throws and leaves the
            // remaining entries unwritten.
            foreach (KeyValuePair<long, string> file in files)
                DownloadFile(orgId, repId, file.Key, file.Value);
        }

        internal static void DownloadBigFile(uint orgId, RepId repId, long revId, string path)
        {
            DownloadFile(orgId, repId, revId, path);
        }

        static void DownloadFile(uint orgId, RepId repId, long revId, string path)
        {
            // The user is read once from the current call context and sent with every segment
            // query.
            SEID user = CmCallContext.Current.GetUser();

            DataRequest request = new DataRequest();
            request.objId = revId;
            request.type = EnumDataType.enData;

            // Each stored segment is read into this 4 MB buffer and uncompressed into the 5 MB
            // one, both taken from the shared pool.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(SEGMENT_SIZE);
            byte[] uncompressed = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(UNCOMPRESSED_SIZE);
            try
            {
                // FileMode.Create truncates an existing file, so earlier content is never mixed
                // with the new data.
                using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    ulong segment = 0;
                    while (true)
                    {
                        request.segment = segment;

                        PacketFileReader.FileData segmentData;
                        int size;
                        bool bUnsolved;
                        if (!ReadSegment(orgId, repId, request, user, buffer, out segmentData, out size, out bUnsolved))
                        {
                            // A revision without stored data (an empty file) leaves the file
                            // empty; data the storage lacks (not replicated yet) is an error.
                            if (segment == 0 && !bUnsolved)
                                return;

                            // This is also reached for any missing segment after the first, once
                            // the earlier segments are already written to the file.
                            throw new Exception(string.Format(
                                "The data segment {0} of the revision {1} is missing", segment, revId));
                        }

                        EnumCompressionType compression = (EnumCompressionType)segmentData.compression;
                        if (compression == EnumCompressionType.NoneExternal)
                            throw new InvalidOperationException(string.Format(
                                "The data of the revision {0} is stored externally", revId));

                        int uncompressedSize = Compression.Uncompress(compression, buffer, size, uncompressed);
                        output.Write(uncompressed, 0, uncompressedSize);

                        // Only this flag marks the end, not a size; a revision stored in one
                        // segment stops after segment 0.
                        if (segmentData.bLastSegment)
                            return;

                        segment++;
                    }
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
                FlexibleBufferPool.Shared.ReturnBuffer(uncompressed);
            }
        }

        static bool ReadSegment(
            uint orgId,
            RepId repId,
            DataRequest request,
            SEID user,
            byte[] buffer,
            out PacketFileReader.FileData segmentData,
            out int size,
            out bool bUnsolved)
        {
            // The out values get defaults first, so every early return hands back a defined, empty
            // result.
            segmentData = new PacketFileReader.FileData();
            size = 0;
            bUnsolved = false;

            DataPacketBuilder packetBuilder = new DataPacketBuilder();
            try
            {
                try
                {
                    DataQueryFactory.GetBlobQuery().ReadDataForObjects(
                        orgId, repId, new[] { request }, packetBuilder, user);
                }
                finally
                {
                    // The writer is closed even when the query throws, and before the packet is
                    // inspected or released.
                    packetBuilder.GetWriter().EndWrite();
                }

                // This is read before the emptiness check, so the caller can tell a revision with
                // no data from one whose data could not be found.
                bUnsolved = packetBuilder.Unsolved.Count > 0;
                if (packetBuilder.GetWriter().IsEmpty())
                    return false;

                PacketFileReader packetReader = packetBuilder.Packet.GetReader();
                try
                {
                    if (packetReader.Eof())
                        return false;

                    // Points the read at the caller's pooled buffer, so ReadFileData fills it and
                    // returns the byte count.
                    segmentData.Data = buffer;
                    size = packetReader.ReadFileData(ref segmentData);
                    return true;
                }
                finally
                {
                    packetReader.CloseRead();
                }
            }
            finally
            {
                packetBuilder.Packet.ReleaseBuffer();
            }
        }

        const int SEGMENT_SIZE = 4 * 1024 * 1024;
        const int UNCOMPRESSED_SIZE = 5 * 1024 * 1024;
    }
}
