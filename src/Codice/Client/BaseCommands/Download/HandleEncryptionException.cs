/*
 * Recognizes decryption failures, and recovers from them by resetting the server's encryption
 * configuration and installing a fresh decryptor on a packet downloader.
 */
using System;

using Codice.CM.Common;

using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    internal static class HandleEncryptionException
    {
        internal static bool IsEncryptionException(Exception ex)
        {
            // A failure is recognized either by this exact message text or by a CmException whose
            // KeyMessage is CANNOT_DECRYPT_DATA. Any other exception is not treated as one.
            if (ex.Message == "Data cannot be decrypted, please ensure your encryption key password is correct.")
            {
                return true;
            }

            if (!(ex is CmException))
            {
                return false;
            }

            return (ex as CmException).KeyMessage == "CANNOT_DECRYPT_DATA";
        }

        internal static bool TryHandle(string server, CancelToken cancelToken, StandardDataPacketDownloader packetDownloader)
        {
            PlasticPipe.BuildPlasticServer buildPlasticServer =
                Client.Common.CmConnection.Get().GetBuildPlasticServer();

            bool encryptionConfigurationReset =
                Client.Common.Encryption.ClientEncryptionServiceProvider.ResetEncryptionConfiguration(
                    server,
                    cancelToken,
                    buildPlasticServer);

            // TryHandle returns true only when the reset succeeded, a decryptor was obtained and a
            // packet downloader received it. The reset itself still happens when packetDownloader
            // is null.
            if (!encryptionConfigurationReset)
            {
                return false;
            }

            IDataDecryptor decryptor =
                Client.Common.Encryption.ClientEncryptionServiceProvider.GetEncryptionService(
                    server, true, buildPlasticServer);

            if (decryptor == null)
            {
                return false;
            }

            if (packetDownloader != null)
            {
                packetDownloader.SetDecryptor(decryptor);
                return true;
            }

            return false;
        }
    }
}
