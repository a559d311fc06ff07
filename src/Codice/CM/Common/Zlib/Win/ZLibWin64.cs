/*
 * Forwards Compress, Compress2 and Uncompress unchanged to the 64-bit Windows library "zlib64".
 * Lengths stay int even in a 64-bit process, because Windows keeps unsigned long at 32 bits there.
 */
using System.Runtime.InteropServices;
using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Win
{
    public class ZLibWin64 : IZLibCompression
    {
        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            // destLength is passed by ref. It goes in as the capacity of dest and returns as the
            // compressed size.
            return compress(dest, ref destLength, source, sourceLength);
        }

        public ZLibError Compress2(
            byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            // Same contract as Compress: destLen carries the capacity in and the uncompressed size
            // out.
            return uncompress(dest, ref destLen, source, sourceLen);
        }

        [DllImport("zlib64")]
        private static extern System.IntPtr zlibVersion();

        [DllImport("zlib64")]
        private static extern ZLibError compress(byte[] dest, ref int destLength, byte[] source, int sourceLength);

        [DllImport("zlib64")]
        private static extern ZLibError compress2(
            byte[] dest, ref int destLength, byte[] source, int sourceLength,
            ZLibCompressionLevel level);

        [DllImport("zlib64")]
        private static extern ZLibError uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen);

        const string ZLIB_DLL = "zlib64";
    }
}
