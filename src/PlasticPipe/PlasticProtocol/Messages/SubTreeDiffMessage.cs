/*
 * Requests a diff between two changesets, limited to a path within the tree. From version 2, the
 * default, a MaxResponseVersion byte follows the version byte. The order after the repository id
 * is: source changeset, destination changeset, path string, flags byte.
 */
using System;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SubTreeDiffMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)Flags);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version is read with bounds 1 and 2. A version 1 payload has no
            // MaxResponseVersion byte, so it reads as 0, and the repository id starts right after
            // the version.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 1, 2);
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            CmPath = reader.ReadString();
            // Flags comes back from a single byte, so only DiffModifiers values within eight bits
            // round-trip.
            Flags = (DiffModifiers)reader.ReadByte();
        }

        internal byte Version = 2; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3 ; // ACTUAL MAX RESP VERSION //

        internal RepId RepId;
        internal long SrcCsetId;
        internal long DstCsetId;
        internal string CmPath;
        internal DiffModifiers Flags;
    }
}
