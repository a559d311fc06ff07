/*
 * Sets permissions for one security entity on one object. After the version byte come the
 * ObjectInfo, the SEID and four Permissions values, each value written as a 32-bit int and read
 * back in the same order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SetPermissionsMessage : INetworkMessage
    {
        public byte Version = 0;

        public ObjectInfo ObjInfo;
        public SEID SEID;
        /// <summary>
        /// The four Permissions fields travel in a fixed order: granted, denied, override granted,
        /// override denied. Swapping two writes on one side silently swaps those values on the
        /// other.
        /// </summary>
        public Permissions PermissionsGranted;
        public Permissions PermissionsDenied;
        public Permissions PermissionsOverrideGranted;
        public Permissions PermissionsOverrideDenied;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.
                SerializeObjectInfo(ObjInfo, writer);
            SerializedSecurityObjectManager.
                SerializeSEID(SEID, writer);
            writer.WriteInt((int)PermissionsGranted);
            writer.WriteInt((int)PermissionsDenied);
            writer.WriteInt((int)PermissionsOverrideGranted);
            writer.WriteInt((int)PermissionsOverrideDenied);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
            // Casting an int to an enum in C# never fails, so any 32-bit value read here becomes a
            // Permissions value without validation.
            PermissionsGranted = (Permissions)reader.ReadInt32();
            PermissionsDenied = (Permissions)reader.ReadInt32();
            PermissionsOverrideGranted = (Permissions)reader.ReadInt32();
            PermissionsOverrideDenied = (Permissions)reader.ReadInt32();
        }
    }
}
