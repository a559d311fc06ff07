/*
 * Sends a repository id and a single GUID, written as version byte, RepId, GUID and read back in
 * that order. Deserialize throws for any version other than 0. ResolveChangesetMessage reuses this
 * layout through inheritance.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetsOnBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
