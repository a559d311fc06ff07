/*
 * Carries a MergeResult whose content grows with the version. Merge links are included from
 * version 1, and revision objects and binary hashes from version 2. The XXHash128 Fail flag is set
 * below 3 and the SHA-256 Fail flag below 4. Serialize and Deserialize pass the same flags, all
 * derived from one version byte, to SerializeMergeResult.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeResultResponseMessage : INetworkMessage
    {
        internal MergeResult MergeResult;

        internal const byte XXHASH128_SUPPORT_VERSION = 3;
        internal const byte SHA256_SUPPORT_VERSION = 4;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeMergeResult.Serialize(
                MergeResult,
                Version >= 1, // serialize MergeLink
                Version >= 2, // serialize revision objects
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The upper bound is SHA256_SUPPORT_VERSION, so raising that constant also widens the
            // accepted range.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, SHA256_SUPPORT_VERSION);

            MergeResult = SerializeMergeResult.Deserialize(
                Version >= 1, // deserialize MergeLink
                Version >= 2,  // deserialize revision objects
                GetHashInfoOptions(Version),
                reader);
        }

        /// <summary>
        /// For example, version 1 yields both Fail flags without UseBinary, and version 3 yields
        /// UseBinary with FailIfSha256OrNewer.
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

        internal byte Version = 4;
    }
}
