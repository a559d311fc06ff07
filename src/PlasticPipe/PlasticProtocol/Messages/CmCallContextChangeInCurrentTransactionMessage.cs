/*
 * Carries a switch of the current transaction in the call context, sent as a version byte followed
 * by the transaction Guid. The reader accepts only version 0 and throws the version-not-supported
 * exception for any other value.
 */
using System;
using Codice.CM.Common.Serialization;

#pragma warning disable 1591

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextChangeInCurrentTransactionMessage :
        ITransactionCtxChange,
        ICtxChangeMsg,
        INetworkMessage
    {
        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);
            // The Guid follows the version byte directly, and Deserialize reads the two in the
            // same order.
            SerializedGuid.Serialize(mTransactionId, writer);
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version != 0)
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.TransactionChanged, 0, 0, version);

            // This is reached only for version 0, and the read version is never stored, so
            // mVersion keeps whatever value the instance already held.
            mTransactionId = SerializedGuid.Deserialize(reader);
        }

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
        //If the version is increased the server that doesn't have that upgrade won't be able to handle these kind of petitions.
        byte mVersion; //Default version 0
    }
}
#pragma warning restore 1591
