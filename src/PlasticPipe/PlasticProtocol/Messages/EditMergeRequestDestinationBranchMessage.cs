/*
 * Carries a repository id, review id and new merge destination branch id over the wire as a fixed
 * sequence: a version byte, the repository id, then two 64-bit integers.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class EditMergeRequestDestinationBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ReviewId;
        public long MergeDestinationBranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            writer.WriteInt64(MergeDestinationBranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reads fields in exactly the order Serialize writes them; reordering either method
            // shifts every later field.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            MergeDestinationBranchId = reader.ReadInt64();
        }
    }
}
