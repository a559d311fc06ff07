namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A row read from a data file together with the byte offset where it starts.
    /// </summary>
    internal struct RowWithOffset<T> where T : struct
    {
        internal T Row;
        internal long Offset;
    }
}
