/*
 * Request that creates a secured path in a repository. The path, the tag and an array of branch
 * ids follow the version byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateSecuredPathMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string Path;
        public string Tag;
        public long[] BrIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Path);
            writer.WriteString(Tag);
            // LongArray encodes the branch id array, and Deserialize relies on that framing
            // through LongArray.Deserialize, so the two calls must stay paired.
            LongArray.Serialize(BrIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Path = reader.ReadString();
            Tag = reader.ReadString();
            BrIds = LongArray.Deserialize(reader);
        }
    }
}
