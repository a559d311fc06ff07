using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using PlasticPipe.Certificates;

using Codice.CM.Server.Configuration;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.WebAdmin
{
    /// <summary>
    /// Loads the certificate of the first secured endpoint:
    /// - If the endpoint points at a dedicated SSL pfx, use that.
    /// - Otherwise, fall back to ssl-certificate.pfx.
    /// </summary>
    internal static class LoadServerCertificate
    {
        internal static X509Certificate2 Load(string networkConfigFile)
        {
            // Only the first endpoint whose security is not None is used; any later secured
            // endpoints are ignored.
            NetworkConfiguration.EndPoint endpoint =
                NetworkConfiguration.Load(networkConfigFile).Find(e => e.Security != NetworkConfiguration.SecurityType.None);

            return LoadCertificateFromEndpoint(endpoint);
        }

        private static X509Certificate2 LoadCertificateFromEndpoint(
            NetworkConfiguration.EndPoint endpoint)
        {
            // With no secured endpoint there is no certificate to load, and the caller receives
            // null.
            if (endpoint == null)
                return null;

            try
            {
                string certPath = SelfSignedCertificate.GetFullPathForPfx(
                    string.IsNullOrEmpty(endpoint.SslPfxFile) ? "ssl-certificate.pfx" : endpoint.SslPfxFile);

                string password = string.IsNullOrEmpty(endpoint.SslPfxFilePassword) ?
                    StartPlasticProtocolServer.SELF_SIGNED_CERTIFICATE_PASSWORD : CryptoServices.GetDecryptedPassword(endpoint.SslPfxFilePassword);

                // The self-signed certificate is only generated when the file is missing or empty,
                // so an existing certificate is never overwritten.
                if (NeedsToCreateSelfSignedCertificate(certPath, password))
                    SelfSignedCertificate.Create(certPath);

                return PfxCertificate.Load(certPath, password);
            }
            catch (Exception ex)
            {
                // Any failure, whether decrypting, creating or loading, is logged and turned into
                // a null result rather than propagated.
                mLog.WarnFormat("Unable to load certificate from '{0}': {1}",
                    endpoint.SslPfxFile, ex.Message);
                return null;
            }
        }

        private static bool NeedsToCreateSelfSignedCertificate(string certPath, string password)
        {
            if (string.IsNullOrEmpty(certPath))
                return true;

            // A zero-length file counts as missing, so an empty leftover file can be replaced by
            // the default certificate.
            if (File.Exists(certPath) && new FileInfo(certPath).Length > 0)
                return false;

            // Only auto-create for the well-known self-signed filename with the well-known
            // default password. Custom paths and custom passwords are NOT auto-created — the
            // user provided them deliberately, so silently substituting a self-signed cert would
            // break their TLS contract without warning.
            if (Path.GetFileName(certPath) != "ssl-certificate.pfx")
                return false;

            return password == StartPlasticProtocolServer.SELF_SIGNED_CERTIFICATE_PASSWORD;
        }

        static readonly ILog mLog = LogManager.GetLogger("LoadServerCertificate");
    }
}
