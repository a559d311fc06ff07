using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the ReplaceInheritance request to the server
    /// </summary>
    public class ReplaceInheritanceMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the three objects.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the objects to solve the request
        /// </summary>
        public ObjectInfo ObjInfo;
        /// <summary>
        /// Gets or sets the source object
        /// </summary>
        public ObjectInfo SrcObjInfo;
        /// <summary>
        /// Gets or sets the destination object
        /// </summary>
        public ObjectInfo DstObjInfo;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Three objects of the same type follow one another, target then source then
            // destination; their meaning rests only on this order, which Deserialize repeats.
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(SrcObjInfo, writer);
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(DstObjInfo, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            SrcObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            DstObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }
}
