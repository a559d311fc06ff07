using System;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes a Guid into the 16 bytes of a row's fixed Guid field, in Guid.ToByteArray order.
    /// </summary>
    internal static class WriteGuid
    {
        internal static unsafe void ToRowField(Guid guid, byte* field)
        {
            guid.TryWriteBytes(new Span<byte>(field, 16));
        }
    }
}
