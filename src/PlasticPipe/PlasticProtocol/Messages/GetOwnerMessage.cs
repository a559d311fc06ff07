/*
 * Request asking for the owner of one object, sending only a version byte and that object's info.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetOwnerMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version precedes the object info on the wire, so it must be consumed first.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }
}
