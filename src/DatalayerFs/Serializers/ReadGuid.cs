using System;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the 16 bytes of a row's fixed Guid field, in Guid.ToByteArray order.
    /// </summary>
    internal static class ReadGuid
    {
        internal static unsafe Guid FromRowField(byte* field)
        {
            return new Guid(new ReadOnlySpan<byte>(field, 16));
        }
    }
}
