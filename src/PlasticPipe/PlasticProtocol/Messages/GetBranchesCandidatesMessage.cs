/*
 * Request that names a repository, a list of branch GUIDs and one replication-source GUID to
 * exclude. The fields go on the wire as version byte, RepId, GUID list and excluded GUID, and are
 * read back in that order. Only version 0 is accepted when reading.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchesCandidatesMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public SerializedGuids Branches;
        /// <summary>
        /// This GUID is always written, so a sender that never sets it still sends the
        /// default-constructed value.
        /// </summary>
        public Guid ExcludedReplicationSource = new Guid();

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            Branches.Serialize(writer);
            SerializedObjectManager.SerializeGUID(
                ExcludedReplicationSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A new, empty list object is created before reading, so the decoded list never shares
            // state with a previous one.
            Branches = new SerializedGuids(null);
            Branches.Deserialize(reader);
            ExcludedReplicationSource =
                SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
