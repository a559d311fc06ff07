/*
 * Sends a transaction id with the method version and, from version 1 on, the highest response
 * version the caller accepts. Serialize writes version, optional byte, then GUID, and Deserialize
 * reads them back in that same order.
 */
using System;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPushedFileRevisionsMessage : INetworkMessage
    {
        internal byte MaxResponseVersion = 3;

        internal Guid TransactionId;

        internal byte Version = 1;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Both sides gate this byte on the same Version test; if only one side did, the GUID
            // would be read one byte off.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeGUID(TransactionId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // A version 0 message carries no byte, so the reader falls back to 0.
            MaxResponseVersion = (Version >= 1) ?
                reader.ReadByte() : (byte)0;

            TransactionId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
