/*
 * Holds a copied summary of a certificate for the UI prompts and the accepted and pending lists.
 * FromCert fills the certificate fields, but it does not set the hostname fields or the two Needs
 * flags.
 */
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    public class PlasticCertInfo
    {
        public string Subject;
        public string Issuer;
        public string Format;
        public string ExpirationDateString;
        public string KeyAlgorithm;
        public string CertHashString;
        public string CalculatedMd5;

        public bool bAlreadyInstalledOnServer;

        public bool NeedsUserCertValidation = false;
        public bool NeedsUserHostValidation = false;

        public string Hostname;
        public string CertHostname;
    }
}
