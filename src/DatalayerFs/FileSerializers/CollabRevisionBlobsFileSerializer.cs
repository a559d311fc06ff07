namespace DatalayerFs
{
    /// <summary>
    /// The collab revision blobs data file: version 1, rows of one int revision id (-1 marks a
    /// removed slot), as CollabRevisionBlobsReader and CollabRevisionBlobsWriter read them.
    /// </summary>
    internal static class CollabRevisionBlobsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = sizeof(int);
    }
}
