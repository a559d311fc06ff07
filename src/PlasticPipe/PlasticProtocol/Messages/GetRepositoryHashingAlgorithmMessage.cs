/*
 * Carries a repository id behind a version-0 method header, and is read back in the same order it
 * is written.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRepositoryHashingAlgorithmMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Only version 0 is read, so the RepId immediately follows the version with no extra
            // fields between.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
