using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// How the data of a repository is encrypted: the AES variant and the password.
    /// </summary>
    public class EncryptionSettings
    {
        public EncryptionSettings(EnumCompressionType encryptionType, string password)
        {
            mEncryptionType = encryptionType;
            mPassword = password;
        }

        public EnumCompressionType EncryptionType
        {
            get { return mEncryptionType; }
        }

        public string Password
        {
            get { return mPassword; }
        }

        readonly EnumCompressionType mEncryptionType;
        readonly string mPassword;
    }
}
