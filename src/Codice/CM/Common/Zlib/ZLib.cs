/*
 * Static front for zlib that picks one platform implementation on first use, caches it in
 * mInstance, and forwards every public call to it. macOS gets ZLibUnix, any other non-Windows
 * platform gets ZLibLinux, and Windows gets ZLibWin64 or ZLibWin32 according to the pointer size.
 */
using Codice.CM.Common.Zlib.Types;
using Codice.CM.Common.Zlib.Win;
using Codice.CM.Common.Zlib.Unix;
using Codice.Utils;

namespace Codice.CM.Common.Zlib
{
    public static class ZLib
    {
        public static string GetZLibVersion()
        {
            return GetZlibInstance().ZlibVersion();
        }

        public static ZLibError Compress(
            byte[] dest, ref int destLength, byte[] source, int sourceLength)
        {
            return GetZlibInstance().Compress(
                dest, ref destLength, source, sourceLength);
        }

        public static ZLibError CompressWithLevel(
            byte[] dest, ref int destLength,
            byte[] source, int sourceLength,
            ZLibCompressionLevel level)
        {
            return GetZlibInstance().Compress2(
                dest, ref destLength, source, sourceLength, level);
        }

        public static ZLibError Uncompress(
            byte[] dest, ref int destLen, byte[] source, int sourceLen)
        {
            return GetZlibInstance().Uncompress(
                dest, ref destLen, source, sourceLen);
        }

        static IZLibCompression GetZlibInstance()
        {
            if (mInstance != null)
                return mInstance;

            // macOS is tested before the generic non-Windows case, so it never falls through to
            // ZLibLinux.
            if (PlatformIdentifier.IsMac())
            {
                mInstance = new ZLibUnix();
                return mInstance;
            }

            if (!PlatformIdentifier.IsWindows())
            {
                mInstance = new ZLibLinux();
                return mInstance;
            }

            // An 8-byte pointer means a 64-bit process, which gets the implementation bound to
            // "zlib64". Otherwise the one bound to "zlib" is used.
            mInstance = Is64BitProcess() ?
                (IZLibCompression)new ZLibWin64() :
                (IZLibCompression)new ZLibWin32();

            return mInstance;
        }

        static bool Is64BitProcess()
        {
            return System.IntPtr.Size == 8;
        }

        /// <summary>
        /// Starts null and is filled by the first call to GetZlibInstance. Later calls return the
        /// cached instance.
        /// </summary>
        static IZLibCompression mInstance = null;
    }
}
