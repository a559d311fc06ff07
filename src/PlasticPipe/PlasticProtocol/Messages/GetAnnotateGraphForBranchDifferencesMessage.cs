/*
 * Requests annotate data for a revision of an item within a branch. On the wire come a version
 * byte, the maximum response version from version 2 and the repository id. Then come the branch,
 * item and revision ids as Int64 values, in that fixed order on both sides.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetAnnotateGraphForBranchDifferencesMessage : INetworkMessage
    {
        internal byte Version = 2;

        // ChRevRepPath support
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long BranchId;
        internal long ItemId;
        internal long RevId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(BranchId);
            writer.WriteInt64(ItemId);
            writer.WriteInt64(RevId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Deserialize passes 1 and 2 as the version bounds. A version 1 message has no
            // response-version byte, so MaxResponseVersion becomes 0.
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 2);

            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            BranchId = reader.ReadInt64();
            ItemId = reader.ReadInt64();
            RevId = reader.ReadInt64();
        }
    }
}
