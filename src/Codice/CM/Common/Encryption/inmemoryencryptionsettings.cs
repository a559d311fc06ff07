/*
 * Holds one server's encryption type and encrypted password in memory, parsing the server name
 * once at construction. It returns decrypted EncryptionSettings only when a queried server parses
 * to a PlasticServer equal to the stored one.
 */
using PlasticPipe;

namespace Codice.CM.Common.Encryption
{
    internal class InMemoryEncryptionSettings
    {
        internal InMemoryEncryptionSettings(
            string server,
            EnumCompressionType encryptionType,
            string encryptedPassword,
            BuildPlasticServer buildPlasticServer)
        {
            mPlasticServer = buildPlasticServer.FromString(server);
            mEncryptionType = encryptionType;
            mEncryptedPassword = encryptedPassword;
        }

        internal EncryptionSettings GetEncryptionSettings(
            string server,
            BuildPlasticServer buildPlasticServer)
        {
            // Returns null when the server didn't parse or no password was supplied.
            if (mPlasticServer == null || mEncryptedPassword == null)
                return null;

            if (!IsMatchingServer(server, buildPlasticServer))
                return null;

            // The password is kept encrypted and decrypted again on each call.
            return new EncryptionSettings(
                mEncryptionType,
                Codice.Utils.CryptoServices.GetDecryptedPassword(mEncryptedPassword));
        }

        /// <summary>
        /// Compares servers only and ignores the password, so it can return true while
        /// GetEncryptionSettings returns null.
        /// </summary>
        internal bool HasEncryptionSettingsForServer(string server, BuildPlasticServer buildPlasticServer)
        {
            return IsMatchingServer(server, buildPlasticServer);
        }

        bool IsMatchingServer(string server, BuildPlasticServer buildPlasticServer)
        {
            return buildPlasticServer.FromString(server).EqualsTo(mPlasticServer);
        }

        readonly PlasticServer mPlasticServer;
        readonly EnumCompressionType mEncryptionType;
        readonly string mEncryptedPassword;
    }
}
