/*
 * Imports zlib on Windows from two native libraries: "zlib" for 32-bit processes and "zlib64" for
 * 64-bit ones, with ZLib choosing the class by pointer size. The two classes are the same apart
 * from the library name, and each forwards its calls straight to the native function. Both use int
 * lengths, since Windows keeps unsigned long at 32 bits even in 64-bit processes.
 */
using System.Runtime.InteropServices;

using PlasticPipe5.Codice.CM.Common.Zlib.Types;

namespace PlasticPipe5.Codice.CM.Common.Zlib.Win
{
    public class ZLibWin32 : IZLibCompression
    {
        [DllImport("zlib")]
        static extern string zlibVersion();

        /// <summary>
        /// destLength goes in as the buffer capacity and comes back as the number of bytes written.
        /// </summary>
        [DllImport("zlib")]
        static extern ZLibError compress(byte[] dest, ref int destLength,
                                 byte[] source, int sourceLength);

        /// <summary>
        /// Same as compress, with an explicit compression level.
        /// </summary>
        [DllImport("zlib")]
        static extern ZLibError compress2(byte[] dest, ref int destLength,
            byte[] source, int sourceLength, ZLibCompressionLevel level);

        /// <summary>
        /// destLen goes in as the capacity and comes back as the inflated size; Z_BUF_ERROR means
        /// the buffer was too small, which Compression handles by growing it.
        /// </summary>
        [ DllImport("zlib")]
        static extern ZLibError uncompress(byte[] dest, ref int destLen,
                                 byte[] source, int sourceLen);

        public string ZlibVersion()
        {
            return zlibVersion();
        }

        public ZLibError Compress(byte[] dest, ref int destLength,
                                                byte[] source, int sourceLength)
        {
            return compress(dest, ref destLength, source, sourceLength);
        }

        public ZLibError Compress2(byte[] dest, ref int destLength,
            byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen,
                                                byte[] source, int sourceLen)
        {
            return uncompress(dest, ref destLen, source, sourceLen);
        }
    }

    /// <summary>
    /// Same bindings, loaded from the 64-bit library.
    /// </summary>
    public class ZLibWin64 : IZLibCompression
    {
        [DllImport("zlib64")]
        static extern string zlibVersion();

        [DllImport("zlib64")]
        static extern ZLibError compress(byte[] dest, ref int destLength,
                                 byte[] source, int sourceLength);

        [DllImport("zlib64")]
        static extern ZLibError compress2(byte[] dest, ref int destLength,
            byte[] source, int sourceLength, ZLibCompressionLevel level);

        [DllImport("zlib64")]
        static extern ZLibError uncompress(byte[] dest, ref int destLen,
                                 byte[] source, int sourceLen);

        public string ZlibVersion()
        {
            return zlibVersion();
        }

        public ZLibError Compress(byte[] dest, ref int destLength,
                                                byte[] source, int sourceLength)
        {
            return compress(dest, ref destLength, source, sourceLength);
        }

        public ZLibError Compress2(byte[] dest, ref int destLength,
            byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        /// <summary>
        /// Same contract as the 32-bit Uncompress: capacity in, inflated size out.
        /// </summary>
        public ZLibError Uncompress(byte[] dest, ref int destLen,
                                                byte[] source, int sourceLen)
        {
            return uncompress(dest, ref destLen, source, sourceLen);
        }
    }
}
