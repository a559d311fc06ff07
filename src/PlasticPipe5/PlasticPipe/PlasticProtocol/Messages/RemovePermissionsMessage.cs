/*
 * Removes permissions for one security entity on one object. After the version byte, the
 * ObjectInfo is written through SecurityHandlerMessagesSerialization and the SEID through
 * SerializedSecurityObjectManager, and Deserialize reads them in that order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class RemovePermissionsMessage : INetworkMessage
    {
        public byte Version = 0;

        public ObjectInfo ObjInfo;
        public SEID SEID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.
                SerializeObjectInfo(ObjInfo, writer);
            SerializedSecurityObjectManager.
                SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = (ObjectInfo)SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader);
            // The SEID follows the object info, so the object info deserializer must consume
            // exactly what its serializer wrote before this read starts.
            SEID = SerializedSecurityObjectManager.
                DeserializeSEID(reader);
        }
    }
}
