using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the AddInheritance request to the server
    /// </summary>
    public class AddInheritanceMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before both objects.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the objects to solve the request
        /// </summary>
        public ObjectInfo ObjInfo;
        /// <summary>
        /// Gets or sets the Acl Owner object
        /// </summary>
        public ObjectInfo ParentAclOwnerObj;
        /// <summary>
        /// Checks if the permissions must be cleared
        /// </summary>
        public bool ClearPermissions;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The target object goes first and the parent owner second; both use the same
            // encoding, so only their position tells them apart on the receiving side.
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ParentAclOwnerObj, writer);
            // The flag is last, so it is read only after both objects are fully consumed.
            writer.WriteBool(ClearPermissions);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            ParentAclOwnerObj = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            ClearPermissions = reader.ReadBoolean();
        }
    }
}
