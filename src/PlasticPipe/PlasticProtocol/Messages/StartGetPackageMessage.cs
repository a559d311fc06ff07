/*
 * Requests the start of a package build for one branch of a repository. The message holds the
 * repository info, the branch as a Guid and the replication parameters. Serialize writes them
 * after the version byte, and Deserialize reads them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartGetPackageMessage: INetworkMessage 
    {
        public byte Version = 0;

        public RepositoryInfo RepInfo;
        public System.Guid Branch;
        public ReplicationParameters ReplicationParameters;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeRepositoryInfo(RepInfo, false, writer);
            // The branch is identified only by its Guid here, not by a full BranchInfo as in the
            // fetch and push messages.
            SerializedObjectManager.SerializeGUID(Branch, writer);

            // ReplicationParameters are written last, so any field added after them must also be
            // read after them.
            ReplicationParametersSerializer.SerializeReplicationParameters(
                ReplicationParameters, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(false, reader);
            Branch = SerializedObjectManager.DeserializeGUID(reader);

            ReplicationParameters = ReplicationParametersSerializer.DeserializeReplicationParameters(
                reader);
        }
    }
}
