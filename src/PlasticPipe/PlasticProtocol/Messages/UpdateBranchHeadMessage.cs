/*
 * A request that moves a branch head to a given changeset. After the version header it writes the
 * repository id through SerializeRepId, then BranchId and ChangesetId as raw Int64 values.
 * Deserialize reads them in that order, and swapping the two longs on one side would silently swap
 * branch and changeset on the other.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateBranchHeadMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long BranchId;
        public long ChangesetId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(BranchId);
            writer.WriteLong(ChangesetId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            ChangesetId = reader.ReadInt64();
        }
    }
}
