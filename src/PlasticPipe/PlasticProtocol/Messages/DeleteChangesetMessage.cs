/*
 * Asks to delete one changeset. It writes a version byte, the repository id and the changeset id
 * as an Int64, and Deserialize reads them back in that order. The version goes through
 * MethodVersion's zero-version check, so Version stays at its default of 0 when sending.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class DeleteChangesetMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ChangesetId = reader.ReadInt64();
        }

        internal byte Version;
        internal RepId RepId;
        internal long ChangesetId;
    }
}
