using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the RemoveInheritance request to the server
    /// </summary>
    public class RemoveInheritanceMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, written ahead of the object and the flag.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the objects to solve the request
        /// </summary>
        public ObjectInfo ObjInfo;
        /// <summary>
        /// Checks if copies of the references must be created
        /// </summary>
        public bool Copy;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The object comes before the flag, and Deserialize reads them in the same order;
            // swapping either side desynchronizes the stream.
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
            writer.WriteBool(Copy);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            Copy = reader.ReadBoolean();
        }
    }
}
