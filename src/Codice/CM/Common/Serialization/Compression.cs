/*
 * Compresses and decompresses byte buffers with zlib, marking compressed output with the 4-byte
 * header 17 16 17 16. Compress returns an unmarked copy of the input when zlib fails or the result
 * is not smaller, so callers tell the two cases apart by the header. Uncompress can check and
 * strip that header, then inflates into a pooled buffer that grows on buffer errors. ReadHeader
 * and WriteNoCompressedHeader work on streams, where 16 18 19 18 labels content that is not
 * compressed.
 */
using System;
using System.IO;

using Codice.CM.Common.Zlib;
using Codice.CM.Common.Zlib.Types;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    public class Compression
    {
        public enum Type
        {
            Compressed,
            NotCompressed,
            Unknown
        }

        /// <summary>
        /// The output buffer starts at the size from GetInitialCompressedLength. For example, 1000
        /// input bytes that compress to 300 give a 304-byte array with the header. A result of 1000
        /// bytes or more gives a plain 1000-byte copy.
        /// </summary>
        public byte[] Compress(byte[] data, long dataLen)
        {
            int iniTm = Environment.TickCount;
            int outLen = Common.Compression.GetInitialCompressedLength((int)dataLen);
            byte[] outData = new byte[outLen];
            try
            {
                ZLibError result = ZLib.CompressWithLevel(
                    outData, ref outLen, data, (int)dataLen, ZLibCompressionLevel.Z_BEST_SPEED);

                // outLen >= dataLen means compression saved nothing, so the caller gets the raw
                // bytes, which carry no header.
                if (result != ZLibError.Z_OK ||
                    outLen >= dataLen)
                {
                    // We just wrote the compressed data because it ended taking more space
                    // than the original data, so just send the original chunk of a buffer

                    byte[] result2 = new byte[dataLen];

                    Buffer.BlockCopy(data, 0, result2, 0, (int)dataLen);

                    return result2;
                }

                // Four extra bytes hold the header that CheckHeader and ReadHeader look for.
                byte[] result3 = new byte[outLen + 4];

                result3[0] = 17;
                result3[1] = 16;
                result3[2] = 17;
                result3[3] = 16;

                Array.Copy(outData, 0, result3, 4, outLen);
                return result3;
            }
            finally
            {
                outData = null;
                log.InfoFormat("Compressed {0} bytes in {1} bytes. Time: {2} ms.", dataLen, outLen, Environment.TickCount - iniTm);
            }
        }

        /// <summary>
        /// Returns false, with the input passed back, when data is empty or when bCheckHeader is
        /// set and the header is missing. On true, outData comes from FlexibleBufferPool and is not
        /// returned here, so it passes to the caller. The header is stripped by shifting data left
        /// in place, which changes the caller's array.
        /// </summary>
        public bool Uncompress(
            byte[] data,
            int dataLen,
            bool bCheckHeader,
            out byte[] outData,
            out int outLen)
        {
            if (data.Length == 0)
            {
                outLen = 0;
                outData = data;
                return false;
            }

            int iniTm = Environment.TickCount;
            if (bCheckHeader && !CheckHeader(data))
            {
                outLen = data.Length;
                outData = data;
                return false;
            }

            if (bCheckHeader)
            {
                dataLen = dataLen - 4;  // first 4 bytes were the compressed header '17 16 17 16'

                Buffer.BlockCopy(data, 4, data, 0, dataLen);
            }

            outData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(5242880);
            outLen = outData.Length;
            try
            {
                ZLibError result = ZLibError.Z_OK;

                do
                {
                    result = ZLib.Uncompress(outData, ref outLen, data, dataLen);
                    if (result != ZLibError.Z_OK)
                    {
                        if (result == ZLibError.Z_BUF_ERROR)
                        {
                            // In this case we should try uncompressing with a greater buffer

                            outLen = outLen * 2;

                            FlexibleBufferPool.Shared.ReturnBuffer(outData);
                            outData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(outLen);

                            continue;
                        }

                        // Any other zlib error returns the pooled buffer before throwing
                        // InvalidDataException, so the buffer is not lost.
                        log.ErrorFormat(
                            "Error {0} while uncompressing.", result);
                        FlexibleBufferPool.Shared.ReturnBuffer(outData);
                        throw new InvalidDataException(
                            string.Format("Error {0} while uncompressing.", result));
                    }

                    break;

                } while (result != ZLibError.Z_OK);

                return true;
            }
            finally
            {
                log.InfoFormat("Uncompressed {0} bytes in {1} bytes. Time: {2} ms.", dataLen, outLen, Environment.TickCount - iniTm);
            }
        }

        /// <summary>
        /// Needs at least four bytes in data.
        /// </summary>
        bool CheckHeader(byte[] data)
        {
            return data[0] == 17 && data[1] == 16 && data[2] == 17 && data[3] == 16;
        }

        /// <summary>
        /// Always consumes four bytes. ReadByte gives -1 at end of stream, which matches neither
        /// header, so a short stream yields Unknown.
        /// </summary>
        public Type ReadHeader(Stream s)
        {
            int iCompressed1 = s.ReadByte();
            int iCompressed2 = s.ReadByte();
            int iCompressed3 = s.ReadByte();
            int iCompressed4 = s.ReadByte();

            if (iCompressed1 == 17 &&
                iCompressed2 == 16 &&
                iCompressed3 == 17 &&
                iCompressed4 == 16)
            {
                // trailing '17 16 17 16'
                return Type.Compressed;
            }

            if (iCompressed1 == 16 &&
                iCompressed2 == 18 &&
                iCompressed3 == 19 &&
                iCompressed4 == 18)
            {
                return Type.NotCompressed;
            }

            return Type.Unknown;
        }

        public void WriteNoCompressedHeader(Stream s)
        {
            // write "16 18 19 18"
            s.WriteByte((byte)16);
            s.WriteByte((byte)18);
            s.WriteByte((byte)19);
            s.WriteByte((byte)18);
        }

        static readonly ILog log = LogManager.GetLogger("Serialization");
    }
}
