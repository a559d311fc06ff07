/*
 * Requests a slice of a package identified by Guid. Offset and Size follow the Guid, so a caller
 * can fetch a large package in pieces.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetPackageMessage : INetworkMessage   
    {
        public byte Version = 0;

        public Guid Guid;
        public int Offset;
        public int Size;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            // Offset and Size are 32-bit ints on the wire, so a single request cannot reach beyond
            // int.MaxValue.
            writer.WriteInt(Offset);
            writer.WriteInt(Size);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt32();
            Size = reader.ReadInt32();
        }
    }
}
