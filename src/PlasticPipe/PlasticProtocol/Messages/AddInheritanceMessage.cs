/*
 * Carries a request that links an object's ACL to a parent ACL owner. It writes a version byte,
 * the target object info, the parent owner's object info and a clear-permissions flag, and reads
 * them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AddInheritanceMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;
        public ObjectInfo ParentAclOwnerObj;
        public bool ClearPermissions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ParentAclOwnerObj, writer);

            writer.WriteBool(ClearPermissions);
        }

        /// <summary>
        /// Fields are read in exactly the order Serialize writes them. Reordering either side
        /// misaligns every later field in the stream.
        /// </summary>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            ParentAclOwnerObj = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            ClearPermissions = reader.ReadBoolean();
        }
    }
}
