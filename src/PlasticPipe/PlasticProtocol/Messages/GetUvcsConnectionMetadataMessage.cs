/*
 * Requests the metadata of one connection, identified by repository id and connection Guid. From
 * version 1 on, a trailing byte tells the responder the highest response version the requester can
 * read. Its default is the response message's SHA256 support version.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetUvcsConnectionMetadataMessage : INetworkMessage
    {
        public byte Version = 1;
        public byte MaxResponseVersion = GetUvcsConnectionMetadataResponseMessage.SHA256_SUPPORT_VERSION;

        public Codice.CM.Common.RepId RepId;
        public Guid ConnectionId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(ConnectionId, writer);

            // Only Version 1 and above write the trailer.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Accept both Version=0 (no trailer) and Version=1 (client declares its
            // MaxResponseVersion).
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ConnectionId = SerializedObjectManager.DeserializeGUID(reader);

            // Default to 0 when the trailer is absent.
            MaxResponseVersion = Version >= 1
                ? reader.ReadByte()
                : default;
        }
    }
}
