/*
 * Sends a version byte, a repository id and an Int32 Size, and reads them back in that order. Size
 * is passed through unchanged, with no range check in either method. Version defaults to 0 and is
 * read through the zero-version check.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetNewRepositoryIdsMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt32(Size);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Size = reader.ReadInt32();
        }

        internal byte Version;
        internal RepId RepId;
        internal int Size;
    }
}
