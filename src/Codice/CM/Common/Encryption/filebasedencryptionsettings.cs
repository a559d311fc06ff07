/*
 * Manages per-server encryption settings stored on disk. A servers configuration file lists each
 * server's key file, and each key file, kept in the same directory, holds the encryption type and
 * an encrypted password. Setting writes a new key file and then appends the server entry.
 * Unsetting removes the entry and deletes the key file only when no other server still uses it.
 * Both changes run under one static lock so they don't interleave within the process. Reading
 * resolves the key file, decrypts the password and returns EncryptionSettings, turning any failure
 * other than a CmException into SERVER_ENCRYPTION_WRONG_KEY.
 */
using System;
using System.IO;
using Codice.LogWrapper;
using PlasticPipe;

namespace Codice.CM.Common.Encryption
{
    static class FileBasedEncryptionSettings
    {
        /// <summary>
        /// Rejects an empty server or password, and throws SERVER_ENCRYPTION_ALREADY_DEFINED when
        /// any entry already matches the server, including one written under a different but
        /// equivalent name.
        /// </summary>
        internal static void SetServerEncryption(
            string server,
            EnumCompressionType encryptionType,
            string encryptedPassword,
            string cryptedServersConf,
            BuildPlasticServer buildPlasticServer)
        {
            if (string.IsNullOrEmpty(server))
                throw new ArgumentException("The server cannot be empty", "server");

            if (string.IsNullOrEmpty(encryptedPassword))
                throw new ArgumentException("The password cannot be empty", "password");

            lock (mWriteSyncLock)
            {
                string keyFile = CryptedServersFile.FindKeyFileForServer(
                    server, cryptedServersConf, buildPlasticServer);

                if (keyFile != null)
                    throw new CmException("SERVER_ENCRYPTION_ALREADY_DEFINED", server);

                // The key file goes into the configuration file's directory. Only its file name is
                // recorded in the servers file.
                keyFile = KeyFile.Save(encryptionType, encryptedPassword, Path.GetDirectoryName(cryptedServersConf));
                CryptedServersFile.AddEntryForServer(server, keyFile, cryptedServersConf);
            }
        }

        internal static void UnsetServerEncryption(
            string server,
            string cryptedServersConf,
            BuildPlasticServer buildPlasticServer)
        {
            lock (mWriteSyncLock)
            {
                string keyFile;
                bool isKeyInUse;

                CryptedServersFile.RemoveEntryForServer(
                    server,
                    cryptedServersConf,
                    buildPlasticServer,
                    out keyFile,
                    out isKeyInUse);

                // No entry matched the server, so there is nothing to delete.
                if (keyFile == null)
                    return;

                // Another server still points at the same key file, so the file is kept.
                if (isKeyInUse)
                    return;

                KeyFile.Delete(keyFile, Path.GetDirectoryName(cryptedServersConf));
            }
        }

        /// <summary>
        /// Returns null when the server has no entry. keyFile starts as an empty string so the
        /// error log has a value even if the lookup itself throws.
        /// </summary>
        internal static EncryptionSettings GetEncryptionSettings(
            string server,
            string cryptedServersConf,
            BuildPlasticServer buildPlasticServer)
        {
            string keyFile = string.Empty;

            try
            {
                keyFile = CryptedServersFile.FindKeyFileForServer(
                    server, cryptedServersConf, buildPlasticServer);

                if (keyFile == null)
                    return null;

                string basePath = Path.GetDirectoryName(cryptedServersConf);
                return KeyFile.GetEncryptionSettings(keyFile, basePath, server);
            }
            catch (CmException)
            {
                throw;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("An error occurred reading the key file {0}. Error:{1}", keyFile, ex.Message);
                throw new CmException(ex, "SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
            }
        }

        internal static bool HasEncryptionSettingsForServer(
            string server,
            string crypterServersFile,
            BuildPlasticServer buildPlasticServer)
        {
            return CryptedServersFile.FindKeyFileForServer(
                server, crypterServersFile, buildPlasticServer) != null;
        }

        internal static string FindKeyFileForServer(
            string server,
            string crypterServersFile,
            BuildPlasticServer buildPlasticServer)
        {
            return CryptedServersFile.FindKeyFileForServer(
                server, crypterServersFile, buildPlasticServer);
        }

        static object mWriteSyncLock = new object();

        /// <summary>
        /// Shared by all methods of this class for logging read failures.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("FileBasedEncryption");
    }

