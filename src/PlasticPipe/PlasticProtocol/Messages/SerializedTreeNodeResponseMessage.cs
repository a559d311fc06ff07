/*
 * Carries a TreeNode through a SerializedTreeNode wrapper, which receives a flag set from version
 * 1 on and hash options from GetHashInfoOptions. Deserialize makes the wrapper with no data, reads
 * into it, and takes its Data. Both sides must build the wrapper with matching arguments.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SerializedTreeNodeResponseMessage : INetworkMessage
    {
        internal TreeNode TreeNode;

        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedTreeNode node = new SerializedTreeNode(
                TreeNode,
                Version >= 1,
                GetHashInfoOptions(Version));
            node.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Storing the received version means a later Serialize on this instance writes the
            // sender's layout instead of the default 3.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            SerializedTreeNode node = new SerializedTreeNode(
                null,
                Version >= 1,
                GetHashInfoOptions(Version));
            node.Deserialize(reader);

            TreeNode = node.Data;
        }

        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options result = SerializeHashInfo.Options.None;
            // For example, version 0 sets only the two Fail flags, and version 2 sets UseBinary
            // and FailIfSha256OrNewer.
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
