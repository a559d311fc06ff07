/*
 * Identifies a branch of a repository by repository id and Guid. Serialize writes the version,
 * then SerializeRepId and SerializeGUID output, and Deserialize reads them back in the same order.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Subclasses such as ResolveChangesetMessage inherit this layout unchanged, so any edit here
    /// changes their wire format too.
    /// </summary>
    public class GetChangesetsOnBranchMessage : INetworkMessage   
    {
        public byte Version = 0;

        public long RepId;
        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
