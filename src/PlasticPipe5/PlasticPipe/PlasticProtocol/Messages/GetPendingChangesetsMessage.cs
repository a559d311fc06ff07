/*
 * Asks which changesets of a source branch are still pending at a destination repository. It sends
 * the source repository id and branch Guid, then the destination repository info and the
 * credentials for it. Deserialize reads them back in exactly that order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetPendingChangesetsMessage : INetworkMessage    
    {
        public byte Version = 0;

        public long SrcRepId;
        public Guid SrcBranch;

        public RepositoryInfo DstRepInfo;
        public SerializedCredentials DstAuth;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            SerializedObjectManager.SerializeGUID(SrcBranch, writer);

            // This namespace's SerializeRepositoryInfo takes no extra flag, unlike the PlasticPipe
            // one, which is passed false.
            ObjectSerialization.SerializeRepositoryInfo(
                DstRepInfo, writer);

            // DstAuth must be non-null to serialize. On read, a new SerializedCredentials is built
            // with a null argument and then filled from the stream.
            DstAuth.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcBranch = SerializedObjectManager.DeserializeGUID(reader);

            DstRepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            DstAuth = new SerializedCredentials(null);
            DstAuth.Deserialize(reader);
        }
    }
}
