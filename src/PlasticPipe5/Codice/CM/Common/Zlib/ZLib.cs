/*
 * Static entry point for zlib: the binding is chosen once, when the class is first used, and every
 * call is forwarded to it. Non-Windows platforms get the Unix binding; Windows gets the 64-bit or
 * 32-bit library by pointer size.
 */
using System;// IntPtr
using System.Runtime.InteropServices;// Marshal

using PlasticPipe5.Codice.CM.Common.Zlib.Types;
using PlasticPipe5.Codice.CM.Common.Zlib.Unix;
using PlasticPipe5.Codice.CM.Common.Zlib.Win;

namespace PlasticPipe5.Codice.CM.Common.Zlib
{
    public class ZLib
    {
        /// <summary>
        /// Fixed for the life of the process, so every call uses the same native library.
        /// </summary>
        static readonly IZLibCompression mInstance = GetZlibInstance();

        public static string GetZLibVersion()
        {
            return mInstance.ZlibVersion();
        }

        public static ZLibError Compress(byte[] dest, ref int destLength,
            byte[] source, int sourceLength)
        {
            return mInstance.Compress(dest, ref destLength, source, sourceLength);
        }

        /// <summary>
        /// Maps to zlib's compress2, which takes an explicit level.
        /// </summary>
        public static ZLibError CompressWithLevel(byte[] dest, ref int destLength,
            byte[] source, int sourceLength, ZLibCompressionLevel level)
        {
            return mInstance.Compress2(dest, ref destLength, source, sourceLength, level);
        }

        public static ZLibError Uncompress(byte[] dest, ref int destLen,
            byte[] source, int sourceLen)
        {
            return mInstance.Uncompress(dest, ref destLen, source, sourceLen);
        }

        static IZLibCompression GetZlibInstance()
        {
            if (!IsWindows())
                return new ZLibUnix();

            if (Is64BitProcess())
                return new ZLibWin64();

            return new ZLibWin32();
        }

        static bool IsWindows()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.WinCE:
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                    return true;

                // Any other platform value, such as Unix or MacOSX, counts as non-Windows.
                default:
                    return false;
            }
        }

        static bool Is64BitProcess()
        {
            // Eight-byte pointers mean a 64-bit process.
            if (IntPtr.Size == 8)
                return true;

            return false;
        }
    }
}
