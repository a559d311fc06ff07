/*
 * Declares a wrapper over the zlib compress, compress2 and uncompress calls, along with matching
 * level and error enums. Each call reads sourceLength bytes from source and writes into dest. It
 * takes destLength by ref so that the call can report back the number of bytes it produced.
 * Callers check the returned ZLibError, where Z_OK is zero and every failure is negative.
 */
namespace Codice.CM.Common.Zlib.Types
{
    public interface IZLibCompression
    {
        string ZlibVersion();

        ZLibError Compress(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength);

        ZLibError Compress2(
            byte[] dest,
            ref int destLength,
            byte[] source,
            int sourceLength,
            ZLibCompressionLevel level);

        ZLibError Uncompress(
            byte[] dest,
            ref int destLen,
            byte[] source,
            int sourceLen);
    }

    public enum ZLibCompressionLevel
    {
        Z_NO_COMPRESSION = 0,
        Z_BEST_SPEED = 1,
        Z_BEST_COMPRESSION = 9,
        /// <summary>
        /// The value -1 is a marker that asks for zlib's default level, not a level on the 0 to 9
        /// scale.
        /// </summary>
        Z_DEFAULT_COMPRESSION = -1
    }

    public enum ZLibError
    {
        Z_OK = 0,
        Z_STREAM_END = 1,
        Z_NEED_DICT = 2,
        /// <summary>
        /// Every negative value is a failure, while Z_STREAM_END and Z_NEED_DICT are positive
        /// status codes.
        /// </summary>
        Z_ERRNO = -1,
        Z_STREAM_ERROR = -2,
        Z_DATA_ERROR = -3,
        Z_MEM_ERROR = -4,
        Z_BUF_ERROR = -5,
        Z_VERSION_ERROR = -6
    }
}
