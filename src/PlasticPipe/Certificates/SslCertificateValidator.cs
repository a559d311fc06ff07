/*
 * Checks a server's TLS certificate for one host name through a method shaped like a remote
 * certificate validation callback. SslPolicyErrors of None passes at once. Otherwise the
 * certificate and its host name are checked separately, first through
 * SslChannelValidationResultChecker and then through CertificateValidator or
 * CertificateHostValidator, and both must pass. On rejection it keeps a PlasticCertInfo recording
 * which check failed, and GetNotValidatedCertInfo returns that to the caller.
 */
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    internal class SslCertificateValidator
    {
        internal SslCertificateValidator(string hostName)
        {
            mHostName = hostName;
        }

        internal bool CertificateValidation(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                // Fast path: there are no policy errors, so no further checks run.
                if (SslChannelValidationResultChecker.IsAccepted(sslPolicyErrors))
                {
                    ValidatorLogger.LogValidCertificateInfo(
                        mHostName, certificate, chain, sslPolicyErrors);
                    return true;
                }

                bool isValidCertificate = IsValidCertificate(
                    certificate, chain, sslPolicyErrors);

                // The certificate's host name is read once and used both for the host check and in
                // the stored info.
                string certHostName = CertificateHostValidator.GetCertificateHostName(
                    certificate);

                bool isValidCertificateHostName = IsValidCertificateHostName(
                    sslPolicyErrors, mHostName, certHostName);

                if (isValidCertificate && isValidCertificateHostName)
                {
                    ValidatorLogger.LogAcceptedCertificate(
                        mHostName, certificate, chain, sslPolicyErrors);
                    return true;
                }

                ValidatorLogger.LogInvalidCertificateError(
                    mHostName, certificate, chain, sslPolicyErrors);

                // Each rejection replaces the info stored earlier. The field stays null until the
                // first rejection.
                mNotValidatedCertificate = CertificateValidator.FromCert(certificate);
                // The two flags say which check failed, and both are true when both checks failed.
                mNotValidatedCertificate.NeedsUserCertValidation =
                    !isValidCertificate;
                mNotValidatedCertificate.NeedsUserHostValidation =
                    !isValidCertificateHostName;
                mNotValidatedCertificate.Hostname = mHostName;
                mNotValidatedCertificate.CertHostname = certHostName;

                return false;
            }
            catch (System.Exception ex)
            {
                // The exception is logged and rethrown. Stored info from any earlier rejection is
                // left as it was.
                ValidatorLogger.LogValidationCertificateError(
                    mHostName, certificate, chain, sslPolicyErrors, ex);
                throw;
            }
        }

        internal PlasticCertInfo GetNotValidatedCertInfo()
        {
            return mNotValidatedCertificate;
        }

        /// <summary>
        /// With no name-mismatch flag the host passes. Otherwise CertificateHostValidator compares
        /// the requested host with the certificate's.
        /// </summary>
        static bool IsValidCertificateHostName(
            System.Net.Security.SslPolicyErrors sslPolicyErrors,
            string hostName,
            string certHostName)
        {
            if (SslChannelValidationResultChecker.IsValidHostName(sslPolicyErrors))
                return true;

            return CertificateHostValidator.IsValidCertificateHost(
                hostName, certHostName);
        }

        /// <summary>
        /// Works in three stages. First, no missing-certificate flag and no chain-error flag means
        /// valid. Next, a chain status outside the tolerated set means invalid. Otherwise
        /// CertificateValidator decides.
        /// </summary>
        static bool IsValidCertificate(
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (SslChannelValidationResultChecker.IsValidCertificate(
                    sslPolicyErrors))
                return true;

            if (!SslChannelValidationResultChecker.IsCertificateValidationAllowed(
                    sslPolicyErrors,
                    chain))
                return false;

            return CertificateValidator.IsValid(certificate);
        }

        string mHostName;
        PlasticCertInfo mNotValidatedCertificate;
    }
}
