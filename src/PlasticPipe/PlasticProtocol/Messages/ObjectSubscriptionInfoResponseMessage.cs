/*
 * Returns one object subscription or none. The object id is written first and doubles as a
 * presence marker: a null ObjectSubscriptionInfo is sent as SUBSCRIPTION_NOT_FOUND_ID alone, with
 * no further fields. Deserialize stops after reading that value and sets the field to null.
 * Otherwise the SEID, RepId, object type and reason follow the id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ObjectSubscriptionInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public ObjectSubscriptionInfo ObjectSubscriptionInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            if (ObjectSubscriptionInfo == null)
            {
                writer.WriteInt64(SUBSCRIPTION_NOT_FOUND_ID);
                return;
            }

            writer.WriteInt64(ObjectSubscriptionInfo.ObjectId);

            SerializedSecurityObjectManager.SerializeSEID(
                ObjectSubscriptionInfo.User, writer);

            SerializedObjectManager.SerializeRepId(
                ObjectSubscriptionInfo.RepId, writer);

            writer.WriteByte((byte)ObjectSubscriptionInfo.ObjectType);

            writer.WriteByte((byte)ObjectSubscriptionInfo.Reason);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The id is read before anything else so it can be checked against the marker. For a
            // found subscription, it becomes the ObjectId of the rebuilt object.
            long objectId = reader.ReadInt64();
            if (objectId == SUBSCRIPTION_NOT_FOUND_ID)
            {
                ObjectSubscriptionInfo = null;
                return;
            }

            SEID user = SerializedSecurityObjectManager.DeserializeSEID(reader);

            RepId repId = SerializedObjectManager.DeserializeRepId(reader);

            ObjectType objectType = (ObjectType)reader.ReadByte();

            ObjectSubscriptionReason reason = (ObjectSubscriptionReason)reader.ReadByte();

            // The object is built only after every field has been read, so a read that fails
            // partway leaves the previous ObjectSubscriptionInfo in place.
            ObjectSubscriptionInfo = new ObjectSubscriptionInfo();
            ObjectSubscriptionInfo.User = user;
            ObjectSubscriptionInfo.RepId = repId;
            ObjectSubscriptionInfo.ObjectId = objectId;
            ObjectSubscriptionInfo.ObjectType = objectType;
            ObjectSubscriptionInfo.Reason = reason;
        }

        const int SUBSCRIPTION_NOT_FOUND_ID = -5;
    }
}
