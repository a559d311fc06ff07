/*
 * Exposes LZ4 compression and decompression over raw byte pointers, routing each call to a native
 * library chosen at run time. On Windows, the x86 or x64 DLL is picked from the process pointer
 * size; elsewhere, the system liblz4 is used. High compression is bound only for the Windows
 * libraries. Callers own the buffers, must keep them fixed in memory during the call, and must
 * size them to the limits passed in.
 */
using System;
using System.Runtime.InteropServices;

using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Lz4
{
    public static class Lz4Api
    {
        const string LZ4_X86_DLL = "lz4X86.dll";
        const string LZ4_X64_DLL = "lz4X64.dll";

        const string LZ4_UNIX = "liblz4";

        #region Windows

        /// <summary>
        /// Both Windows DLLs expose the same wrapper entry point names, so each architecture needs
        /// its own set of declarations. DllImport loads the library on the first call, so a missing
        /// DLL fails only when that branch is first taken.
        /// </summary>
        [DllImport(LZ4_X86_DLL, EntryPoint = "dll_LZ4_compress", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int LZ4_compress_x86(
            byte* source,
            byte* destination,
            int sourceSize,
            int maxDestSize);

        [DllImport(LZ4_X86_DLL, EntryPoint = "dll_LZ4_compressHC", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int LZ4_compressHC_x86(
            byte* source,
            byte* destination,
            int size);

        [DllImport(LZ4_X86_DLL, EntryPoint = "dll_LZ4_uncompress", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int LZ4_uncompress_x86(
            byte* source,
            byte* destination,
            int compressedSize,
            int maxDecompressedSize);

        [DllImport(LZ4_X64_DLL, EntryPoint = "dll_LZ4_compress", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int LZ4_compress_x64(
            byte* source,
            byte* destination,
            int sourceSize,
            int maxDestSize);

        [DllImport(LZ4_X64_DLL, EntryPoint = "dll_LZ4_compressHC", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int LZ4_compressHC_x64(
            byte* source,
            byte* destination,
            int size);

        [DllImport(LZ4_X64_DLL, EntryPoint = "dll_LZ4_uncompress", CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int LZ4_uncompress_x64(
            byte* source,
            byte* destination,
            int compressedSize,
            int maxDecompressedSize);

        #endregion

        #region Linux & macOS

        /// <summary>
        /// On Linux and macOS, the standard liblz4 functions are bound directly.
        /// LZ4_compress_default returns the compressed size, or 0 if the output does not fit.
        /// LZ4_decompress_safe returns the decompressed size, or a negative value for malformed
        /// input.
        /// </summary>
        [DllImport(LZ4_UNIX, EntryPoint = "LZ4_compress_default")]
        static extern unsafe int LZ4_compress_default(
            byte* source,
            byte* destination,
            int sourceSize,
            int maxDestSize);

        [DllImport(LZ4_UNIX, EntryPoint = "LZ4_decompress_safe")]
        static extern unsafe int LZ4_decompress_safe(
            byte* source,
            byte* destination,
            int compressedSize,
            int maxDecompressedSize);

        #endregion

        /// <summary>
        /// Returns whatever the chosen native function returns; no result is checked here, so
        /// callers must handle a failure value themselves.
        /// </summary>
        public static unsafe int LZ4_compress(
            byte* source,
            byte* destination,
            int sourceSize,
            int maxDestSize)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                {
                    return LZ4_compress_x64(source, destination, sourceSize, maxDestSize);
                }

                return LZ4_compress_x86(source, destination, sourceSize, maxDestSize);
            }

            return LZ4_compress_default(source, destination, sourceSize, maxDestSize);
        }

        public static unsafe int LZ4_compressHC(
            byte* source,
            byte* destination,
            int size)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                {
                    return LZ4_compressHC_x64(source, destination, size);
                }

                return LZ4_compressHC_x86(source, destination, size);
            }

            // Any call on a non-Windows platform throws, so callers there need LZ4_compress
            // instead.
            throw new NotImplementedException("High compression is not yet available on Unix-alike OSs.");
        }

        public static unsafe int LZ4_uncompress(
            byte* source,
            byte* destination,
            int compressedSize,
            int maxDecompressedSize)
        {
            if (PlatformIdentifier.IsWindows())
            {
                if (Is64BitProcess())
                {
                    return LZ4_uncompress_x64(source, destination, compressedSize, maxDecompressedSize);
                }

                return LZ4_uncompress_x86(source, destination, compressedSize, maxDecompressedSize);
            }

            // On Linux and macOS this goes to the bounds-checked decoder, which never writes more
            // than maxDecompressedSize bytes into destination.
            return LZ4_decompress_safe(source, destination, compressedSize, maxDecompressedSize);
        }

        /// <summary>
        /// Pointer size is 8 bytes in a 64-bit process and 4 in a 32-bit one, so this picks the DLL
        /// that matches the process, not the operating system.
        /// </summary>
        static bool Is64BitProcess()
        {
            return IntPtr.Size == 8;
        }
    }
}
