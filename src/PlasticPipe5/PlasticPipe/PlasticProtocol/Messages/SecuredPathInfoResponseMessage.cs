using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;
using System;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to receive Secured path information
    /// </summary>
    public class SecuredPathInfoResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this reply, sent before the path info.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the SecuredPathInfo.
        /// </summary>
        /// <value>
        /// The SecuredPathInfo.
        /// </value>
        public SecuredPathInfo SecuredPathInfo;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Uses the single-item helper from ObjectSerialization, while the list reply uses
            // SecurityHandlerMessagesSerialization; both sides must use the matching pair.
            ObjectSerialization.SerializeSingleSecuredPathInfo(SecuredPathInfo, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            SecuredPathInfo = ObjectSerialization.DeserializeSingleSecuredPathInfo(reader);
        }
    }
}
