/*
 * Carries a change of user credentials in the call context over the wire as a version byte
 * followed by serialized credentials. Only version 0 is read; any other version byte raises the
 * version-not-supported exception before the credentials are touched.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
	internal class CmCallContextChangeInCredentialsMessage : 
		ICredsCtxChange,
		ICtxChangeMsg,
		INetworkMessage
	{
		void INetworkMessage.Serialize(PlasticBinaryWriter writer)
		{
			MethodVersion.Serialize(writer, mVersion);
			// Deserialize reads the credentials right after the version byte, so nothing may be
			// written between the two.
			SerializedCredentials.Serialize(mUserCredentials, writer);
		}

		void INetworkMessage.Deserialize(PlasticBinaryReader reader)
		{
			byte version = reader.ReadByte();
			if (version != 0)
			{
				throw new CmCallContextChangeVersionNotSupportedException(
					ChangeInCallContext.CredentialsChanged, 0, 0, version);
			}

			mUserCredentials = SerializedCredentials.Deserialize(reader);
		}

		ChangeInCallContext ICtxChangeMsg.GetType()
		{
			return ChangeInCallContext.CredentialsChanged;
		}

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
		byte mVersion; //Default version 0
	}
}
