/*
 * A request that looks up a branch by its Guid within one repository. After the version header
 * come the repository id and the Guid, both written and read through SerializedObjectManager
 * helpers so the two ends share one encoding. Deserialize must read in the order Serialize writes,
 * and it keeps the version it reads.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchInfoByGuidMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public Guid GUID;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            GUID = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
