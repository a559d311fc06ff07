/*
 * Holds the full call context sent with a request: credentials, organization, machine name,
 * security context, current transaction, a version string with a short full version, and an
 * optional import author. Initialize fills every field and picks the layout version, which
 * Serialize then follows. Deserialize reads the same fields in the same order and accepts layout
 * versions 0 and 1. The interface accessors read or replace single fields without touching the
 * layout version.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextMessage : ICmCallContextMessage, INetworkMessage
    {
        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mCallContextVersion);
            SerializedCredentials.Serialize(mUserCredentials, writer);
            // A null organization is written as an empty string, so a receiver gets an empty
            // organization rather than null.
            if (mOrganization != null)
            {
                writer.WriteString(mOrganization);
            }
            else
            {
                writer.WriteString(string.Empty);
            }
            writer.WriteString(mMachineName);
            writer.WriteByte((byte)mSecurityCtx);
            SerializedGuid.Serialize(mCurrentTransaction, writer);
            writer.WriteString(mVersion);
            writer.WriteInt16(mFullVersion);
            // The import author is a trailing field of layout version 1 only, so the version 0
            // layout ends right after the full version.
            if (mCallContextVersion == 0x01)
            {
                if (mImportAuthor != null)
                {
                    writer.WriteString(mImportAuthor);
                }
                else
                {
                    writer.WriteString(string.Empty);
                }
            }
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version > 1)
            {
                throw new CmCallContextMessageVersionNotSupportedException(0, 0, version);
            }

            mUserCredentials = SerializedCredentials.Deserialize(reader);
            mOrganization = reader.ReadString();
            // Only a non-empty organization is trimmed, so " org1 " arrives as "org1".
            if (!string.IsNullOrEmpty(mOrganization))
            {
                mOrganization = mOrganization.Trim();
            }
            mMachineName = reader.ReadString();
            mSecurityCtx = (CmCallContext.SecurityContext)reader.ReadByte();
            mCurrentTransaction = SerializedGuid.Deserialize(reader);
            mVersion = reader.ReadString();
            mFullVersion = reader.ReadInt16();

            // When this trailer is absent the author keeps its previous value, which is null on a
            // fresh instance.
            if (version == 0x01)
            {
                mImportAuthor = reader.ReadString();
            }
        }

        void ICmCallContextMessage.SetVersion(byte version)
        {
            mCallContextVersion = version;
        }

        void ICmCallContextMessage.Initialize(
            System.Guid currentTransaction,
            string machineName,
            string organization,
            CmCallContext.SecurityContext securityCtx,
            Credentials userCredentials,
            string version,
            short fullVersion,
            string importAuthor)
        {
            mCurrentTransaction = currentTransaction;
            mMachineName = machineName;
            mOrganization = organization;
            mSecurityCtx = securityCtx;
            mUserCredentials = userCredentials;
            mVersion = version;
            mFullVersion = fullVersion;
            mImportAuthor = importAuthor;

            // The layout version follows the author. A null or empty author gives version 0 and no
            // author on the wire; any other author gives version 1, so Serialize writes it.
            if (string.IsNullOrEmpty(importAuthor))
            {
                mCallContextVersion = 0;
                return;
            }

            mCallContextVersion = 1;
        }

        System.Guid ICmCallContextMessage.CurrentTransaction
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

        /// <summary>
        /// Setting the author here leaves the layout version alone. The author is serialized only
        /// when the version is already 1, through Initialize or SetVersion.
        /// </summary>
        string ICmCallContextMessage.ImportAuthor
        {
            get
            {
                return mImportAuthor;
            }
            set
            {
                mImportAuthor = value;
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

        /// <summary>
        /// These defaults apply when a message is built without Initialize: the machine name from
        /// CmEnvironment and the implicit transaction constant.
        /// </summary>
        string mMachineName = CmEnvironment.MachineName;
        System.Guid mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
        Codice.CM.Common.CmCallContext.SecurityContext mSecurityCtx;
        Credentials mUserCredentials;
        string mVersion = string.Empty;
        string mOrganization;
        short mFullVersion;
        string mImportAuthor;
        /// <summary>
        /// This is the layout version of the message itself, separate from mVersion, which is a
        /// version string carried as data.
        /// </summary>
        private byte mCallContextVersion;
    }
}
