/*
 * Forwards Compress, Compress2 and Uncompress unchanged to the Windows zlib library loaded under
 * the name "zlib", with int lengths and no conversion. The version string pointer is read as ANSI
 * text.
 */
using System.Runtime.InteropServices;
using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Win
{
    public class ZLibWin32 : IZLibCompression
    {
        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            // destLength is passed by ref. It goes in as the capacity of dest and comes back as
            // the number of bytes zlib wrote.
            return compress(dest, ref destLength, source, sourceLength);
        }

        public ZLibError Compress2(
            byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return compress2(dest, ref destLength, source, sourceLength, level);
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            return uncompress(dest, ref destLen, source, sourceLen);
        }

        /// <summary>
        /// The returned pointer is only read into a managed string, not freed.
        /// </summary>
        [DllImport("zlib")]
        private static extern System.IntPtr zlibVersion();

        [DllImport("zlib")]
        private static extern ZLibError compress(byte[] dest, ref int destLength, byte[] source, int sourceLength);

        [DllImport("zlib")]
        private static extern ZLibError compress2(
            byte[] dest, ref int destLength, byte[] source, int sourceLength,
            ZLibCompressionLevel level);

        [DllImport("zlib")]
        private static extern ZLibError uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen);

        const string ZLIB_DLL = "zlib";
    }
}
