/*
 * Carries a merge source with a leading version byte. Serialize and Deserialize must make the same
 * version checks in the same order. Version 2 turns on one extra merge-source field and version 3
 * another. Version 3 also switches hashes from string to binary and appends the maximum response
 * version after the merge source.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class CalculateMergeMessage : INetworkMessage
    {
        internal byte Version = 3;
        internal byte MaxResponseVersion = 4;

        internal MergeSource MergeSource;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeMergeSource.Serialize(
                MergeSource,
                Version >= 2,
                Version >= 3,
                Version >= 3 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash,
                writer);

            if (Version >= 3)
                writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            MergeSource = SerializeMergeSource.Deserialize(
                Version >= 2,
                Version >= 3,
                Version >= 3 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash,
                reader);

            // Versions before 3 carry no response-version byte, so one is inferred: 0 gives 0, and
            // 1 or 2 give 1. Version 3 reads the byte that Serialize wrote after the merge source.
            MaxResponseVersion = Version switch
            {
                0 => 0,
                1 or 2 => 1,
                _ => reader.ReadByte()
            };
        }
    }
}
