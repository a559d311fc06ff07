/*
 * Loads a certificate with its key from a PFX file and returns null instead of throwing when the
 * file can't be read or holds no private key; each failure is logged to the "Channel" logger.
 */
using Codice.LogWrapper;
using System;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    public static class PfxCertificate
    {
        public static X509Certificate2 Load(string pfxPath, string password)
        {
            try
            {
                // The Exportable flag marks the loaded private key as exportable again.
                X509Certificate2 cert = new X509Certificate2(
                    pfxPath,
                    password,
                    X509KeyStorageFlags.Exportable);

                // A certificate without a private key gets the same null result as a load error.
                if (!cert.HasPrivateKey)
                {
                    mLog.ErrorFormat("Certificate '{0}' is not valid. It doesn't include a private key",
                        pfxPath);
                    return null;
                }

                return cert;
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Error importing certificate '{0}': {1},",
                    pfxPath, ex.Message);
                mLog.Debug(ex.StackTrace);

                return null;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
