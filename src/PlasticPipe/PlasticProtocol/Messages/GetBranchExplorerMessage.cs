/*
 * Requests branch explorer data for a repository over a time window given as two UTC tick counts.
 * Version 2 adds the maximum response version right after the version byte and an options byte at
 * the end. Both methods check the version at both places.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetBranchExplorerMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 2;

        internal RepId RepId;
        internal long UtcStartTicks;
        internal long UtcEndTicks;
        internal BranchExplorerOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(UtcStartTicks);
            writer.WriteInt64(UtcEndTicks);

            if (Version >= 2)
                writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            // Before version 2, the response version is taken to equal the message version, so
            // version 1 gives 1 and version 0 gives 0. Options is not read then and keeps its
            // default.
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : Version;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            UtcStartTicks = reader.ReadInt64();
            UtcEndTicks = reader.ReadInt64();

            if (Version >= 2)
                Options = (BranchExplorerOptions)reader.ReadByte();
        }
    }
}
