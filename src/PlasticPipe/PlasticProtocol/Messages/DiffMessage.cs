/*
 * Requests a diff between two changesets of a repository. From version 1 a MaxResponseVersion byte
 * follows the version byte. Both methods test the same threshold, so a change to one gate must be
 * made in the other.
 */
using System;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class DiffMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            writer.WriteByte((byte)Flags);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(
                reader);
            // Example: a version 0 payload goes straight from the version byte to the repository
            // id, and MaxResponseVersion reads back as 0. With the default of 1, the byte written
            // as 3 comes back as 3.
            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            // Flags travels as one byte, so the cast keeps only the low eight bits of any
            // DiffModifiers value.
            Flags = (DiffModifiers)reader.ReadByte();
        }

        internal byte Version = 1; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3 ; // ACTUAL MAX RESP VERSION //

        internal RepId RepId;
        internal long SrcCsetId;
        internal long DstCsetId;
        internal DiffModifiers Flags;
    }
}
