/*
 * Sends one revision's info as a versioned message, with its CheckedOut state carried as a
 * separate trailing boolean.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetAnnotateMessage : INetworkMessage
    {
        public RevisionInfo RevisionInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleRevisionInfo(RevisionInfo, writer);
            // CheckedOut is written after the revision info block, and Deserialize assigns it onto
            // the object just read, so RevisionInfo must be non-null on both sides.
            writer.WriteBool(RevisionInfo.CheckedOut);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RevisionInfo = ObjectSerialization.DeserializeSingleRevisionInfo(reader);
            RevisionInfo.CheckedOut = reader.ReadBoolean();
        }

        public byte Version = 0;
    }
}
