/*
 * Carries the full call context sent with a request: user credentials, organization, machine name,
 * security context, current transaction and two client version values. A sender fills it through
 * Initialize or the setters and calls Serialize. The receiver calls Deserialize, which must read
 * in exactly the order Serialize writes: version header, credentials, organization, machine name,
 * security-context byte, transaction Guid, version string, full version short. The field defaults
 * make a usable message even without Initialize: they give the local machine name, the normal
 * security context and the implicit transaction.
 */
using System;

using PlasticPipe;
using PlasticPipe.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using CodiceUtils = Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextMessage : ICmCallContextMessage
    {
        void ICmCallContextMessage.SetVersion(byte version)
        {
            mCallContextVersion = version;
        }

        /// <summary>
        /// Overwrites all seven fields at once, including the machine name captured at
        /// construction. Organization, MachineName, Version and FullVersion have no setters, so
        /// this method and Deserialize are the only ways to change them.
        /// </summary>
        void ICmCallContextMessage.Initialize(
            Guid currentTransaction,
            string machineName,
            string organization,
            CmCallContext.SecurityContext securityCtx,
            Credentials userCredentials,
            string version,
            short fullVersion)
        {
            mCurrentTransaction = currentTransaction;
            mMachineName = machineName;
            mOrganization = organization;
            mSecurityCtx = securityCtx;
            mUserCredentials = userCredentials;
            mVersion = version;
            mFullVersion = fullVersion;
        }

        Guid ICmCallContextMessage.CurrentTransaction
        {
            get
            {
                return mCurrentTransaction;
            }

            set
            {
                mCurrentTransaction = value;
            }
        }

        void INetworkMessage.Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // The header is mCallContextVersion, which only SetVersion changes and which starts at
            // zero.
            MethodVersion.Serialize(writer, mCallContextVersion);

            SerializedSecurityObjectManager.SerializeCredentials(mUserCredentials, writer);

            // A null organization is sent as an empty string, so after a round trip the receiver
            // sees an empty string rather than null.
            if (mOrganization != null)
                writer.WriteString(mOrganization);
            else
                writer.WriteString(string.Empty);

            writer.WriteString(mMachineName);
            // The security context travels as one byte, so its enum values must fit in a byte.
            writer.WriteByte((byte)mSecurityCtx);

            SerializedObjectManager.SerializeGUID(mCurrentTransaction, writer);

            writer.WriteString(mVersion);
            // Writes mFullVersion here; the reader reads this value into mFullVersion.
            writer.WriteShort(mFullVersion);
        }

        CmCallContext.SecurityContext ICmCallContextMessage.SecurityCtx
        {
            get
            {
                return mSecurityCtx;
            }

            set
            {
                mSecurityCtx = value;
            }
        }

        void INetworkMessage.Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // Consumes the version header without storing it, so mCallContextVersion keeps
            // whatever value this instance already had.
            MethodVersion.Deserialize(reader);

            mUserCredentials = SerializedSecurityObjectManager.DeserializeCredentials(reader);

            // These two reads must stay in the same order as the writes for organization and then
            // machine name; swapping either side would swap the two values.
            mOrganization = reader.ReadString();
            mMachineName = reader.ReadString();
            mSecurityCtx = (CmCallContext.SecurityContext)reader.ReadByte();

            mCurrentTransaction = SerializedObjectManager.DeserializeGUID(reader);
            mVersion = reader.ReadString();
            // Pairs with the WriteShort call at the end of Serialize, so it must remain the last
            // read.
            mFullVersion = reader.ReadInt16();
        }

        Credentials ICmCallContextMessage.UserCredentials
        {
            get
            {
                return mUserCredentials;
            }

            set
            {
                mUserCredentials = value;
            }
        }

        string ICmCallContextMessage.Organization
        {
            get
            {
                return mOrganization;
            }
        }

        string ICmCallContextMessage.MachineName
        {
            get
            {
                return mMachineName;
            }
        }

        string ICmCallContextMessage.Version
        {
            get
            {
                return mVersion;
            }
        }

        short ICmCallContextMessage.FullVersion
        {
            get
            {
                return mFullVersion;
            }
        }

        Credentials mUserCredentials = null;
        string mOrganization = null;
        /// <summary>
        /// Captured when the object is created, so a message built without Initialize still names
        /// the local machine.
        /// </summary>
        string mMachineName = CodiceUtils.CmEnvironment.MachineName;
        CmCallContext.SecurityContext mSecurityCtx =
            CmCallContext.SecurityContext.ctxNormal;

        /// <summary>
        /// Starts as Constants.IMPLICIT_TRANSACTION, so a context that never sets
        /// CurrentTransaction sends that Guid.
        /// </summary>
        Guid mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;

        /// <summary>
        /// Starts empty rather than null, so Serialize has a string to write when Initialize was
        /// never called.
        /// </summary>
        string mVersion = string.Empty;
        /// <summary>
        /// Has no initializer, so it is zero until Initialize or Deserialize sets it.
        /// </summary>
        short mFullVersion;

        byte mCallContextVersion = 0;
    }
}
