/*
 * Wraps a DataPacket as a version byte, an Int32 length and that many raw bytes, and a null packet
 * becomes a lone zero length. Deserialize hands every byte after the version to
 * DataPacket.InitFromReader.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DataPacketMessage : INetworkMessage
    {
        public byte Version;
        public DataPacket DataPacket;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            try
            {
                MethodVersion.Serialize(writer, Version);

                if (DataPacket == null)
                {
                    writer.WriteInt32(0);
                    return;
                }

                // Only the first GetSize() bytes of the buffer are sent, so any spare room in a
                // larger buffer stays off the wire.
                byte[] info = DataPacket.GetBuffer();

                writer.WriteInt32((int)(DataPacket.GetSize()));

                writer.WriteBytes(info, 0, (int)DataPacket.GetSize());
            }
            finally
            {
                // The finally releases the buffer whether or not the length and byte writes
                // succeeded.
                if (DataPacket != null)
                    DataPacket.ReleaseBuffer();
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            DataPacket = new DataPacket();
            DataPacket.InitFromReader(reader);
        }
    }
}
