/*
 * Requests a slice of a package identified by GUID. The fields are written as version byte, GUID,
 * 64-bit offset and 32-bit size, and read in the same order. Only version 0 is accepted.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPackageMessage : INetworkMessage
    {
        public byte Version;

        public Guid Guid;
        /// <summary>
        /// A long, so positions beyond the 32-bit range can be expressed, while a single request's
        /// Size is limited to an Int32.
        /// </summary>
        public long Offset;
        public int Size;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt64(Offset);
            writer.WriteInt32(Size);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt64();
            Size = reader.ReadInt32();
        }
    }
}
