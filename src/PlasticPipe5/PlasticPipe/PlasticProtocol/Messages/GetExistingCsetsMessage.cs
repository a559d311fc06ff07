/*
 * Asks which of a set of changesets already exist in a repository. It sends the repository id
 * followed by a SerializedGuids list, and Deserialize reads them back in that order.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetExistingCsetsMessage : INetworkMessage  
    {
        public byte Version = 0;

        public long RepId;
        public SerializedGuids Guids;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            Guids.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            
            // A new SerializedGuids is built with a null argument and then filled from the stream,
            // after the RepId has been consumed.
            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}
