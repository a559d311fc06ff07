/*
 * Returns a list of object subscriptions, preceded by an Int32 count. Each item is sent inline as
 * user SEID, RepId, a one-byte object type, a 64-bit object id and a one-byte reason. Deserialize
 * reads that many items in the same field order and rebuilds each ObjectSubscriptionInfo. This
 * item order differs from ObjectSubscriptionInfoResponseMessage, which puts the object id first.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ObjectSubscriptionInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<ObjectSubscriptionInfo> ObjectSubscriptionInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            // The count is read from the list, so the list must be non-null. An empty list writes
            // a count of 0 and no items.
            writer.WriteInt32(ObjectSubscriptionInfoList.Count);
            foreach (ObjectSubscriptionInfo item in ObjectSubscriptionInfoList)
            {
                SerializedSecurityObjectManager.SerializeSEID(
                    item.User, writer);

                SerializedObjectManager.SerializeRepId(
                    item.RepId, writer);

                writer.WriteByte((byte)item.ObjectType);

                writer.WriteInt64(item.ObjectId);

                writer.WriteByte((byte)item.Reason);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int objectSubscriptionInfoListCount = reader.ReadInt32();
            // A new list is created on every read, so a count of 0 yields an empty list rather
            // than null.
            ObjectSubscriptionInfoList = new List<ObjectSubscriptionInfo>();

            for (int i = 0; i < objectSubscriptionInfoListCount; i++)
            {
                ObjectSubscriptionInfo item = new ObjectSubscriptionInfo();

                item.User = SerializedSecurityObjectManager.DeserializeSEID(
                    reader);

                item.RepId = SerializedObjectManager.DeserializeRepId(
                    reader);

                item.ObjectType = (ObjectType)(reader.ReadByte());

                item.ObjectId = reader.ReadInt64();

                item.Reason = (ObjectSubscriptionReason)(reader.ReadByte());

                ObjectSubscriptionInfoList.Add(item);
            }
        }
    }
}
