using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request carrying an optional pattern, preceded by its format version.
    /// </summary>
    public class GetSecurityMembersFromPattern : INetworkMessage
    {
        public byte Version = 0;

        public string Pattern;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

			// A presence flag comes first so a null pattern can be sent; if it is false, no string
			// follows and the pattern stays null on read.
			writer.WriteBool(Pattern != null);

			if (Pattern != null)
				writer.WriteString(Pattern);
		}

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

			if (reader.ReadBoolean())
				Pattern = reader.ReadString();
		}
    }
}
