/*
 * Writes a data packet as an Int32 size followed by that many bytes from its buffer. A null packet
 * is written as size 0 with no bytes, so a missing packet and an empty one look the same on the
 * wire.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class SerializeDataPacket
    {
        internal static void Serialize(
            DataPacket packet,
            PlasticBinaryWriter writer)
        {
            if(packet == null)
            {
                writer.WriteInt32(0);
                return;
            }

            int size = (int)packet.GetSize();
            byte[] buffer = packet.GetBuffer();

            writer.WriteInt32(size);
            writer.WriteBytes(buffer, 0, size);
        }
    }
}
