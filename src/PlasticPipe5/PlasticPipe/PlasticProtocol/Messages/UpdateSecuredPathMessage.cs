using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the UpdateSecuredPath request to the server
    /// </summary>
    public class UpdateSecuredPathMessage : INetworkMessage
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
        /// Gets or sets the branch ids.
        /// </summary>
        /// <value>
        /// The branch ids.
        /// </value>
        public LongArray BrIds;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The secured path id is written as a raw 64-bit value, not through the repository id
            // helper.
            writer.WriteLong(SecuredPathId);
            // BrIds must be set before serializing; it is not null-checked here.
            BrIds.Serialize(writer);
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
            // An empty holder is created and then filled from the stream.
            BrIds = new LongArray((long[])null);
            BrIds.Deserialize(reader);
        }
    }
}
