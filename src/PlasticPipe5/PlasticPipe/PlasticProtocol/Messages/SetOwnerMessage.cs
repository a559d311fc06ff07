using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the SetOwner request to the server
    /// </summary>
    public class SetOwnerMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the object and owner.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the object to solve the request
        /// </summary>
        public ObjectInfo ObjInfo;
        /// <summary>
        /// Gets or sets the owner
        /// </summary>
        public SEID Owner;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The object is written before the owner, matching the read order in Deserialize.
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
            SerializedSecurityObjectManager.SerializeSEID(Owner, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
