/*
 * Announces that the call context's current transaction has changed and carries only that
 * transaction's Guid. Serialize writes the version header and then the Guid through
 * SerializedObjectManager, and Deserialize consumes them in that order. The version is zero until
 * SetVersion is called, and GetType tags the message as TransactionChanged.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextChangeInCurrentTransactionMessage : ITransactionCtxChange
    {
        void INetworkMessage.Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);
            SerializedObjectManager.SerializeGUID(mTransactionId, writer);
        }

        void INetworkMessage.Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            MethodVersion.Deserialize(reader);
            mTransactionId = SerializedObjectManager.DeserializeGUID(reader);
        }

        /// <summary>
        /// Reachable only through ICtxChangeMsg; calling GetType on the instance itself still
        /// returns the System.Type.
        /// </summary>
        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.TransactionChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        Guid ITransactionCtxChange.GetTransactionId()
        {
            return mTransactionId;
        }

        void ITransactionCtxChange.SetTransactionId(Guid trId)
        {
            mTransactionId = trId;
        }

        Guid mTransactionId;

        byte mVersion = 0;
    }
}
