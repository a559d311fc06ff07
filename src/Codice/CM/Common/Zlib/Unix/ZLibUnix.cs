/*
 * Binds the system zlib through P/Invoke and exposes its version string and its compress,
 * compress2 and uncompress calls. Each compress or uncompress method chooses between two externs
 * that bind the same native function, one taking lengths as int and one as long, according to the
 * process pointer size read once into use_64bit_signature. The caller's int length is copied into
 * a local of the chosen width, passed by reference, and copied back after the call.
 */
using System;
using System.Runtime.InteropServices;
using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common.Zlib.Unix
{
    /// <summary>
    /// Binding for macOS, where the runtime resolves "z" to the system libz.
    /// </summary>
    public class ZLibUnix : IZLibCompression
    {
        public string ZlibVersion()
        {
            // zlibVersion returns a pointer to a string owned by the library, so it is copied into
            // a managed string and nothing is freed.
            return Marshal.PtrToStringAnsi(zlibVersion());
        }

        public ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            if (use_64bit_signature)
            {
                // destLength goes in as the capacity of dest and comes back as the number of
                // compressed bytes written; widening to long keeps the value.
                long localDestLength64 = destLength;
                ZLibError result64 = compress64(dest, ref localDestLength64, source, sourceLength);
                // The size written can't exceed the int capacity passed in, so narrowing back
                // keeps it.
                destLength = (int)localDestLength64;
                return result64;
            }

            // In a 32-bit process C long is 32 bits, so the int signature matches the native
            // lengths.
            int localDestLength = destLength;
            ZLibError result = compress(dest, ref localDestLength, source, sourceLength);
            destLength = localDestLength;
            return result;
        }

        /// <summary>
        /// Follows the same length handling as Compress, with the compression level passed through
        /// unchanged.
        /// </summary>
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
            // In a 64-bit process C long is 64 bits, so uncompress lengths go through the long
            // signature. Both externs bind the same "uncompress".
            if (use_64bit_signature)
            {
                long localDestLen = destLen;
                ZLibError result = uncompress64(dest, ref localDestLen, source, sourceLen);
                // The output never exceeds the int capacity passed in, so this cast keeps the
                // value.
                destLen = (int)localDestLen;
                return result;
            }

            // Here the int lengths match the native ones.
            int destLenLocal = destLen;
            ZLibError zlibError = uncompress32(dest, ref destLenLocal, source, sourceLen);
            destLen = destLenLocal;
            return zlibError;
        }

        [DllImport("z")]
        private static extern IntPtr zlibVersion();

        [DllImport("z")]
        private static extern ZLibError compress(
            byte[] dest, ref int destLength, byte[] source, int sourceLength);

        [DllImport("z")]
        private static extern ZLibError compress2(
            byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level);

        /// <summary>
        /// EntryPoint lets this long-length declaration call the same native compress as the int
        /// one; only the marshalled width differs.
        /// </summary>
        [DllImport("z", EntryPoint = "compress")]
        private static extern ZLibError compress64(
            byte[] dest, ref long destLength, byte[] source, long sourceLength);

        [DllImport("z", EntryPoint = "compress2")]
        private static extern ZLibError compress2_64(
            byte[] dest, ref long destLength, byte[] source, long sourceLength, ZLibCompressionLevel level);

        [DllImport("z", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress64(
            byte[] dest, ref long destLen, byte[] source, long sourceLen);

        [DllImport("z", EntryPoint = "uncompress")]
        private static extern ZLibError uncompress32(
            byte[] dest, ref int destLen, byte[] source, int sourceLen);

        /// <summary>
        /// A pointer size of 8 means a 64-bit process.
        /// </summary>
        static readonly bool use_64bit_signature =
            Marshal.SizeOf(
                Type.GetType("System.IntPtr")) == 8;
    }
}
