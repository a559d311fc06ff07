/*
 * Uploads a data packet of values into one organization and namespace for one user. The layout is
 * the method version, the maximum response version byte, the organization, the namespace name, the
 * packet as a size followed by bytes, and the user's SEID. Serialize releases the packet's buffer
 * in a finally block, whether the write succeeds or fails.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetValuesDataMessage : INetworkMessage
    {
        public byte Version;
        public byte MaxResponseVersion;
        public string Organization;
        public string NamespaceName;
        public DataPacket Packet;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            try
            {
                MethodVersion.Serialize(writer, Version);
                writer.WriteByte(MaxResponseVersion);

                writer.WriteString(Organization == null ?
                    string.Empty : Organization);
                writer.WriteString(NamespaceName == null ?
                    string.Empty : NamespaceName);

                // A null packet is written as size 0. That size is the only thing that stands
                // between the namespace and the SEID.
                SerializeDataPacket.Serialize(Packet, writer);
                SerializedSecurityObjectManager.SerializeSEID(User, writer);
            }
            finally
            {
                if(Packet != null)
                {
                    Packet.ReleaseBuffer();
                }
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            // The packet reads its own bytes. It has to come before the SEID read to keep the
            // fields in step.
            Packet = new DataPacket();
            Packet.InitFromReader(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
