/*
 * Returns the value infos for a key lookup, together with a data packet. Serialize writes the
 * version, the value list and the packet. Its finally block releases the packet's buffer whether
 * the write succeeds or throws. Deserialize creates a fresh DataPacket and lets it fill itself
 * from the reader.
 */
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetKeyValuesWithDataResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<ValueInfo> Values;
        public DataPacket Packet;

        public void Serialize(PlasticBinaryWriter writer)
        {
            try
            {
                MethodVersion.Serialize(writer, Version);

                SerializeValueInfoList.Serialize(Values, writer);

                SerializeDataPacket.Serialize(Packet, writer);
            }
            finally
            {
                // Packet may be null. In that case SerializeDataPacket writes a size of 0, and
                // there is no buffer to release.
                if(Packet != null)
                {
                    Packet.ReleaseBuffer();
                }
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Values = SerializeValueInfoList.Deserialize(reader);

            Packet = new DataPacket();
            Packet.InitFromReader(reader);
        }
    }
}
