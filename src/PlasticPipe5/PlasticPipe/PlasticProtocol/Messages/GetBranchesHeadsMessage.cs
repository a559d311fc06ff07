/*
 * Asks for the heads of a repository's branches, narrowed by a BranchesFilter. Serialize writes
 * the version, the repository id and then the filter through BranchesFilterSerializer, and
 * Deserialize reads them back in that order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;
using PlasticPipe5.Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchesHeadsMessage: INetworkMessage   
    {
        public byte Version = 0;

        public long RepId;
        public BranchesFilter Filter;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ReplicationHandlerMessagesSerialization.BranchesFilterSerializer.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version is read with MethodVersion.Deserialize, not with the
            // DeserializeCheckVersionZero call used by the PlasticPipe namespace messages.
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Filter = ReplicationHandlerMessagesSerialization.BranchesFilterSerializer.DeserializeBranchesFilter(reader);
        }
    }
}
