using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the GetAllSecuredPaths request to the server
    /// </summary>
    public class GetAllSecuredPathsMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the repository id.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the repository id.
        /// </summary>
        /// <value>
        /// The repository id.
        /// </value>
        public long RepId;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The repository id is the only payload of this request.
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
