/*
 * Records a server certificate the user accepted. It adds a host alias when the host name check
 * failed, and it marks the certificate accepted when its own validation failed. When addToStore is
 * set, it also queues the certificate for installation.
 */
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class ServerCertificateInstaller
    {
        public static void InstallServerCertificate(
            PlasticCertInfo cert, bool addToStore)
        {
            if (cert.NeedsUserHostValidation)
                HostAliasesAcceptedByUser.Add(
                    cert.CertHostname, cert.Hostname);

            if (!cert.NeedsUserCertValidation)
                return;

            CertificatesAcceptedByUser.AddAcceptedPlasticCertInfo(cert);

            if (addToStore)
                CertificatesPendingToBeInstalled.Add(cert);
        }
    }
}
