/*
 * A request for the main branch of one repository. It carries the version header and the
 * repository id, written through SerializeRepId and read back in the same order. Its bytes match
 * GetBranchListMessage exactly, so only the message's own type separates the two on receipt.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMainBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
