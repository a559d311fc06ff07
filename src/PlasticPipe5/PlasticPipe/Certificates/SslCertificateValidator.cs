/*
 * Acts as a TLS remote-certificate callback that decides whether a server certificate is accepted,
 * and records why when it is not. CertificateValidation accepts at once when the platform reports
 * no policy errors. Otherwise it checks the chain with IsValidCertificate and the name with
 * IsValidCertificateHostName; for the cases the platform flagged, these defer to
 * CertificateValidator and CertificateHostValidator. On rejection it stores a PlasticCertInfo
 * saying whether the certificate, the host name or both need user confirmation, which the caller
 * reads through GetNotValidatedCertInfo after the handshake fails. Each instance is bound to one
 * expected host name.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PlasticPipe5.PlasticPipe.Certificates
{
    internal class SslCertificateValidator
    {
        internal SslCertificateValidator(string hostName)
        {
            mHostName = hostName;
        }

        /// <summary>
        /// A rejected certificate yields false, so the handshake fails without an exception from
        /// here; an exception raised while checking is logged with full details and rethrown.
        /// </summary>
        internal bool CertificateValidation(
            object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            { 
                if (IsAcceptedByChannel(sslPolicyErrors))
                {
                    ValidatorLogger.LogValidCertificateInfo(sender, certificate, chain, sslPolicyErrors);
                    return true;
                }

                bool isValidCertificate = IsValidCertificate(certificate, chain, sslPolicyErrors);

                string certHostName = CertificateHostValidator.GetCertificateHostName(certificate);
                bool isValidCertificateHostName = IsValidCertificateHostName(
                    sslPolicyErrors, mHostName, certHostName);

                if (isValidCertificate &&
                    isValidCertificateHostName)
                {
                    ValidatorLogger.LogAcceptedCertificate(
                        sender, certificate, chain, sslPolicyErrors);
                    return true;
                }

                ValidatorLogger.LogInvalidCertificateError(sender, certificate, chain, sslPolicyErrors);

                // This is set only on rejection, so it stays null after an accepted certificate; a
                // later rejection on the same instance overwrites it.
                mNotValidatedCertificate = CertificateValidator.FromCert(certificate);
                mNotValidatedCertificate.NeedsUserCertValidation = !isValidCertificate;
                mNotValidatedCertificate.NeedsUserHostValidation = !isValidCertificateHostName;
                mNotValidatedCertificate.Hostname = mHostName;
                mNotValidatedCertificate.CertHostname = certHostName;

                return false;
            }
            catch(Exception ex)
            {
                 ValidatorLogger.LogValidationCertificateError(sender, certificate, chain, sslPolicyErrors, ex);
                 throw;
            }
        }



        internal  PlasticCertInfo GetNotValidatedCertInfo()
        {
            return mNotValidatedCertificate;
        }

        bool IsValidCertificateHostName(SslPolicyErrors sslPolicyErrors,
            string hostName,
            string certHostName)
        {
            // Without the name-mismatch flag the name is accepted even if certHostName differs
            // from hostName; with the flag, CertificateHostValidator decides.
            if (!IsInvalidHostNameByChannel(sslPolicyErrors))
                return true; // cert is ok, it doesn't contain hostname errors

            return CertificateHostValidator.IsValidCertificateHost(hostName, certHostName);
        }

        /// <summary>
        /// Traced cases: RemoteCertificateNotAvailable alone is left to
        /// CertificateValidator.IsValid. Chain errors that include a stopper status return false at
        /// once. Only a name mismatch, with neither chain flag set, returns true here.
        /// </summary>
        static bool IsValidCertificate(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            bool canBeValidatedByPlastic = false;

            if (AreThereMissingCertificates(sslPolicyErrors))
                canBeValidatedByPlastic = true;

            if (ContainsChainErrors(sslPolicyErrors))
            {
                //It may contain selfsigned certificates which must be validated by Plastic
                // If doesn't contain Stoppers errors must be returned
                if (!CanBeValidatedByPlastic(chain))
                    return false;

                canBeValidatedByPlastic = true;
            }

            if (!canBeValidatedByPlastic)
                return true; // there aren't chain errors for Plastic to validate, so the certificate is ok

            // if chain errors are from x509, plastic server has to validate them
            return CertificateValidator.IsValid(certificate);
        }

        static bool CanBeValidatedByPlastic(X509Chain chain)
        {
            // A null status array counts as having no stopper.
            if (chain.ChainStatus == null)
                return true;

            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                //Stopper errors should not be accepted
                if (IsStopper(status.Status))
                    return false;
            }

            return true;
        }

        static bool IsStopper(X509ChainStatusFlags status)
        {
            // Any bit outside the allowed set makes the status a stopper. For example,
            // UntrustedRoot alone passes, but UntrustedRoot|NotTimeValid fails because
            // NotTimeValid is not allowed.
            return (status & ~(ALLOWED_CHAIN_ERRORS)) != 0;
        }

        static bool IsAcceptedByChannel(SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        static bool AreThereMissingCertificates(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateNotAvailable, errors);
        }

        static bool ContainsChainErrors(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateChainErrors, errors);
        }

        static bool IsInvalidHostNameByChannel(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateNameMismatch, errors);
        }

        static bool IsFlagSet(SslPolicyErrors flag, SslPolicyErrors flags)
        {
            // This requires every bit of flag to be set in flags; with the single-bit
            // SslPolicyErrors values used here it is a plain membership test.
            return (flags & flag) == flag;
        }

        /// <summary>
        /// These chain problems are tolerated and handed on to CertificateValidator; any other
        /// status flag, such as NotTimeValid or Revoked, rejects the certificate outright.
        /// </summary>
        const X509ChainStatusFlags ALLOWED_CHAIN_ERRORS = (X509ChainStatusFlags.NotTimeNested  |
                                                           X509ChainStatusFlags.UntrustedRoot |
                                                           X509ChainStatusFlags.RevocationStatusUnknown |
                                                           X509ChainStatusFlags.PartialChain);

        string mHostName;
        PlasticCertInfo mNotValidatedCertificate;
    }
}
