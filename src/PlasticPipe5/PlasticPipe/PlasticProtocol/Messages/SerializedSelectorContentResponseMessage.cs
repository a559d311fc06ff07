/*
 * Sends optional selector content. After the version byte, a bool that is true when content is
 * present is written, followed by the content's own serialization.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Tree;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedSelectorContentResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public SerializedSelectorContent SelectorContent;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // This flag means "present", unlike the null flags in the check-in exception and lock
            // rule messages.
            writer.WriteBool(SelectorContent != null);
            if (SelectorContent == null)
                return;

            SelectorContent.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // A false flag leaves SelectorContent unset and reads nothing more.
            if (!reader.ReadBoolean())
                return;

            // The content is constructed with -1 and null and then populated by its own
            // Deserialize.
            SelectorContent = new SerializedSelectorContent(-1, null);
            SelectorContent.Deserialize(reader);
        }
    }
}
