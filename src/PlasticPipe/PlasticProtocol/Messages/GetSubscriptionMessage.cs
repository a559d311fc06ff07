/*
 * Encodes a lookup of one user's subscription to a repository: version, RepId and user SEID, read
 * back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSubscriptionMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            SerializedObjectManager.SerializeRepId(
                RepId, writer);

            // The SEID comes last on the wire, so any added field must be placed in the same
            // position in both Serialize and Deserialize.
            SerializedSecurityObjectManager.SerializeSEID(
                User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(
                reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
