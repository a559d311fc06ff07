/*
 * Encodes an update to a repository subscription: version, RepId, subscription type and user SEID,
 * read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateSubscriptionMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public SubscriptionType Type;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            SerializedObjectManager.SerializeRepId(
                RepId, writer);

            // The type takes a single byte here, whereas the create request writes it as a
            // four-byte UInt32. For the same values, the two message bodies therefore differ in
            // length.
            writer.WriteByte((byte)Type);

            SerializedSecurityObjectManager.SerializeSEID(
                User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(
                reader);

            Type = (SubscriptionType)reader.ReadByte();

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
