using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the CreateSecuredPath request to the server
    /// </summary>
    public class CreateSecuredPathMessage : INetworkMessage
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
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
		public string Path;
        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>
        /// The tag.
        /// </value>
        public string Tag;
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

            // Field order is repository id, path, tag, then branch ids; Deserialize must read them
            // in the same sequence.
            SerializedObjectManager.SerializeRepId(RepId, writer);
			writer.WriteString(Path);
			writer.WriteString(Tag);
            // No null check here, unlike GetSecuredPathsMessage, so BrIds must be set before
            // serializing.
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
			Path = reader.ReadString();
			Tag = reader.ReadString();
            // An empty holder is created so Deserialize can fill it in from the stream.
            BrIds = new LongArray((long[])null);
            BrIds.Deserialize(reader);
        }
    }
}
