/*
 * Recomputes a revision's content hash by streaming its stored data one segment at a time through
 * a hashing algorithm. Each segment is read into a packet, and the packet's file-data record is
 * copied into a reused buffer. The packet is released before the bytes are hashed, and they are
 * decompressed first when needed. A missing segment stops the loop and reports its index instead
 * of a hash.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Compression = Codice.CM.Common.Compression;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.Utils;
using Codice.Utils.Buffers;


namespace WebAdmin.Controllers
{
    static class RecalculateExistingRevisionHash
    {
        /// <summary>
        /// Returns HashInfo.Empty with missingSegment set to the first unreadable segment index;
        /// otherwise missingSegment stays 0 and the result carries the finished hash. For example,
        /// if segments 0 and 1 are read but segment 2 returns no packet, the result is Empty and
        /// missingSegment is 2.
        /// </summary>
        internal static HashInfo TryRecalculate(
            uint orgId,
            RepId repId,
            long revisionId,
            long totalSize,
            HashAlgorithmType hashAlgorithmType,
            SEID user,
            out ulong missingSegment)
        {
            missingSegment = 0;

            using IHashingAlgorithm hashAlgorithm = CryptoServices.GetHashAlgorithmFromType(hashAlgorithmType, totalSize);

            DataRequest request = new()
            {
                objId = revisionId,
                type = EnumDataType.enData,
            };

            // One 4 MiB buffer (DEFAULT_COUNT * 4 bytes) is reused for every segment and is
            // returned to the pool in the finally block even if reading throws.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(DEFAULT_COUNT * 4);
            try
            {
                ulong segment = 0;
                while (true)
                {
                    request.segment = segment;
                    DataPacket packet = ReadDataPacket(orgId, repId, request, user);
                    if (packet == null)
                    {
                        missingSegment = segment;
                        return HashInfo.Empty;
                    }

                    var segmentInfo = ReadFileDataFromPacket(packet, buffer);

                    // A packet with no file data ends the stream as if it were the last segment.
                    if (segmentInfo.Size == 0)
                    {
                        break;
                    }

                    HashDataBlock(hashAlgorithm, buffer, segmentInfo.Size, segmentInfo.Compression);

                    if (segmentInfo.IsLastSegment)
                    {
                        break;
                    }

                    segment++;
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }

            // Finishing with an empty final block completes the hash over all segments passed to
            // TransformBlock.
            hashAlgorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return new HashInfo(hashAlgorithmType, hashAlgorithm.Hash);
        }

        /// <summary>
        /// Returns the packet filled for one segment request, or null when the query writes nothing
        /// for it; a returned packet passes to the caller, who must release its buffer.
        /// </summary>
        static DataPacket ReadDataPacket(uint orgId, RepId repId, DataRequest request, SEID user)
        {
            DataPacketBuilder packetBuilder = new();
            try
            {
                try
                {
                    DataQueryFactory.GetBlobQuery()
                        .ReadDataForObjects(orgId, repId, new[] { request }, packetBuilder, user);
                }
                finally
                {
                    // The writer is ended even when the query throws, so it is finished before the
                    // emptiness check or the release that follows.
                    packetBuilder.GetWriter().EndWrite();
                }

                if (packetBuilder.GetWriter().IsEmpty())
                {
                    packetBuilder.Packet.ReleaseBuffer();
                    return null;
                }

                return packetBuilder.Packet;
            }
            catch
            {
                // On any failure the packet's buffer is released before rethrowing, so it is not
                // left held.
                packetBuilder.Packet.ReleaseBuffer();
                throw;
            }
        }

        /// <summary>
        /// Copies the packet's file-data record into buffer and reports its size, compression and
        /// last-segment flag. The reader is closed and then the packet is released in every case,
        /// so the data must already be in buffer when this returns.
        /// </summary>
        static SegmentInfo ReadFileDataFromPacket(DataPacket packet, byte[] buffer)
        {
            try
            {
                PacketFileReader packetReader = packet.GetReader();
                try
                {
                    if (packetReader.Eof())
                    {
                        return new SegmentInfo(
                            Size: 0,
                            Compression: EnumCompressionType.None,
                            IsLastSegment: true);
                    }

                    PacketFileReader.FileData segmentInfo = new() { Data = buffer };
                    int readBytesCount = packetReader.ReadFileData(ref segmentInfo);

                    return new SegmentInfo(
                        Size: readBytesCount,
                        Compression: (EnumCompressionType)segmentInfo.compression,
                        IsLastSegment: segmentInfo.bLastSegment);
                }
                finally
                {
                    packetReader.CloseRead();
                }
            }
            finally
            {
                packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Feeds size bytes of data into the hash. Unless the data is uncompressed, it is first
        /// uncompressed into a separate 5 MiB pooled buffer.
        /// </summary>
        static void HashDataBlock(
            IHashingAlgorithm hashAlgorithm,
            byte[] data,
            int size,
            EnumCompressionType compression)
        {
            switch (compression)
            {
                case EnumCompressionType.NoneExternal:
                    // Externally stored data cannot be read from the packet; this exception
                    // propagates out of TryRecalculate to its caller.
                    throw new InvalidOperationException("Data is stored externally");
                case EnumCompressionType.None:
                    hashAlgorithm.TransformBlock(data, inputOffset: 0, size, outputBuffer: null, outputOffset: 0);
                    return;
                default:
                    byte[] uncompressedData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(DEFAULT_COUNT * 5);
                    try
                    {
                        int uncompressedSize = Compression.Uncompress(compression, data, size, uncompressedData);
                        hashAlgorithm.TransformBlock(uncompressedData, inputOffset: 0, uncompressedSize, outputBuffer: null, outputOffset: 0);
                    }
                    finally
                    {
                        FlexibleBufferPool.Shared.ReturnBuffer(uncompressedData);
                    }
                    return;
            }
        }

        readonly record struct SegmentInfo(int Size, EnumCompressionType Compression, bool IsLastSegment);

        /// <summary>
        /// One mebibyte; both the read buffer and the decompression buffer are sized as multiples
        /// of it.
        /// </summary>
        const int DEFAULT_COUNT = 1024 * 1024;
    }
}