    /// <summary>
    /// Each key file holds one line: an encryption name such as "AES256", a space, then the
    /// encrypted password.
    /// </summary>
    static class KeyFile
    {
        /// <summary>
        /// Picks a random GUID-based name and retries while that file exists, then writes the
        /// single line. Returns only the file name, which is what the servers file stores.
        /// </summary>
        internal static string Save(EnumCompressionType encryptionType, string encryptedPassword, string basePath)
        {
            string encryptionTypeString = EncryptionType.ToString(encryptionType);

            string fullPath = GenerateKeyFilePath(basePath);
            while (File.Exists(fullPath))
            {
                fullPath = GenerateKeyFilePath(basePath);
            }

            using (StreamWriter writer = new StreamWriter(fullPath))
            {
                writer.WriteLine(encryptionTypeString + KEY_FILE_SEPARATOR + encryptedPassword);
            }

            return Path.GetFileName(fullPath);
        }

        /// <summary>
        /// First treats keyFile as a path as given, then as a name inside configDirectory. Each
        /// failure is logged with its own reason but thrown as the same SERVER_ENCRYPTION_WRONG_KEY
        /// error.
        /// </summary>
        internal static EncryptionSettings GetEncryptionSettings(
            string keyFile, string configDirectory, string server)
        {
            string keyFilePath = keyFile;

            if (!File.Exists(keyFilePath))
            {
                keyFilePath = Path.Combine(configDirectory, keyFile);

                if (!File.Exists(keyFilePath))
                {
                    mLog.ErrorFormat("The key file {0} has not been found.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                }
            }

            using (StreamReader reader =
                new StreamReader(new FileStream(
                    keyFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string line = reader.ReadLine();

                if (line == null)
                {
                    mLog.ErrorFormat("The key file {0} is empty.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                }

                line = line.Trim();
                if (line == string.Empty)
                {
                    mLog.ErrorFormat("The key file {0} is empty.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                }

                int separatorIndex = line.IndexOf(KEY_FILE_SEPARATOR);
                // After Trim the separator can't be at index 0, so this mainly catches a line with
                // no space.
                if (separatorIndex <= 0)
                {
                    mLog.ErrorFormat("The key file {0} has a wrong format.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                }

                EnumCompressionType encryptionType =
                    EncryptionType.FromString(line.Substring(0, separatorIndex));

                if (encryptionType == EnumCompressionType.None)
                {
                    mLog.ErrorFormat("The key file {0} has a wrong encrytion type {1}.",
                        keyFile, line.Substring(0, separatorIndex));
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                }

                // Everything after the first space is decrypted. An empty or null result is
                // treated as a malformed password.
                string password = Codice.Utils.CryptoServices.GetDecryptedPassword(
                    line.Substring(separatorIndex + 1));

                if (string.IsNullOrEmpty(password))
                {
                    mLog.ErrorFormat("The key file {0} has a wrong password format.",
                        keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY", server, keyFile);
                }

                return new EncryptionSettings(encryptionType, password);
            }
        }

        /// <summary>
        /// Always resolves the name against configDirectory; Path.Combine returns an absolute
        /// keyFile unchanged.
        /// </summary>
        internal static void Delete(string keyFile, string configDirectory)
        {
            string keyFilePath = Path.Combine(configDirectory, keyFile);
            File.Delete(keyFilePath);
        }

        static string GenerateKeyFilePath(string basePath)
        {
            return Path.Combine(basePath, string.Format("{0}.key", Guid.NewGuid().ToString()));
        }

        const char KEY_FILE_SEPARATOR = ' ';

        static readonly ILog mLog = LogManager.GetLogger("KeyFile");
    }
}
