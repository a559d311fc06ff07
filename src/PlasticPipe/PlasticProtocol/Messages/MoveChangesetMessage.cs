/*
 * Asks to move a changeset to a branch. It writes a version byte, the repository id, then the
 * changeset id and the branch id as two Int64 values. Both ids are plain Int64, so swapping their
 * order on one side would exchange them with no error.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MoveChangesetMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ChangesetId);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ChangesetId = reader.ReadInt64();
            BranchId = reader.ReadInt64();
        }

        internal byte Version;
        internal RepId RepId;
        internal long ChangesetId;
        internal long BranchId;
    }
}
