/*
 * Writes a Guid as its 16-byte ToByteArray form and reads exactly 16 bytes back into a Guid.
 */
using System;

namespace Codice.CM.Common.Serialization
{
    public static class SerializedGuid
    {
        public static void Serialize(Guid guid, PlasticBinaryWriter writer)
        {
            writer.WriteBytes(guid.ToByteArray());
        }

        public static Guid Deserialize(PlasticBinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(16);
            return new Guid(bytes);
        }
    }
}
