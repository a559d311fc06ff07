/*
 * Requests the changeset tree for a revision given by its numeric id, plus tree options. The wire
 * order is: version, MaxResponseVersion from version 1, repository id, revision id as Int64,
 * options as one byte.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetChangesetTreeForRevisionMessage : INetworkMessage
    {
        internal byte Version = 1; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long RevId;
        internal TreeOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(RevId);

            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(
                reader);
            // A version 0 payload has no MaxResponseVersion byte. The field then reads as 0, and
            // the next byte belongs to the repository id.
            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            RevId = reader.ReadInt64();

            Options = (TreeOptions)reader.ReadByte();
        }
    }
}
