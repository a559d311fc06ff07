/*
 * Sends a connection's new metadata to be stored, addressed by repository id and connection Guid.
 * The version byte chooses the metadata layout exactly as in
 * GetUvcsConnectionMetadataResponseMessage. New instances use version 4, the SHA256 support
 * version, which enables every optional part. Versions below 1 drop the fully checked directories,
 * versions below 2 drop revision Guids, and lower versions set fail flags for newer hash kinds.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateUvcsConnectionMetadataMessage : INetworkMessage
    {
        public byte Version = SHA256_SUPPORT_VERSION;

        public Codice.CM.Common.RepId RepId;
        public Guid ConnectionId;
        public UvcsConnectionMetadata Metadata;

        /// <summary>
        /// These hold the same values as the constants of GetUvcsConnectionMetadataResponseMessage,
        /// so a version number maps to the same hash options in both messages.
        /// </summary>
        const byte XXHASH128_SUPPORT_VERSION = 3;
        const byte SHA256_SUPPORT_VERSION = 4;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(ConnectionId, writer);

            SerializedUvcsConnectionMetadata.Serialize(
                Metadata,
                includeFullyCheckedDirectories: Version >= 1,
                includeRevGuids: Version >= 2,
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, default, SHA256_SUPPORT_VERSION);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ConnectionId = SerializedObjectManager.DeserializeGUID(reader);

            Metadata = SerializedUvcsConnectionMetadata.Deserialize(
                includeFullyCheckedDirectories: Version >= 1,
                includeRevGuids: Version >= 2,
                GetHashInfoOptions(Version),
                reader);
        }

        /// <summary>
        /// For version 1, for example, the result is both fail flags without UseBinary; from
        /// version 2 on, binary hashes are used.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;

            if (version >= 2)
                result |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }
    }
}
