using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the GetOwner request to the server
    /// </summary>
    public class GetOwnerMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the object.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the object to solve the request
        /// </summary>
        public ObjectInfo ObjInfo;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The only payload is the object whose owner is requested.
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
        }
    }
}
