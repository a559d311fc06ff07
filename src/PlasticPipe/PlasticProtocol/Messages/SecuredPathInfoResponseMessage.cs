/*
 * Carries one SecuredPathInfo after the version byte. It uses the ObjectSerialization single-item
 * helpers rather than the SecurityHandlerMessagesSerialization ones used by the list response, so
 * its item layout is defined by ObjectSerialization.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecuredPathInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public SecuredPathInfo SecuredPathInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleSecuredPathInfo(SecuredPathInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SecuredPathInfo = ObjectSerialization.DeserializeSingleSecuredPathInfo(reader);
        }
    }
}
