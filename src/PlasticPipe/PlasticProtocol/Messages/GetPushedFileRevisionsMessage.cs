/*
 * Request carrying a transaction id: Serialize writes the method version, then a max response
 * version byte when the version is at least 1, then the GUID, and Deserialize reads them back in
 * that order.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPushedFileRevisionsMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;
        internal Guid TransactionId;

        public void Serialize ( PlasticBinaryWriter writer )
        {
            MethodVersion.Serialize( writer, Version );
            if ( Version >= 1 )
                writer.WriteByte( MaxResponseVersion );
            SerializedObjectManager.SerializeGUID( TransactionId, writer );
        }

        public void Deserialize ( PlasticBinaryReader reader )
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne( reader );
            // A version-0 message carries no byte here, so the field falls back to 0 rather than
            // the default of 3.
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : ( byte ) 0;
            TransactionId = SerializedObjectManager.DeserializeGUID( reader );
        }
    }
}
