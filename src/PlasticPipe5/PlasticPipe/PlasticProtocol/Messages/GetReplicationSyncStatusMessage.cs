/*
 * Asks for the replication sync status between a local and a remote repository. It sends both
 * repository infos, the remote credentials and a BranchesFilter, in that order, and Deserialize
 * reads them back the same way.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Replication;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSyncStatusMessage: INetworkMessage 
    {
        public byte Version = 0;

        public RepositoryInfo RepInfo;
        public RepositoryInfo RemoteRepInfo;
        public Credentials RemoteAuth;

        public BranchesFilter Filter;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The local and remote infos use the same serializer, so only their order tells them
            // apart on the wire.
            ObjectSerialization.SerializeRepositoryInfo(RepInfo, writer);
            ObjectSerialization.SerializeRepositoryInfo(RemoteRepInfo, writer);

            SerializedSecurityObjectManager.SerializeCredentials(
                RemoteAuth, writer);

            // The filter goes last through BranchesFilterSerializer, the same serializer
            // GetBranchesHeadsMessage uses.
            ReplicationHandlerMessagesSerialization.BranchesFilterSerializer.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            RemoteRepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);

            RemoteAuth = SerializedSecurityObjectManager.DeserializeCredentials(
                reader);

            Filter = ReplicationHandlerMessagesSerialization.BranchesFilterSerializer.DeserializeBranchesFilter(
                reader);
        }
    }
}
