/*
 * Sends a merge source and a comment as a versioned message. The merge source writes itself first,
 * and the comment string follows it.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MergeToMessage : INetworkMessage
    {
        public SerializedMergeSource MergeSource;
        public string Comment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            MergeSource.Serialize(writer);
            writer.WriteString(Comment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            MergeSource = new SerializedMergeSource(null);
            MergeSource.Deserialize(reader);
            // The comment is read only after the merge source has consumed its own bytes, so any
            // change to what SerializedMergeSource writes shifts where this string starts.
            Comment = reader.ReadString();
        }

        public byte Version = 0;
    }
}
