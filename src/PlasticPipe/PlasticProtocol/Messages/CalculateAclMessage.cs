/*
 * Request naming one object whose ACL is to be calculated. Only the version byte and the object
 * info travel.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CalculateAclMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
        }

        /// <summary>
        /// Version is read first because Serialize writes it first, and the object info follows
        /// directly after it.
        /// </summary>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }
}
