/*
 * Requests annotate data for one revision described by a RevisionInfo. Version 1 adds the maximum
 * response version byte and switches the revision's hashes from string to binary. Version 0
 * instead appends the revision's checkout flag after the revision info.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetAnnotateMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3; // ChRevRepPath support

        internal RevisionInfo RevisionInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            // This hash option must match the one Deserialize picks for the same version, or the
            // revision info is read with the wrong hash encoding.
            ObjectSerialization.SerializeSingleRevisionInfo(
                RevisionInfo,
                Version >= 1 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash,
                writer);

            // version 0 include checkout status
            if (Version == 0)
                writer.WriteBool(RevisionInfo.CheckedOut);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;

            // For version 0, the checkout flag that follows is read only to move past it, and its
            // value is discarded.
            RevisionInfo = ObjectSerialization.DeserializeSingleRevisionInfo(
                Version >= 1 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash,
                reader);

            // version 0 include checkout status
            if (Version == 0)
                reader.ReadBoolean();
        }
    }
}
