/*
 * Carries a new set of user credentials as one call-context change. On the wire it is the method
 * version header followed by the credentials as SerializedSecurityObjectManager writes them, and
 * Deserialize reads them back in the same order. GetType reports CredentialsChanged, which lets a
 * receiver tell this change from the transaction and security-context changes.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class CmCallContextChangeInCredentialsMessage : ICredsCtxChange
    {
        void INetworkMessage.Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);
            SerializedSecurityObjectManager.SerializeCredentials(mUserCredentials, writer);
        }

        void INetworkMessage.Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            MethodVersion.Deserialize(reader);
            mUserCredentials = SerializedSecurityObjectManager.DeserializeCredentials(reader);
        }

        /// <summary>
        /// This explicit ICtxChangeMsg.GetType returns the change tag only through the interface;
        /// calling GetType on the class itself still gives the System.Type.
        /// </summary>
        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.CredentialsChanged;
        }

        /// <summary>
        /// Sets the version byte that Serialize writes first. It stays zero until this is called.
        /// </summary>
        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        Credentials ICredsCtxChange.GetUserCredentials()
        {
            return mUserCredentials;
        }

        void ICredsCtxChange.SetUserCredentials(Credentials creds)
        {
            mUserCredentials = creds;
        }

        Credentials mUserCredentials;
        byte mVersion;
    }
}
