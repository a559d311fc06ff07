/*
 * Requests the changeset tree for a revision named by a RevSpec, with tree options. Both methods
 * call the shared item-handler helpers for the RevSpec right after the repository id, so those
 * helpers fix its layout.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetChangesetTreeForRevisionByRevSpecMessage : INetworkMessage
    {
        internal byte Version = 2; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal RevSpec RevSpec;
        internal TreeOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            Serialization.ItemHandlerMessagesSerialization.
                SerializeRevSpec(
                RevSpec, writer);

            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version is read with bounds 1 and 2. Only a version 2 payload carries the
            // MaxResponseVersion byte, so a version 1 payload leaves it at 0.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 1, 2);
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            RevSpec = Serialization.ItemHandlerMessagesSerialization.
                DeserializeRevSpec(reader);

            Options = (TreeOptions)reader.ReadByte();
        }
    }
}
