/*
 * Asks for Count new value ids in one organization and namespace for one user. The layout is the
 * method version, the maximum response version byte, the organization, the namespace name, Count
 * as an Int32 and the user's SEID. Deserialize reads these fields in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewValueIdsMessage : INetworkMessage
    {
        public byte Version;
        public byte MaxResponseVersion;
        public string Organization;
        public string NamespaceName;
        public int Count;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteByte(MaxResponseVersion);

            writer.WriteString(Organization == null ?
                string.Empty : Organization);
            writer.WriteString(NamespaceName == null ?
                string.Empty : NamespaceName);

            // Count is sent as a plain 32-bit integer, with no range check in this message.
            writer.WriteInt32(Count);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Count = reader.ReadInt32();

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
