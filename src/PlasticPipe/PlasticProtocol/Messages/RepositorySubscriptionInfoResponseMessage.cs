/*
 * Returns a repository subscription or none, prefixed with a presence byte. A present subscription
 * is sent as 1 followed by RepId, user SEID and a one-byte subscription type; null is sent as 0
 * alone. Deserialize treats only 0 as absent, so any other flag value leads it to read the full
 * record.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RepositorySubscriptionInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public SubscriptionInfo SubscriptionInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            writer.WriteByte((byte)(SubscriptionInfo != null ? 1 : 0));
            if (SubscriptionInfo == null)
                return;

            SerializedObjectManager.SerializeRepId(
                SubscriptionInfo.RepId, writer);

            SerializedSecurityObjectManager.SerializeSEID(
                SubscriptionInfo.User, writer);

            writer.WriteByte((byte)SubscriptionInfo.SubscriptionType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            if (reader.ReadByte() == 0) {
                SubscriptionInfo = null;
                return;
            }

            RepId repId = SerializedObjectManager.DeserializeRepId(reader);

            SEID user = SerializedSecurityObjectManager.DeserializeSEID(reader);

            SubscriptionInfo = new SubscriptionInfo();
            SubscriptionInfo.User = user;
            SubscriptionInfo.RepId = repId;
            // The type is read last because it was written after the SEID. Reading it here keeps
            // the stream order, even though it is assigned after User and RepId.
            SubscriptionInfo.SubscriptionType = (SubscriptionType)reader.ReadByte();
        }
    }
}
