/*
 * Encodes a query that identifies one object by repository, type and id, with no user field:
 * version, RepId, a one-byte object type and a 64-bit id, read back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetAllObjectSubscriptionsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public ObjectType ObjectType;
        public long ObjectId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            SerializedObjectManager.SerializeRepId(
                RepId, writer);

            // The object type takes one byte, so the enum value must fit in 0 to 255 to
            // round-trip.
            writer.WriteByte((byte)ObjectType);

            writer.WriteInt64(ObjectId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(
                reader);

            ObjectType = (ObjectType)reader.ReadByte();

            ObjectId = reader.ReadInt64();
        }
    }
}
