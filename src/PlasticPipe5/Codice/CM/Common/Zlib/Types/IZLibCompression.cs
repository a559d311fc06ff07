namespace PlasticPipe5.Codice.CM.Common.Zlib.Types
{
    /// <summary>
    /// Compression library is based on ZLib C-library.
    /// It's thread safe as long as no operations are executed in parallel on the 
    /// same compress and uncompress instances.
    /// </summary>
    public interface IZLibCompression
    {
        /// <summary>
        /// Return the ZLib version.
        /// </summary>
        string ZlibVersion();

        /// <summary>
        /// Compresses with the default level; destLength is the capacity of dest on input and the
        /// written size on output.
        /// </summary>
        ZLibError Compress(byte[] dest, ref int destLength,
                   byte[] source, int sourceLength);

        /// <summary>
        /// Compress a buffer with a specific compression level.
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="destLength"></param>
        /// <param name="source"></param>
        /// <param name="sourceLength"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        ZLibError Compress2(byte[] dest, ref int destLength,
                    byte[] source, int sourceLength,
                    ZLibCompressionLevel level);

        /// <summary>
        /// Decompress data
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="destLen"></param>
        /// <param name="source"></param>
        /// <param name="sourceLen"></param>
        /// <returns></returns>
        ZLibError Uncompress(byte[] dest, ref int destLen,
                     byte[] source, int sourceLen);
    }
}
