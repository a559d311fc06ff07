/*
 * Returns a SerializedBranchesHeads object as a versioned response. The object writes and reads
 * its own body after the version byte.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedBranchesHeadsResponseMessage : INetworkMessage   
    {
        public byte Version = 0;

        public SerializedBranchesHeads BranchesHeads;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // BranchesHeads must be set before Serialize, because its own Serialize method is
            // called on it.
            BranchesHeads.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchesHeads = new SerializedBranchesHeads(null);
            BranchesHeads.Deserialize(reader);
        }
    }
}
