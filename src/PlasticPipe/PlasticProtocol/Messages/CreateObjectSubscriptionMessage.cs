/*
 * Encodes a request to create a subscription on one object in a repository as a fixed sequence of
 * fields: version, RepId, object type as one byte, a 64-bit object id, the user SEID, and the
 * reason as one byte. Deserialize reads the fields in exactly that order, so changing the order in
 * either method breaks the other.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateObjectSubscriptionMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public ObjectType ObjectType;
        public long ObjectId;
        public SEID User;
        public ObjectSubscriptionReason Reason;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            SerializedObjectManager.SerializeRepId(
                RepId, writer);

            // Only the low byte of the enum is sent, and Deserialize casts that byte straight back
            // to ObjectType.
            writer.WriteByte((byte)ObjectType);

            writer.WriteInt64(ObjectId);

            SerializedSecurityObjectManager.SerializeSEID(
                User, writer);

            writer.WriteByte((byte)Reason);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(
                reader);

            ObjectType = (ObjectType)reader.ReadByte();

            ObjectId = reader.ReadInt64();

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);

            Reason = (ObjectSubscriptionReason)reader.ReadByte();
        }
    }
}
