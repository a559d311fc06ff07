using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The version that opens every storage file: an Int16 at the start of the header, before the
    /// Int64 data offset.
    /// </summary>
    internal static class FsVersion
    {
        internal static short Read(PlasticBinaryReader reader)
        {
            return reader.ReadInt16();
        }

        internal static void Write(PlasticBinaryWriter writer, short version)
        {
            writer.WriteInt16(version);
        }
    }
}
