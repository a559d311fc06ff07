/*
 * Asks for the children of a directory revision. It is encoded as the version byte, the repository
 * id and the directory revision id as Int64, and decoded in the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetRevisionChildrenMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long DirectoryRevisionId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(DirectoryRevisionId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // Version stays at its default of 0 unless the sender sets it, and that value is what
            // MethodVersion.Serialize writes first.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            DirectoryRevisionId = reader.ReadInt64();
        }
    }
}
