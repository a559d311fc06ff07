/*
 * Carries an optional SelectorContent as a presence flag followed, when present, by the content.
 * The content is written by a SerializedSelectorContent wrapper built with a flag and hash options
 * derived from the version. Deserialize builds the wrapper with no data, lets it read the stream,
 * and takes its Data.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SerializedSelectorContentResponseMessage : INetworkMessage
    {
        internal SelectorContent SelectorContent;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // True means content follows. When the reader sees false it returns, and
            // SelectorContent stays as it was.
            writer.WriteBool(SelectorContent != null);

            if (SelectorContent == null)
                return;

            SerializedSelectorContent selectorContent = new SerializedSelectorContent(
                SelectorContent,
                Version >= 1,
                GetHashInfoOptions(Version));
            selectorContent.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            if (!reader.ReadBoolean())
                return;

            SerializedSelectorContent selectorContent = new SerializedSelectorContent(
                null,
                Version >= 1,
                GetHashInfoOptions(Version));
            selectorContent.Deserialize(reader);

            SelectorContent = selectorContent.Data;
        }

        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;

            if (version >= 1)
                result |= SerializeHashInfo.Options.UseBinary;

            // This uses the literal 2, which equals XXHASH128_SUPPORT_VERSION. For example,
            // version 1 gives UseBinary with both Fail flags, and version 3 gives UseBinary alone.
            if (version < 2)
                result |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < SHA256_SUPPORT_VERSION)
                result |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return result;
        }

        internal byte Version = 3;
    }
}
