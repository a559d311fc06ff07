/*
 * A request that renames a branch. It writes the version header, the repository id through
 * SerializeRepId, the branch id as a raw Int64 and the new name as a string. Deserialize reads the
 * four values in that same order, so reordering either side would make the receiver misread the id
 * and the name.
 */
using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using System;
using PlasticPipe.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RenameBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long BranchId;
        public string NewName;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(BranchId);
            writer.WriteString(NewName);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }
}
