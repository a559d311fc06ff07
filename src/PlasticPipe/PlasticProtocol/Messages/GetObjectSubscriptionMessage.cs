/*
 * Encodes a lookup of one user's subscription on one object: version, RepId, a one-byte object
 * type, a 64-bit object id, then the user SEID. Deserialize mirrors that order field for field, so
 * the SEID comes last on both sides.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectSubscriptionMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public ObjectType ObjectType;
        public long ObjectId;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            SerializedObjectManager.SerializeRepId(
                RepId, writer);

            // Type and id are written back to back with no separator, so the reader relies on the
            // type being exactly one byte to find where the id starts.
            writer.WriteByte((byte)ObjectType);
            writer.WriteInt64(ObjectId);

            SerializedSecurityObjectManager.SerializeSEID(
                User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(
                reader);

            ObjectType = (ObjectType)reader.ReadByte();
            ObjectId = reader.ReadInt64();

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
