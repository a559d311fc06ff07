/*
 * Sends a block of object data for a Guid in a repository. The Guid and repository id come first,
 * then a size-prefixed copy of the DataPacket buffer.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationSetObjectDataMessage : INetworkMessage   
    {
        public byte Version = 0;

        public Guid Guid;
        public long RepId;
        public DataPacket Data;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // GetSize is cast to int, so the packet size must fit in an int. The buffer is written
            // from index 0 for that many bytes.
            writer.WriteInt((int)Data.GetSize());
            writer.WriteBytes(Data.GetBuffer(), 0, (int)Data.GetSize());
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // Reading the size prefix and bytes back is left to DataPacket.InitFromReader, which
            // must follow the layout written above.
            Data = new DataPacket();
            Data.InitFromReader(reader);
        }
    }
}
