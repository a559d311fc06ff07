/*
 * Returns one connection's metadata, with the version byte deciding the layout. Version 1 adds
 * fully checked directories, and version 2 adds revision Guids and binary hashes. Versions below 3
 * set the flag that fails on XxHash128 hashes, and versions below 4 set the one that fails on
 * SHA256 hashes.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetUvcsConnectionMetadataResponseMessage : INetworkMessage
    {
        public byte Version = SHA256_SUPPORT_VERSION;
        public UvcsConnectionMetadata Metadata;

        internal const byte XXHASH128_SUPPORT_VERSION = 3;
        internal const byte SHA256_SUPPORT_VERSION = 4;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedUvcsConnectionMetadata.Serialize(
                Metadata,
                includeFullyCheckedDirectories: Version >= 1,
                includeRevGuids: Version >= 2,
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version read here drives the same flags that Serialize derives, so both sides
            // agree on the layout.
            Version = MethodVersion.DeserializeCheckVersion(reader, default, SHA256_SUPPORT_VERSION);

            Metadata = SerializedUvcsConnectionMetadata.Deserialize(
                includeFullyCheckedDirectories: Version >= 1,
                includeRevGuids: Version >= 2,
                GetHashInfoOptions(Version),
                reader);
        }

        /// <summary>
        /// Worked cases: version 2 gives UseBinary plus both fail flags, and version 3 gives
        /// UseBinary plus FailIfSha256OrNewer. Version 4 gives UseBinary alone, while versions 0
        /// and 1 give both fail flags without UseBinary.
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
