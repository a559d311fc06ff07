/*
 * Sends a version byte, a repository id and a time as an unsigned 64-bit tick count. The ticks
 * travel as a raw number, and no DateTime conversion happens here. Deserialize reads the version
 * through the zero-version check.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ResetRepositoryDateIfEmptyMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }

        internal byte Version;
        internal RepId RepId;
        internal ulong UtcTimeTicks;
    }
}
