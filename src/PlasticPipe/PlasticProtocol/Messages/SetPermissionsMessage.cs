/*
 * Request setting one security entity's permissions on an object. After the object info and SEID
 * it sends four permission sets: granted, denied, override granted and override denied.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetPermissionsMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;
        public SEID SEID;
        public Permissions PermissionsGranted;
        public Permissions PermissionsDenied;
        public Permissions PermissionsOverrideGranted;
        public Permissions PermissionsOverrideDenied;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);

            // Each Permissions value travels as a 32-bit integer cast from the enum. All four
            // share one type, so only their order distinguishes them on the wire.
            writer.WriteInt32((int)PermissionsGranted);
            writer.WriteInt32((int)PermissionsDenied);
            writer.WriteInt32((int)PermissionsOverrideGranted);
            writer.WriteInt32((int)PermissionsOverrideDenied);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);

            // The four values are read in write order, and each is cast back to Permissions with
            // its integer value unchanged.
            PermissionsGranted = (Permissions)reader.ReadInt32();
            PermissionsDenied = (Permissions)reader.ReadInt32();
            PermissionsOverrideGranted = (Permissions)reader.ReadInt32();
            PermissionsOverrideDenied = (Permissions)reader.ReadInt32();
        }
    }
}
