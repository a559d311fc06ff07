using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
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

            ObjectSerialization.SerializeRepositoryInfo(RepInfo, writer);
            SerializedObjectManager.SerializeGUID(Branch, writer);

            ReplicationParametersSerializer.SerializeReplicationParameters(
                ReplicationParameters, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            Branch = SerializedObjectManager.DeserializeGUID(reader);

            ReplicationParameters = ReplicationParametersSerializer.DeserializeReplicationParameters(
                reader);
        }
    }
}
