using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request to delete a repository, identified only by its repository id.
    /// </summary>
    public class DeleteRepositoryMessage : INetworkMessage
    {
        public byte Version = 0;

        public long RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Uses the shared repository id encoding, so the reader must use DeserializeRepId
            // rather than a raw long read.
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
