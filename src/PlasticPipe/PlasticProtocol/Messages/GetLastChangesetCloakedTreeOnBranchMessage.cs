/*
 * Requests the cloaked tree of the last changeset on a branch, for a path and mount point, with
 * cloaked rules applied. The layout matches the changeset-number variant, except that the first
 * Int64 after the repository id is a branch id. From version 1 a MaxResponseVersion byte follows
 * the version. The cloaked rules and options come after the tree options byte, in the same order
 * on both sides.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetLastChangesetCloakedTreeOnBranchMessage
        : INetworkMessage
    {
        internal byte Version = 1; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long BranchId;
        internal string CmPath;
        internal TreeOptions TreeOptions;
        internal List<string> CloakedRules;
        internal string MountPath;
        internal CloakedOptions CloakedOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(BranchId);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)TreeOptions);

            CloakedRulesSerializer.SerializeCloakedRules(
                CloakedRules, writer);
            writer.WriteString(MountPath);
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // A version 0 payload leaves out the MaxResponseVersion byte, which then reads as 0.
            // Version 1, the default, always carries it.
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(
                reader);
            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            BranchId = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(
                reader);
            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }
}
