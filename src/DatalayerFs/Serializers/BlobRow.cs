namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One blob of a blob data file: an Int16 compression type, a bool that marks the last
    /// segment, an Int32 length and the data. Data is a buffer that may be longer than Length.
    /// </summary>
    internal struct BlobRow
    {
        internal short Compression;
        internal bool IsLast;
        internal int Length;
        internal byte[] Data;

        /// <summary>
        /// Compression type, last flag and length: the bytes before the data.
        /// </summary>
        internal const int HeaderSize = 7;

        /// <summary>
        /// A blob with no data, for a blob that has nothing stored on disk.
        /// </summary>
        internal static readonly BlobRow Empty = new BlobRow { Data = new byte[0] };
    }
}
