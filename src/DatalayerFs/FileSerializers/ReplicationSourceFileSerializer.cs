namespace DatalayerFs
{
    /// <summary>
    /// The replication source file: version 1.
    /// </summary>
    internal static class ReplicationSourceFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
