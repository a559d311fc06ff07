/*
 * Requests a partial tree for one changeset id in a repository. From version 1, the default, a
 * MaxResponseVersion byte follows the version byte, and the changeset id comes last as an Int64.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPartialChangesetTreeMessage : INetworkMessage
    {
        internal byte Version = 1; // ACTUAL VERSION //
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long CsetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CsetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(
                reader);
            // A version 0 payload has no MaxResponseVersion byte; the field then reads as 0 and
            // the repository id follows the version directly.
            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetId = reader.ReadInt64();
        }
    }
}
