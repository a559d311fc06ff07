using Codice.CM.Common;
using Codice.CM.Common.Encryption;

namespace Codice.CM.Server.Encryption
{
    /// <summary>
    /// Provide Cryptography services based on Aes Service Provider
    /// </summary>
    public static class DataCryptoServiceProvider
    {
        /// <summary>
        /// Configures the strategy to be used by Encryption service for the servername provided as first parameter
        /// </summary>
        public static void SetServerEncryption(string server, EnumCompressionType encryptionType, string password)
        {
            // Settings are written to the file from GetConfigurationFile, the same file the
            // encryptor and decryptor read from.
            AesEncryptionServiceProvider.SetFileBasedEncryptionSettingsForServer(
                server,
                encryptionType,
                password,
                GetConfigurationFile(),
                ServiceLocator.GetBuildPlasticServer());
        }

        /// <summary>
        /// Gets an instance which can be used to decrypt any message sent from specified server.
        /// </summary>
        public static IDataDecryptor GetServerDecryptor (string server, bool bIsEncrytionNeeded)
        {
            // Settings are looked up on every call rather than held in this class.
            EncryptionSettings settings = FileBasedEncryptionSettings.GetEncryptionSettings(
                 server,
                 GetConfigurationFile(),
                 ServiceLocator.GetBuildPlasticServer());

            // The FIPS flag comes from server configuration on each call, not from the per-server
            // settings.
            return AesEncryptionServiceProvider.GetEncryptionService(
                server,
                bIsEncrytionNeeded,
                ServerConf.Get().IsFIPSCompliant(),
                settings);
        }

        /// <summary>
        /// Gets an instance to be used to encrypt messages to be sent to the specified server.
        /// </summary>
        public static IDataEncryptor GetServerEncryptor (string server, bool bIsEncrytionNeeded)
        {
            // Built with the same inputs as GetServerDecryptor; only the returned interface type
            // differs.
            EncryptionSettings settings = FileBasedEncryptionSettings.GetEncryptionSettings(
                 server, 
                 GetConfigurationFile(),
                 ServiceLocator.GetBuildPlasticServer());

            return AesEncryptionServiceProvider.GetEncryptionService(
                server,
                bIsEncrytionNeeded,
                ServerConf.Get().IsFIPSCompliant(),
                settings);
        }

        static string GetConfigurationFile()
        {
            // The file lives under ServerPath.Get(), so moving the server folder moves the
            // settings with it.
            return System.IO.Path.Combine(ServerPath.Get(), CRYPTO_FILE);
        }

        const string CRYPTO_FILE = "cryptedservers.conf";
    }
}
