/*
 * Asks for the parent changeset of a branch. It writes a version byte, the repository id and the
 * branch id as an Int64, and reads them back in the same order. Version defaults to 0 and is read
 * through the zero-version check.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetParentChangesetForBranchMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }

        internal byte Version;
        internal RepId RepId;
        internal long BranchId;
    }
}
