/*
 * Encodes a request to create a repository subscription for a user: version, RepId, subscription
 * type and user SEID, read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateSubscriptionMessage : INetworkMessage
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

            // The type is narrowed to a byte and then widened to a four-byte UInt32 on the wire.
            // Deserialize reads the UInt32 and narrows it back through byte, so only values 0 to
            // 255 survive the round trip.
            writer.WriteUInt32((byte)Type);

            SerializedSecurityObjectManager.SerializeSEID(
                User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(
                reader);

            Type = (SubscriptionType)(byte)(reader.ReadUInt32());

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
