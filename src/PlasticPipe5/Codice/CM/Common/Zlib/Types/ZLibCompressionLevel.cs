/*
 * Mirrors zlib's level constants: 0 stores, 1 fastest, 9 smallest, -1 library default.
 */
namespace PlasticPipe5.Codice.CM.Common.Zlib.Types
{
    /// <summary>
    /// Compression levels.
    /// </summary>
    public enum ZLibCompressionLevel
    {
        Z_NO_COMPRESSION = 0,
        Z_BEST_SPEED = 1,
        Z_BEST_COMPRESSION = 9,
        Z_DEFAULT_COMPRESSION = (-1)
    }
}
