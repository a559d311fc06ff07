/*
 * Request assigning an owner, given as a SEID, to an object. The object info comes first after the
 * version byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetOwnerMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;
        public SEID Owner;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(Owner, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            // The owner is read with the SEID decoder that matches the writer.
            Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
