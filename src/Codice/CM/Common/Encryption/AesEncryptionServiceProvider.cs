/*
 * Builds an AES encryption service from supplied settings and applies two server policies to it: a
 * FIPS-compliant server must not get one, and a server that requires encryption must have one. The
 * other static methods forward to FileBasedEncryptionSettings to add, remove, look up or test for
 * a server's entry in a servers configuration file that points at key files. The testing entry
 * point reads the settings from that file and passes them through the same GetEncryptionService
 * checks.
 */
using PlasticPipe;

namespace Codice.CM.Common.Encryption
{
    public static class AesEncryptionServiceProvider
    {
        /// <summary>
        /// Returns null only when no settings exist and encryption is not required. The service is
        /// built first, so the FIPS check applies only when settings exist and the
        /// required-encryption check only when they don't.
        /// </summary>
        public static AesEncryptionService GetEncryptionService(
            string server,
            bool bIsEncryptionNeeded,
            bool bIsFIPSCompliant,
            EncryptionSettings encryptionSettings)
        {
            AesEncryptionService cryptoServiceResult = BuildCryptoService(encryptionSettings);

            if (cryptoServiceResult != null)
            {
                // Having settings on a FIPS-compliant server is an error rather than a silent
                // fallback to no encryption.
                if (bIsFIPSCompliant)
                    throw new CmException("FIPS_COMPLIANT_SERVER_ENCRYPTION_NO_ALLOWED", server);

                return cryptoServiceResult;
            }

            // Reached only with null settings, so a server that demands encryption but has none
            // configured fails here.
            if (bIsEncryptionNeeded)
                throw new CmException("SERVER_ENCRYPTION_NEEDED", server);

            // Always null at this point, meaning the caller works unencrypted.
            return cryptoServiceResult;
        }

        public static void SetFileBasedEncryptionSettingsForServer(
            string server,
            EnumCompressionType encryptionType,
            string encryptedPassword,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            FileBasedEncryptionSettings.SetServerEncryption(
                server,
                encryptionType,
                encryptedPassword,
                configurationFile,
                buildPlasticServer);
        }

        public static void UnsetServerEncryption(
            string server,
            string configurationFile,
            BuildPlasticServer buildPlasticServer)
        {
            FileBasedEncryptionSettings.UnsetServerEncryption(server, configurationFile, buildPlasticServer);
        }

        public static bool IsEncryptedServer(
            string server,
            string crypterServersFile,
            BuildPlasticServer buildPlasticServer)
        {
            return FileBasedEncryptionSettings.HasEncryptionSettingsForServer(server, crypterServersFile, buildPlasticServer);
        }

        public static string FindKeyFile(
            string server,
            string crypterServersFile,
            BuildPlasticServer buildPlasticServer)
        {
            return FileBasedEncryptionSettings.FindKeyFileForServer(server, crypterServersFile, buildPlasticServer);
        }

        public static AesEncryptionService GetEncryptionServiceFromFileBasedSettings_ForTesting(
            string server,
            bool bIsEncrytionNeeded,
            string configurationFile,
            bool bIsFIPSCompliant,
            BuildPlasticServer buildPlasticServer)
        {
            EncryptionSettings encryptionSettings = FileBasedEncryptionSettings.GetEncryptionSettings(
                server, configurationFile, buildPlasticServer);

            return GetEncryptionService(server, bIsEncrytionNeeded, bIsFIPSCompliant, encryptionSettings);
        }

        /// <summary>
        /// Null settings yield null, which GetEncryptionService reads as "no encryption
        /// configured".
        /// </summary>
        static AesEncryptionService BuildCryptoService(EncryptionSettings encryptionSettings)
        {
            if (encryptionSettings == null)
                return null;

            return new AesEncryptionService(encryptionSettings.Password, encryptionSettings.EncryptionType);
        }
    }
}
