namespace DatalayerFs.Utils.Helpers
{
    /// <summary>
    /// How a Guid is stored in the data files: its 16 bytes in Guid.ToByteArray order.
    /// </summary>
    internal static class GuidSerializer
    {
        internal const int GUID_SIZE = 16;
    }
}
