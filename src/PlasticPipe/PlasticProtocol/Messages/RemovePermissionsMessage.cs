/*
 * Request removing the permissions that one security entity, given by SEID, holds on an object.
 * The object info precedes the SEID after the version byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RemovePermissionsMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;
        public SEID SEID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            // The SEID is decoded by the same manager that encoded it, which keeps its framing
            // consistent in both directions.
            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
