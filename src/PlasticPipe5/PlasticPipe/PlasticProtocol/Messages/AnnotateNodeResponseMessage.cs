/*
 * Wraps one annotate node in a versioned response. Serialize writes the version byte and then
 * hands the node to the shared annotate serializer. Deserialize reads them back in the same order.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Tree;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class AnnotateNodeResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public AnnotateNode Node;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ItemHandlerMessagesSerialization.Annotate.SerializeAnnotateNode(Node, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            Node = ItemHandlerMessagesSerialization.Annotate.DeserializeAnnotateNode(reader);
        }
    }
}
