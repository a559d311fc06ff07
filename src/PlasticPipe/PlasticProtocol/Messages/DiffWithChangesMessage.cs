/*
 * Requests a diff between two changesets. It can also carry changed-node trees for the source and
 * destination sides, plus cloaked-path info. The version gates three parts. The MaxResponseVersion
 * byte and SHA-1 hash data in the trees appear from version 2, and the cloaked-info section from
 * version 1. Deserialize repeats every gate in the same order, so the reader expects exactly the
 * layout the sender's Version produced.
 */
using System;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class DiffWithChangesMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            writer.WriteByte((byte)Flags);

            // The bool flag lets a null tree be sent as a single false; the reader then leaves
            // that field null.
            writer.WriteBool(SrcChangedTree != null);
            // Versions 0 and 1 write the tree with no hash option and version 2 with Sha1Hash.
            // Deserialize picks its option from the same Version test, so both sides agree on the
            // tree layout.
            if (SrcChangedTree != null)
                new SerializedTreeChangedNode(
                    RepId, SrcChangedTree, true,
                    Version >= 2, Version < 2 ?
                    SerializeHashInfo.Options.None :
                    SerializeHashInfo.Options.Sha1Hash).Serialize(writer);

            writer.WriteBool(DstChangedTree != null);
            if (DstChangedTree != null)
                new SerializedTreeChangedNode(
                    RepId, DstChangedTree, true,
                    Version >= 2, Version < 2 ?
                    SerializeHashInfo.Options.None :
                    SerializeHashInfo.Options.Sha1Hash).Serialize(writer);

            // A version 0 payload ends after the two trees and has no cloaked-info flag.
            if (Version == 0)
                return;

            // From version 1 a bool always comes before the cloaked info, so a null CloakedInfo
            // costs one byte and the reader stops after it.
            bool bHasCloakedInfo = CloakedInfo != null;
            writer.WriteBool(bHasCloakedInfo);

            if (!bHasCloakedInfo)
                return;

            Codice.CM.Common.Serialization.SerializeMergeSource.
                SerializeMergeCloakedInfo(CloakedInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 0, 2);
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            Flags = (DiffModifiers)reader.ReadByte();

            if (reader.ReadBoolean())
            {
                // The reading node starts with RepId.Invalid and no tree; its Data holds the
                // decoded tree once Deserialize returns.
                var srcChangedTree = new SerializedTreeChangedNode(
                    RepId.Invalid, null, false,
                    Version >= 2, Version < 2 ?
                    SerializeHashInfo.Options.None :
                    SerializeHashInfo.Options.Sha1Hash);

                srcChangedTree.Deserialize(reader);

                SrcChangedTree = srcChangedTree.Data;
            }

            if (reader.ReadBoolean())
            {
                var dstChangedTree = new SerializedTreeChangedNode(
                    RepId.Invalid, null, false,
                    Version >= 2, Version < 2 ?
                    SerializeHashInfo.Options.None :
                    SerializeHashInfo.Options.Sha1Hash);

                dstChangedTree.Deserialize(reader);

                DstChangedTree = dstChangedTree.Data;
            }

            // Same early exit as Serialize: a version 0 stream has no cloaked-info bytes, so
            // reading on would run past this message's fields.
            if (Version == 0)
                return;

            if (!reader.ReadBoolean())
                return;

            CloakedInfo = Codice.CM.Common.Serialization.SerializeMergeSource.
                DeserializeMergeCloakedInfo(reader);
        }

        internal byte Version = 2; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3 ; // ACTUAL MAX RESP VERSION //

        internal RepId RepId;
        internal long SrcCsetId;
        internal long DstCsetId;
        internal ChangedNode SrcChangedTree;
        internal ChangedNode DstChangedTree;
        internal DiffModifiers Flags;
        internal MergeCloakedInfo CloakedInfo;
    }
}
