/*
 * Request removing ACL inheritance from one object, with a Copy flag sent after the object info.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RemoveInheritanceMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;
        public bool Copy;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            // Copy is the last field, and Deserialize reads it in the same position, after the
            // object info.
            writer.WriteBool(Copy);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            Copy = reader.ReadBoolean();
        }
    }
}
