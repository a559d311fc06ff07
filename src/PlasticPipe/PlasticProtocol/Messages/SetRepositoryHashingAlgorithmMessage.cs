/*
 * Writes a version-0 header, a repository id and a single byte for the hash algorithm, and reads
 * them back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetRepositoryHashingAlgorithmMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public HashAlgorithmType HashAlgorithm;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The enum goes on the wire as one byte, so only its low eight bits survive.
            writer.WriteByte((byte)HashAlgorithm);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The cast back does not check that the byte names a defined HashAlgorithmType member.
            HashAlgorithm = (HashAlgorithmType) reader.ReadByte();
        }
    }
}
