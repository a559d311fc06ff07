/*
 * Certificate check for tube SSL connections. A chain with no policy errors is accepted. A chain
 * whose only error kind is chain errors is accepted when every chain status is UntrustedRoot, as
 * with a self-signed certificate. Any other error, such as a name mismatch, is rejected.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PlasticPipe.Tube
{
    internal static class TubeSslCertificateValidator
    {
        internal static bool Validate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Allow auto-generated SSL certificate
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                {
                    if ((chainStatus.Status != X509ChainStatusFlags.UntrustedRoot))
                        return false;
                }

                return true;
            }

            return false;
        }
    }
}
