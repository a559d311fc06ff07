/*
 * Request that replaces inheritance on an object. After the version byte it sends three object
 * infos in order: the target object, a source and a destination.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplaceInheritanceMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;
        public ObjectInfo SrcObjInfo;
        public ObjectInfo DstObjInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(SrcObjInfo, writer);

            // All three infos share one encoding, so only their position tells them apart.
            // Reordering the writes or the reads would silently swap source and destination.
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(DstObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            SrcObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);

            DstObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }
}
