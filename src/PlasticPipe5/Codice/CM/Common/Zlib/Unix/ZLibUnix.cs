/*
 * Binds the system zlib library named "z" on non-Windows platforms. zlib declares its lengths as
 * unsigned long, which is 64 bits wide in 64-bit Unix processes and 32 bits in 32-bit ones. Each
 * native function is therefore imported with both int and long lengths, and every wrapper picks
 * the matching import by pointer size. Callers always see int lengths; the 64-bit path widens them
 * before the call and narrows the written length back afterwards.
 */
using System;
using System.Runtime.InteropServices;

using PlasticPipe5.Codice.CM.Common.Zlib.Types;

namespace PlasticPipe5.Codice.CM.Common.Zlib.Unix
{
    public class ZLibUnix : IZLibCompression
    {
        /// <summary>
        /// Verify if the application is in 64bit
        /// </summary>
        static readonly bool use_64bit_signature = Marshal.SizeOf(Type.GetType("System.IntPtr")) == 8;

        [DllImport("z")]
        static extern string zlibVersion();

        /// <summary>
        /// Same native function declared with a pointer return, which ZlibVersion reads.
        /// </summary>
        [DllImport("z", EntryPoint = "zlibVersion")]
        static extern IntPtr zlibVersionPtr();

        [DllImport("z")]
        static extern ZLibError compress(byte[] dest, ref int destLength,
                                    byte[] source, int sourceLength );

        [DllImport("z")]
        static extern ZLibError compress2(byte[] dest, ref int destLength,
                                    byte[] source, int sourceLength, ZLibCompressionLevel level);

        /// <summary>
        /// Same native entry as compress, but with 64-bit lengths.
        /// </summary>
        [DllImport("z", EntryPoint = "compress")]
        static extern ZLibError compress64(byte[] dest, ref long destLength,
                                    byte[] source, long sourceLength);

        [DllImport("z", EntryPoint = "compress2")]
        static extern ZLibError compress2_64(byte[] dest, ref long destLength,
                                    byte[] source, long sourceLength, ZLibCompressionLevel level);

        [DllImport("z", EntryPoint = "uncompress")]
        static extern ZLibError uncompress64(byte[] dest, ref long destLen,
                                    byte[] source, long sourceLen);

        [DllImport("z", EntryPoint = "uncompress")]
        static extern ZLibError uncompress32(byte[] dest, ref int destLen,
                                    byte[] source, int sourceLen);

        public string ZlibVersion()
        {
            // Copies the version text from the pointer that zlib returns.
            return Marshal.PtrToStringAnsi(zlibVersionPtr());
        }

        public ZLibError Compress(byte[] dest, ref int destLength,
                                                byte[] source, int sourceLength)
        {
            if (use_64bit_signature)
            {
                // Example: a capacity of 4096 is passed as 4096L; if zlib writes 1200 bytes,
                // destLength becomes 1200. The written length never exceeds the int capacity
                // passed in.
                long destLength64 = destLength;
                ZLibError result64 = compress64(dest, ref destLength64, source, sourceLength);
                destLength = (int)destLength64;
                return result64;
            }

            // The 32-bit path passes a local copy and writes zlib's result back into destLength.
            int nativeDestLength = destLength;

            ZLibError result = compress(dest, ref nativeDestLength,
                                                source, sourceLength);

            destLength = nativeDestLength;

            return result;
        }

        public ZLibError Compress2(byte[] dest, ref int destLength,
            byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            if (use_64bit_signature)
            {
                long destLength64 = destLength;
                // Same widening as in Compress, with the level passed through to compress2.
                ZLibError result64 = compress2_64(dest, ref destLength64, source, sourceLength, level);
                destLength = (int)destLength64;
                return result64;
            }

            int nativeDestLength = destLength;

            ZLibError result = compress2(dest, ref nativeDestLength, source, sourceLength, level);

            destLength = nativeDestLength;

            return result;
        }

        public ZLibError Uncompress(byte[] dest, ref int destLen,
                                                byte[] source, int sourceLen)
        {
            if (use_64bit_signature)
            {
                long destLen64 = destLen;
                // destLen is both the capacity going in and the inflated size coming out.
                ZLibError result64 = uncompress64(dest, ref destLen64, source, sourceLen);
                destLen = (int)destLen64;
                return result64;
            }
            else
            {
                int destLenCopy = destLen;
                ZLibError result32 = uncompress32(dest, ref destLenCopy, source, sourceLen);
                destLen = destLenCopy;
                return result32;
            }
        }
    }
}
