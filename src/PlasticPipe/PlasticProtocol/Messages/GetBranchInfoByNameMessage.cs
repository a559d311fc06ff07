/*
 * A request that fetches a branch by name within a repository. It sends the version header, the
 * repository id through SerializeRepId and then BranchName through WriteString, and Deserialize
 * reads them in that order with ReadString for the name. Only the name distinguishes its payload
 * from the requests by id or by Guid.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchInfoByNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public string BranchName;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(BranchName);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            BranchName = reader.ReadString();
        }
    }
}
