using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the DeleteSecuredPath request to the server
    /// </summary>
    public class DeleteSecuredPathMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the ids.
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
        /// Gets or sets the secured path id.
        /// </summary>
        /// <value>
        /// The secured path id.
        /// </value>
        public long SecuredPathId;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Same layout as GetSecuredPathMessage: repository id, then the 64-bit path id.
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(SecuredPathId);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SecuredPathId = reader.ReadInt64();
        }
    }
}
