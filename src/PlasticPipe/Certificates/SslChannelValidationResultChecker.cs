/*
 * Reads SslPolicyErrors flags for the validator. It answers whether there were no errors at all,
 * whether the certificate or the host name passes on its own, and whether chain errors stay within
 * a tolerated set so later checks may go on.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    public static class SslChannelValidationResultChecker
    {
        /// <summary>
        /// These chain statuses don't stop validation. Any other status, such as NotTimeValid,
        /// stops it.
        /// </summary>
        const X509ChainStatusFlags ALLOWED_CHAIN_ERRORS =
            X509ChainStatusFlags.NotTimeNested |
            X509ChainStatusFlags.UntrustedRoot |
            X509ChainStatusFlags.RevocationStatusUnknown |
            X509ChainStatusFlags.PartialChain |
            X509ChainStatusFlags.OfflineRevocation;

        /// <summary>
        /// Only an exact match passes, so any set flag fails, even a name mismatch alone.
        /// </summary>
        public static bool IsAccepted(
            SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Both the missing-certificate flag and the chain-error flag must be clear.
        /// </summary>
        public static bool IsValidCertificate(
            SslPolicyErrors errors)
        {
            return !AreThereMissingCertificates(errors) &&
                !ContainsChainErrors(errors);
        }

        public static bool IsValidHostName(
            SslPolicyErrors errors)
        {
            return !IsCertificateNameMismatch(errors);
        }

        public static bool IsCertificateValidationAllowed(
            SslPolicyErrors sslPolicyErrors,
            X509Chain chain)
        {
            // When there are no chain errors, the chain is not inspected.
            if (!ContainsChainErrors(sslPolicyErrors))
                return true;

            return IsCertificateValidationAllowed(chain);
        }

        static bool AreThereMissingCertificates(SslPolicyErrors errors)
        {
            return IsFlagSet(
                SslPolicyErrors.RemoteCertificateNotAvailable, errors);
        }

        static bool ContainsChainErrors(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateChainErrors, errors);
        }

        static bool IsCertificateNameMismatch(SslPolicyErrors errors)
        {
            return IsFlagSet(SslPolicyErrors.RemoteCertificateNameMismatch, errors);
        }

        /// <summary>
        /// True only when every bit of flag is present in flags.
        /// </summary>
        static bool IsFlagSet(SslPolicyErrors flag, SslPolicyErrors flags)
        {
            return (flags & flag) == flag;
        }

        static bool IsCertificateValidationAllowed(
            X509Chain chain)
        {
            // A null status array counts as no stoppers, and an empty array also passes through
            // the loop.
            if (chain.ChainStatus == null)
                return true;

            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                if (IsStopper(status.Status))
                    return false;
            }

            return true;
        }

        static bool IsStopper(X509ChainStatusFlags status)
        {
            // Masks off the tolerated bits. UntrustedRoot|PartialChain leaves NoError and is
            // allowed, while UntrustedRoot|NotTimeValid leaves NotTimeValid and stops validation.
            return (status & ~ALLOWED_CHAIN_ERRORS) != X509ChainStatusFlags.NoError;
        }
    }
}
