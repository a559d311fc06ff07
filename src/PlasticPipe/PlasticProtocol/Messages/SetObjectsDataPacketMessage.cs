/*
 * Stores several objects' data as one packet. It is sent as the version byte, the repository id,
 * an Int32 size and the first size bytes of the packet's buffer, and the read side is handed to
 * DataPacket.InitFromReader.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SetObjectsDataPacketMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal DataPacket Data;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Data must be non-null. The size written and the byte count sent both come from the
            // same GetSize() value.
            writer.WriteInt32((int)Data.GetSize());
            writer.WriteBytes(Data.GetBuffer(), 0, (int)Data.GetSize());
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Data = new DataPacket();
            Data.InitFromReader(reader);
        }
    }
}
