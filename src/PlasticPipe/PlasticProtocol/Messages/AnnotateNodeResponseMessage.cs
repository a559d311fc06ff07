/*
 * Carries an AnnotateNode as a versioned message. Serialize writes the version byte and hands the
 * node to the shared annotate serializer. Deserialize reads the version back and uses that same
 * value to choose the matching layout. Both directions pass the version through
 * GetHashInfoOptions, so the writer and the reader agree on the hash encoding.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class AnnotateNodeResponseMessage : INetworkMessage
    {
        internal AnnotateNode Node;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.Annotate.SerializeAnnotateNode(
                Node, Version >= 1, // serialize base revision
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // This overwrites the default of 3 with the sender's version, so a later Serialize on
            // this instance writes in that layout.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            Node = ItemHandlerMessagesSerialization.Annotate.DeserializeAnnotateNode(
                Version >= 1, // deserialize base revision
                GetHashInfoOptions(Version),
                reader);
        }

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
