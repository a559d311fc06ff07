/*
 * Encodes a secured path query by repository, path, tag and an optional list of branch ids. A null
 * list is written as the Int32 -1 in place of the array, and the reader checks that marker before
 * reading any array contents.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSecuredPathsMessage : INetworkMessage
    {
        public byte Version = 1;

        public Codice.CM.Common.RepId RepId;
        public string Path;
        public string Tag;
        public long[] BrIds;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // With BrIds set the header byte is 0; with BrIds null it is Version, which defaults
            // to 1. The reader accepts either value and does not branch on it, relying on the -1
            // marker instead.
            MethodVersion.Serialize(
                writer,
                BrIds == null ? Version : (byte)0);

            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(
                RepId, writer);

            writer.WriteString(Path);

            writer.WriteString(Tag);

            if (BrIds == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            Codice.CM.Common.Serialization.LongArray.Serialize(
                BrIds, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(
                reader);

            Path = reader.ReadString();

            Tag = reader.ReadString();

            // This Int32 is either the -1 marker or the count at the head of the
            // LongArray.Serialize output. In the second case, DeserializeForLength reads the rest
            // of the array.
            int brIdsLength = reader.ReadInt32();
            if (brIdsLength == -1)
            {
                BrIds = null;
                return;
            }

            BrIds = Codice.CM.Common.Serialization.LongArray.DeserializeForLength(
                reader, brIdsLength);
        }
    }
}
