/*
 * Mirrors zlib's return codes: Z_OK is zero, the other two positive codes report stream states,
 * and negative codes report failures.
 */
namespace PlasticPipe5.Codice.CM.Common.Zlib.Types
{
    /// <summary>
    /// Return types.
    /// </summary>
    public enum ZLibError
    {
        Z_OK = 0,
        Z_STREAM_END = 1,
        Z_NEED_DICT = 2,
        Z_ERRNO = (-1),
        Z_STREAM_ERROR = (-2),
        Z_DATA_ERROR = (-3),
        Z_MEM_ERROR = (-4),
        Z_BUF_ERROR = (-5),
        Z_VERSION_ERROR = (-6)
    }
}
