/*
 * Carries a DiffResult as the version byte, then the list of differences, then the revision
 * merges. Serialize fills null collections with empty ones before writing. Deserialize rebuilds a
 * new DiffResult in the same order, so the two sections must stay in this sequence.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class DiffResultResponseMessage : INetworkMessage
    {
        internal DiffResult DiffResult;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // This replaces a null list on the caller's DiffResult itself, so after serializing,
            // Diffs is an empty list rather than null.
            if (DiffResult.Diffs == null)
                DiffResult.Diffs = new List<Difference>();

            SerializeMergeResult.SerializeDifferenceList(
                DiffResult.Diffs, Version >= 1,
                GetHashInfoOptions(Version),
                writer);

            if (DiffResult.MergeChanges == null)
                DiffResult.MergeChanges = new RevisionMerge[0];

            SerializeRevisionMerges.Serialize(DiffResult.MergeChanges, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            DiffResult = new DiffResult();

            // The list is created here and then filled in place by DeserializeDifferenceList,
            // which takes it as an argument.
            DiffResult.Diffs = new List<Difference>();
            SerializeMergeResult.DeserializeDifferenceList(
                DiffResult.Diffs, Version >= 1,
                GetHashInfoOptions(Version),
                reader);

            DiffResult.MergeChanges = SerializeRevisionMerges.Deserialize(reader);
        }

        /// <summary>
        /// For example, version 1 gives UseBinary plus both Fail flags, version 2 drops
        /// FailIfXxHash128OrNewer, and version 3 leaves only UseBinary.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;
            if (version >= 1)
                result |= SerializeHashInfo.Options.UseBinary;

            if (version < XXHASH128_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }

        internal byte Version = 3;
    }
}
