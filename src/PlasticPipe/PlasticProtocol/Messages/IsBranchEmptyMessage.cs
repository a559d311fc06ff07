/*
 * A request that asks whether a branch is empty. It sends the version header, the repository id
 * through SerializeRepId and the branch id as a raw Int64, and Deserialize reads them back in that
 * order. The layout matches GetBranchInfoByIdMessage and GetBranchHistoryMessage, so the bytes
 * alone do not distinguish them.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class IsBranchEmptyMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long BranchId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(BranchId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }
}
