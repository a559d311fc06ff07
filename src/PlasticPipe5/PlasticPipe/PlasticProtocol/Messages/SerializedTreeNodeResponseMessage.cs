/*
 * Wraps one serialized tree node in a versioned response. The node writes itself after the version
 * byte, and on reading a node built with -1 and null is filled by its own Deserialize.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Tree;
namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedTreeNodeResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public SerializedTreeNode TreeNode;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            TreeNode.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            TreeNode = new SerializedTreeNode(-1, null);
            TreeNode.Deserialize(reader);
        }
    }
}
