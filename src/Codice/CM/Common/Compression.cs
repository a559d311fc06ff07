using System;
using System.IO;
using System.IO.Compression;

using Codice.CM.Common.Zlib;
using Codice.CM.Common.Zlib.Types;
using Codice.Utils.Buffers;

namespace Codice.CM.Common
{
    /// <summary>
    /// Compresses revision data with zlib before it is stored or sent, and
    /// uncompresses it back. Data that does not get smaller is kept as it was.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// Size of a buffer large enough for zlib to compress dataLength bytes into,
        /// even when the data does not compress at all.
        /// </summary>
        public static int GetInitialCompressedLength(int dataLength)
        {
            return dataLength + (dataLength >> 12) + (dataLength >> 14) + (dataLength >> 25) + 13;
        }

        /// <summary>
        /// Compresses data into compressed; true only when the result is smaller than
        /// the data. compressedLength enters as the size of compressed and leaves as
        /// the length of the result.
        /// </summary>
        public static bool TryCompressWithZlib(
            byte[] data, int dataLength, byte[] compressed, ref int compressedLength)
        {
            ZLibError result = ZLib.CompressWithLevel(
                compressed, ref compressedLength, data, dataLength,
                ZLibCompressionLevel.Z_BEST_SPEED);

            return result == ZLibError.Z_OK && compressedLength < dataLength;
        }

        /// <summary>
        /// With ZLib, compresses the data into a buffer taken from the pool. When that
        /// gives a smaller result, the data buffer goes back to the pool and data and
        /// dataLength describe the compressed bytes; otherwise they stay as they were.
        /// </summary>
        public static bool TryCompressUsingBufferPool(
            EnumCompressionType compressionType,
            ref byte[] data,
            ref int dataLength,
            FlexibleBufferPool bufferPool)
        {
            if (compressionType != EnumCompressionType.ZLib || dataLength == 0)
                return false;

            int compressedLength = GetInitialCompressedLength(dataLength);
            byte[] compressed = bufferPool.TakeBufferUsingConfiguredWaitTime(compressedLength);
            compressedLength = compressed.Length;

            if (!TryCompressWithZlib(data, dataLength, compressed, ref compressedLength))
            {
                bufferPool.ReturnBuffer(compressed);
                return false;
            }

            bufferPool.ReturnBuffer(data);
            data = compressed;
            dataLength = compressedLength;
            return true;
        }

        /// <summary>
        /// Uncompresses size bytes of data into uncompressed and returns how many bytes
        /// it holds then. Data stored without compression is copied as it is.
        /// </summary>
        public static int Uncompress(
            EnumCompressionType compression, byte[] data, int size, byte[] uncompressed)
        {
            if ((compression & EnumCompressionType.ZLib) == EnumCompressionType.ZLib)
                return UncompressZlib(data, size, uncompressed);

            if ((compression & EnumCompressionType.Gzip) == EnumCompressionType.Gzip)
                return UncompressGzip(data, size, uncompressed);

            Buffer.BlockCopy(data, 0, uncompressed, 0, size);
            return size;
        }

        static int UncompressZlib(byte[] data, int size, byte[] uncompressed)
        {
            int uncompressedLength = uncompressed.Length;

            ZLibError result = ZLib.Uncompress(uncompressed, ref uncompressedLength, data, size);

            if (result != ZLibError.Z_OK)
                throw new CmException("UNCOMPRESS_ERROR", result.ToString());

            return uncompressedLength;
        }

        static int UncompressGzip(byte[] data, int size, byte[] uncompressed)
        {
            using (MemoryStream input = new MemoryStream(data, 0, size))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            {
                int total = 0;
                int read;

                while ((read = gzip.Read(uncompressed, total, uncompressed.Length - total)) > 0)
                {
                    total += read;

                    if (total == uncompressed.Length && gzip.ReadByte() != -1)
                        throw new CmException("UNCOMPRESS_ERROR", "Buffer too small");
                }

                return total;
            }
        }
    }
}
