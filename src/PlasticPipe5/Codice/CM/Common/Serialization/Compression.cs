/*
 * Wraps zlib to shrink serialized payloads and restore them. Compress runs at the fastest level
 * into a buffer no larger than the input. It returns a plain copy when zlib fails or saves
 * nothing, and otherwise the deflate output behind a four-byte marker. Uncompress can check and
 * strip that marker, then inflates into a buffer from the shared UncompressionPool, retrying with
 * a doubled size up to a limit derived from the input length. It returns false when the input is
 * handed back unchanged and true when outData holds inflated bytes.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using PlasticPipe5.Codice.CM.Common.Zlib;
using PlasticPipe5.Codice.CM.Common.Zlib.Types;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    public class Compression
    {
        public byte[] Compress( byte[] data, long dataLen)
        {
            int init = Environment.TickCount;

            // The destination equals the input size, so any result that is not strictly smaller is
            // rejected below; the source length passed is this same value, read before zlib
            // updates destLen.
            int destLen = (int)dataLen;
            byte[] destData = new byte[destLen];

            try {
                ZLibError cRes = ZLib.CompressWithLevel(
                    destData, ref destLen,
                    data, destLen,
                    ZLibCompressionLevel.Z_BEST_SPEED);

                // Example: 100 input bytes that compress to 100 or more bytes, or any zlib error,
                // yield a 100-byte unmarked copy.
                if (cRes != ZLibError.Z_OK || destLen >= dataLen)
                {
                    byte[] output = new byte[dataLen];
                    Buffer.BlockCopy(data, 0, output, 0, (int)dataLen);
                    return output;
                }
            
                // Example: 1000 bytes that compress to 300 give a 304-byte array, the marker
                // followed by the deflate data.
                byte[] compressed = new byte[destLen + 4];
                compressed[0] = 0x11;
                compressed[1] = 0x10;
                compressed[2] = 0x11;
                compressed[3] = 0x10;
                Array.Copy(destData, 0, compressed, 4, destLen);
                return compressed;
            } finally {
                destData = null;

                log.InfoFormat(
                    "Compressed {0} bytes in {1} bytes. Time: {2} ms.",
                    dataLen, destLen,
                    Environment.TickCount-init);
            }
        }

        public bool Uncompress(byte[] data, int dataLen, bool bCheckHeader, out byte[] outData, out int outLen)
        {
            if (data.Length == 0)
            {
                outLen = 0;
                outData = data;
                return false;
            }

            int init = Environment.TickCount;

            // Without a header check, the whole input is treated as compressed data.
            if (bCheckHeader && (data.Length < 4 || !CheckHeader(data)))
            {
                outLen = data.Length;
                outData = data;
                return false;
            }  else {
                if (bCheckHeader)
                {
                    // Strips the marker in place by shifting the payload four bytes to the left,
                    // so the caller's array is modified.
                    dataLen -= 4;
                    Buffer.BlockCopy(data, 4, data, 0, dataLen);
                }
            }

            outData = UncompressionPool.GetBuffer();

            // outLen starts as the buffer's capacity, and zlib replaces it with the inflated size.
            outLen = outData.Length;

            // Example: 1000 compressed bytes allow at most 1,032,000 output bytes; the limit is
            // clamped to int.MaxValue.
            long maxOutLen = Math.Min(
                (long)Math.Max(dataLen, 0) * MAX_DEFLATE_RATIO, int.MaxValue);

            ZLibError result;

            try {
                result = ZLibError.Z_OK;
                do
                {
                    result = ZLib.Uncompress(outData, ref outLen, data, dataLen);

                    if (result != ZLibError.Z_OK)
                    { 
                        if (result == ZLibError.Z_BUF_ERROR && outData.Length < maxOutLen)
                        {
                            // Example: a 4096-byte buffer with a limit of 10000 grows to 8192 and
                            // then to 10000 before any further buffer error fails.
                            outLen = (int)Math.Min((long)outData.Length * 2, maxOutLen);

                            UncompressionPool.ReleaseBuffer(outData);

                            outData = new byte[outLen];
                        }
                        else
                        {
                            // Any other error, or a buffer-size error once the limit is reached,
                            // returns the buffer to the pool and throws.
                            log.ErrorFormat(
                                "Error {0} while uncompressing.",
                                result);
                            UncompressionPool.ReleaseBuffer(outData);
                            throw new InvalidDataException(string.Format(
                                "Error {0} while uncompressing.", result));
                        }
                    }
                } while (result != ZLibError.Z_OK);

                return true;
            } finally {
                log.InfoFormat(
                    "Uncompressed {0} bytes in {1} bytes. Time: {2} ms.",
                    dataLen, outLen, 
                    Environment.TickCount-init);
            }
        }

        /// <summary>
        /// Callers must supply at least four bytes; Uncompress checks the length before calling
        /// this.
        /// </summary>
        bool CheckHeader(byte[] data)
        {
            return (data[0] == 0x11 && 
                   data[1] == 0x10 && 
                   data[2] == 0x11 && 
                   data[3] == 0x10);
        }

        /// <summary>
        /// Consumes four bytes from the stream; ReadByte yields -1 at the end, so a stream shorter
        /// than four bytes fails the check.
        /// </summary>
        public bool CheckHeader(Stream s)
        {
            int a = s.ReadByte();
            int b = s.ReadByte();
            int c = s.ReadByte();
            int d = s.ReadByte();
            return (a == 0x11 && b == 0x10 && c == 0x11 && d == 0x10);
        }

        /// <summary>
        /// Writes a four-byte sequence that differs from the compression marker, so CheckHeader
        /// rejects it.
        /// </summary>
        public void WriteNoCompressedHeader(Stream s)
        {
            s.WriteByte(0x10);
            s.WriteByte(0x12);
            s.WriteByte(0x13);
            s.WriteByte(0x12);
        }

        // deflate cannot expand data by more than this factor
        const long MAX_DEFLATE_RATIO = 1032;

        static readonly PlasticPipe5.Codice.LogWrapper.ILog log =
            PlasticPipe5.Codice.LogWrapper.LogManager.GetLogger("Serialization");

        /// <summary>
        /// Shared by every instance and by SerializationBase, which returns buffers to it after
        /// deserializing.
        /// </summary>
        public static BufferPool UncompressionPool = 
            new BufferPool("UncompressionPool", 5 * 1024 * 1024, 5);
    }
}
