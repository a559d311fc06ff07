/*
 * Requests annotate-graph data for one item and revision within a changeset's differences. The
 * fields go out as version, MaxResponseVersion from version 2, repository id, then three Int64 ids
 * in the order changeset, item, revision.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetAnnotateGraphForChangesetDifferencesMessage : INetworkMessage
    {
        internal byte Version = 2; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long CsetId;
        internal long ItemId;
        internal long RevId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(CsetId);
            writer.WriteInt64(ItemId);
            writer.WriteInt64(RevId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version is read with bounds 1 and 2. A version 1 payload has no
            // MaxResponseVersion byte, so that field reads as 0. The default sending version of 2
            // always writes it.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 1, 2);
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            CsetId = reader.ReadInt64();
            ItemId = reader.ReadInt64();
            RevId = reader.ReadInt64();

        }
    }
}
