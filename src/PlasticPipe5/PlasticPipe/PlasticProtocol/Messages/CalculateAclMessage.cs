/*
 * Requests an ACL calculation for one object. After the version byte, the ObjectInfo is written
 * and read through SecurityHandlerMessagesSerialization, which owns its layout.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CalculateAclMessage : INetworkMessage
    {
        public byte Version = 0;

        public ObjectInfo ObjInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.
                SerializeObjectInfo(ObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version is read with MethodVersion.Deserialize before the object info, matching
            // the write order in Serialize.
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = (ObjectInfo)SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader);
        }
    }
}
