/*
 * Same layout as GetPushedFileRevisionsMessage: method version, then a response-version byte from
 * version 1 on, then the transaction GUID. Only the defaults differ.
 */
using System;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPushedFilesMessage : INetworkMessage
    {
        /// <summary>
        /// Sent as 2 unless the caller changes it before Serialize.
        /// </summary>
        internal byte MaxResponseVersion = 2;

        internal Guid TransactionId;

        internal byte Version = 1;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeGUID(TransactionId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // With no byte on the wire, this falls back to 1, where the revisions message falls
            // back to 0.
            MaxResponseVersion = (Version >= 1) ?
                reader.ReadByte() : (byte)1;

            TransactionId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
