/*
 * Loads the TLS certificate for the web admin from an endpoint in the network configuration whose
 * security type is not None. Load picks that endpoint. LoadCertificateFromEndpoint then resolves
 * the pfx path and the password. It creates a self-signed certificate only when the legacy default
 * file is missing or empty and the legacy password applies. Finally it loads the pfx. A missing
 * secured endpoint, or any exception along the way, yields null.
 */
using System;
using System.IO;

using Codice.CM.Server.Configuration;

using Codice.LogWrapper;
using Codice.Utils;

using PlasticPipe.Certificates;

using EndPoint = Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint;

namespace Codice.CM.Server.WebAdmin
{
    internal static class LoadServerCertificate
    {
        internal static System.Security.Cryptography.X509Certificates.X509Certificate2 Load(
            string networkConfigFile)
        {
            // If no endpoint has security enabled, serverEndpoint is null and the next call
            // returns null.
            EndPoint serverEndpoint = NetworkConfiguration.Load(networkConfigFile)
                .Find(e => e.Security != EndPoint.SecurityType.None);

            return LoadCertificateFromEndpoint(serverEndpoint);
        }

        static System.Security.Cryptography.X509Certificates.X509Certificate2
            LoadCertificateFromEndpoint(EndPoint endpoint)
        {
            if (endpoint == null)
                return null;

            try
            {
                // An empty SslPfxFile falls back to the same literal as LegacyDefaultPfxFileName,
                // so NeedsToCreateSelfSignedCertificate can recognise the default file by name.
                string fullPath = SelfSignedCertificate
                    .GetFullPathForPfx(string.IsNullOrEmpty(endpoint.SslPfxFile)
                    ? "ssl-certificate.pfx"
                    : endpoint.SslPfxFile);
                string decryptedPfxPassword = GetCertificatePassword(endpoint);

                if (NeedsToCreateSelfSignedCertificate(
                        fullPath, decryptedPfxPassword))
                    SelfSignedCertificate.Create(fullPath);

                return PfxCertificate.Load(fullPath, decryptedPfxPassword);
            }
            catch (Exception ex)
            {
                // Logs SslPfxFile as configured, which is empty when the default file name was
                // used.
                mLog.WarnFormat(
                    "Unable to load certificate from '{0}': {1}",
                    endpoint.SslPfxFile, ex.Message);

                return null;
            }
        }

        static string GetCertificatePassword(EndPoint endpoint)
        {
            // if pfx password is given, decrypt it and continue to use the given pfx
            if (!string.IsNullOrEmpty(endpoint.SslPfxFilePassword))
                return CryptoServices.GetDecryptedPassword(endpoint.SslPfxFilePassword);

            // if ssl_pfx_file was given and ssl_pfx_file_password is empty,
            // no password is used
            if (!string.IsNullOrEmpty(endpoint.SslPfxFile))
                return null;

            return LegacyDefaultPfxPasswordValue;
        }

        /// <summary>
        /// An empty path returns true, and an existing non-empty file is never regenerated. For
        /// example, a missing custom "web.pfx" returns false, so the load is still attempted and
        /// any failure is caught by the caller.
        /// </summary>
        static bool NeedsToCreateSelfSignedCertificate(
            string certPath, string password)
        {
            if (string.IsNullOrEmpty(certPath))
                return true;

            if (File.Exists(certPath) &&
                new FileInfo(certPath).Length > 0L)
                return false;

            if (Path.GetFileName(certPath) != LegacyDefaultPfxFileName)
                return false;

            return password == LegacyDefaultPfxPasswordValue;
        }

        static readonly ILog mLog = LogManager.GetLogger("LoadServerCertificate");

        const string LegacyDefaultPfxFileName = "ssl-certificate.pfx";
        const string LegacyDefaultPfxPasswordValue = StartPlasticProtocolServer.SELF_SIGNED_CERTIFICATE_PASSWORD;
    }
}
