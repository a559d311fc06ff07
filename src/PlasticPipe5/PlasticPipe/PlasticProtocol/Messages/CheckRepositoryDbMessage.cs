/*
 * Identifies a repository database to check by repository id. RepId is a long here; it is written
 * after the version byte through SerializedObjectManager and read back by the matching
 * DeserializeRepId.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CheckRepositoryDbMessage : INetworkMessage
    {
        public byte Version = 0;

        public long RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
