using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;
using System;
using System.Collections.Generic;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to receive Secured path information list
    /// </summary>
    public class SecuredPathInfoListResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this reply, sent before the list.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the Secured paths info.
        /// </summary>
        /// <value>
        /// The Secured paths info.
        /// </value>
        public IList<SecuredPathInfo> SecPathInfoList;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // How empty or null lists are handled is left entirely to the list helper.
            SecurityHandlerMessagesSerialization.SerializeSecuredPathInfoList(SecPathInfoList, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            SecPathInfoList = SecurityHandlerMessagesSerialization.DeserializeSecuredPathInfoList(reader);
        }
    }
}
