/*
 * Requests the cloaked tree for a revision chosen by a RevSpec, limited to a path and mount point.
 * The revision spec and the cloaked rule list are laid out by shared serializer helpers, and
 * Deserialize calls the matching read helpers at the same positions. The MaxResponseVersion byte
 * is present only from version 2, and the read uses version bounds 1 and 2.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetChangesetCloakedTreeForRevisionByRevSpecMessage
        : INetworkMessage
    {
        internal byte Version = 2; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal RevSpec RevSpec;
        internal string CmPath;
        internal TreeOptions TreeOptions;
        internal List<string> CloakedRules;
        internal string MountPath;
        internal CloakedOptions CloakedOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            Serialization.ItemHandlerMessagesSerialization.
                SerializeRevSpec(
                RevSpec, writer);

            writer.WriteString(CmPath);
            // TreeOptions and CloakedOptions each travel as a single byte, so only values that fit
            // in eight bits survive the round trip.
            writer.WriteByte((byte)TreeOptions);

            CloakedRulesSerializer.SerializeCloakedRules(
                CloakedRules, writer);
            writer.WriteString(MountPath);
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 1, 2);
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            RevSpec = Serialization.ItemHandlerMessagesSerialization.
                DeserializeRevSpec(reader);

            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
            // The cloaked rules sit between the tree options byte and the mount path. They must be
            // read at that same spot or every later field shifts.
            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(
                reader);
            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }
}
