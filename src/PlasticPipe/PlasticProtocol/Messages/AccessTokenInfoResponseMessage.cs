/*
 * Wraps one AccessTokenInfo for transport. Serialize writes the version byte and then hands the
 * object to SecurityHandlerMessagesSerialization. Deserialize reads the same two parts in the same
 * order, so that helper pair defines the body layout.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AccessTokenInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public AccessTokenInfo AccessTokenInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.
                SerializeSingleAccessTokenInfo(AccessTokenInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            AccessTokenInfo = SecurityHandlerMessagesSerialization.
                DeserializeSingleAccessTokenInfo(reader);
        }
    }
}
