/*
 * Carries a MergeToResult through the shared merge serializer, with each version adding content.
 * Merge links come in from version 1, revision objects from 2, and merge from-to data and binary
 * hashes from 3. Hash kinds are gated by the two support constants. Both directions derive every
 * flag from the one version byte, so they stay in step.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeToResultResponseMessage : INetworkMessage
    {
        internal MergeToResult MergeToResult;

        internal const byte XXHASH128_SUPPORT_VERSION = 4;
        internal const byte SHA256_SUPPORT_VERSION = 5;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.Merge.SerializeMergeToResult(
                MergeToResult,
                Version >= 1, // serialize MergeLink
                Version >= 2, // serialize revision objects
                Version >= 3, // serialize merge from-to
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Unlike in MergeResultResponseMessage, the upper bound here is the literal 5, which
            // equals SHA256_SUPPORT_VERSION.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 5);

            MergeToResult = ItemHandlerMessagesSerialization.Merge.DeserializeMergeToResult(
                Version >= 1, // deserialize MergeLink
                Version >= 2, // deserialize revision objects
                Version >= 3, // deserialize merge from-to
                GetHashInfoOptions(Version), reader);
        }

        /// <summary>
        /// For example, version 2 sets both Fail flags without UseBinary, version 4 sets UseBinary
        /// and FailIfSha256OrNewer, and version 5 sets UseBinary alone.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;
            if (version >= 3)
                result |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }

        internal byte Version = 5;
    }
}
