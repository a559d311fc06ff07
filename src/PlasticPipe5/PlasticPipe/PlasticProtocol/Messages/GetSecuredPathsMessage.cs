using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the GetSecuredPaths request to the server
    /// </summary>
    public class GetSecuredPathsMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the query fields.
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

            // Field order is repository id, path, tag, then branch ids, the same layout as the
            // create request.
            SerializedObjectManager.SerializeRepId(RepId, writer);
			writer.WriteString(Path);
			writer.WriteString(Tag);

            // A missing branch list is replaced with an empty holder so that something is always
            // written; this also assigns the field as a side effect.
            if (BrIds == null)
                BrIds = new LongArray((long[])null);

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
            // On read, BrIds is never null; it is always a fresh holder filled from the stream.
            BrIds = new LongArray((long[])null);
            BrIds.Deserialize(reader);
        }
    }
}
