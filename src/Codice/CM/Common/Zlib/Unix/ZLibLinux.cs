/*
 * Calls the system zlib shared library on Linux through P/Invoke, exposing Compress, Compress2 and
 * Uncompress with int lengths. In a 64-bit process, each call goes through an import whose length
 * parameters are long, because zlib's unsigned long lengths are 64 bits wide on 64-bit Linux. The
 * caller's int is copied in and the result is copied back. In a 32-bit process, the int imports
 * are used directly. The flag that picks the path is computed once from the pointer size.
 */
using System;
using System.Runtime.InteropServices;
using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Unix
{
    public class ZLibLinux : IZLibCompression
    {
        public string ZlibVersion()
        {
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            if (use_64bit_signature)
            {
                // The caller's capacity is widened to long so the native call can write back the
                // full-width output size. That size is cast back to int before returning.
                long localDestLength64 = destLength;
                ZLibError result64 = compress64(dest, ref localDestLength64, source, sourceLength);
                destLength = (int)localDestLength64;
                return result64;
            }

            // In a 32-bit process, an int has the same width as zlib's unsigned long, so the int
            // import is used.
            int localDestLength = destLength;
            ZLibError result = compress(dest, ref localDestLength, source, sourceLength);
            destLength = localDestLength;
            return result;
        }

        public ZLibError Compress2(
            byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            if (use_64bit_signature)
            {
                long localDestLength64 = destLength;
                ZLibError result64 = compress2_64(dest, ref localDestLength64, source, sourceLength, level);
                destLength = (int)localDestLength64;
                return result64;
            }

            int localDestLength = destLength;
            ZLibError result = compress2(dest, ref localDestLength, source, sourceLength, level);
            destLength = localDestLength;
            return result;
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            if (use_64bit_signature)
            {
                long localDestLen = destLen;
                ZLibError result = uncompress64(dest, ref localDestLen, source, sourceLen);
                destLen = (int)localDestLen;
                return result;
            }

            int destLenLocal = destLen;
            ZLibError zlibError = uncompress32(dest, ref destLenLocal, source, sourceLen);
            destLen = destLenLocal;
            return zlibError;
        }

        // zlib returns a static string, which the marshaller must not free.
        [DllImport("libz.so.1")]
        private static extern IntPtr zlibVersion();

        [DllImport("libz.so.1")]
        private static extern ZLibError compress(
            byte[] dest, ref int destLength, byte[] source, int sourceLength);

        [DllImport("libz.so.1", EntryPoint = "compress")]
        private static extern ZLibError compress64(
            byte[] dest, ref long destLength, byte[] source, long sourceLength);

        [DllImport("libz.so.1")]
        private static extern ZLibError compress2(
            byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level);

        [DllImport("libz.so.1", EntryPoint = "compress2")]
        private static extern ZLibError compress2_64(
            byte[] dest, ref long destLength, byte[] source, long sourceLength, ZLibCompressionLevel level);

        /// <summary>
        /// Both uncompress imports bind the same native entry point and differ only in the declared
        /// width of their length parameters.
        /// </summary>
        [DllImport("libz.so.1", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress64(
            byte[] dest, ref long destLen, byte[] source, long sourceLen);

        [DllImport("libz.so.1", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress32(
            byte[] dest, ref int destLen, byte[] source, int sourceLen);

        /// <summary>
        /// An IntPtr of 8 bytes marks a 64-bit process. The value is read once, when the type is
        /// initialized.
        /// </summary>
        static readonly bool use_64bit_signature =
            Marshal.SizeOf(
                Type.GetType("System.IntPtr")) == 8;
    }
}
