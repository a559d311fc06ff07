using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Response carrying one ReplicatedChangesetInfo; the serializer call order must match on both
    /// sides.
    /// </summary>
    public class ReplicatedChangesetInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public ReplicatedChangesetInfo ChangesetInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The writer goes first here, unlike most serializers in these messages, which take
            // the object first.
            ReplicatedChangesetInfoSerializer.Serialize(writer, ChangesetInfo);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ChangesetInfo = ReplicatedChangesetInfoSerializer.Deserialize(reader);
        }
    }
}
