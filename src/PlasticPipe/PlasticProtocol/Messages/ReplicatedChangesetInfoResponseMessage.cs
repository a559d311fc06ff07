/*
 * Returns one ReplicatedChangesetInfo by handing both directions to
 * ReplicatedChangesetInfoSerializer after the version byte. The changeset's field layout is
 * defined by that serializer's calls rather than here.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicatedChangesetInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public ReplicatedChangesetInfo ChangesetInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReplicatedChangesetInfoSerializer.Serialize(writer, ChangesetInfo);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ChangesetInfo = ReplicatedChangesetInfoSerializer.Deserialize(reader);
        }
    }
}
