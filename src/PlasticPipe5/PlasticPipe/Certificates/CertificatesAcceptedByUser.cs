/*
 * Keeps an in-process list of accepted certificates, each identified by its SHA-1 hash string and
 * the MD5 hex of its raw data, seeded with one fixed pair. Adding does not check for duplicates,
 * and every operation holds the same lock. A lookup scans for entries with the same SHA-1 string
 * and accepts only when the MD5 also matches. An entry whose SHA-1 matches but whose MD5 differs
 * is logged, and the scan continues, so a later matching entry can still accept.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe5.PlasticPipe.Certificates
{
    internal static class CertificatesAcceptedByUser
    {
        class CertificateId
        {
            internal readonly string ShaCertificateHash;
            internal readonly string Md5CertificateHash;

            internal CertificateId(string shaHash, string md5Hash)
            {
                ShaCertificateHash = shaHash;
                Md5CertificateHash = md5Hash;
            }
        }


        /// <summary>
        /// The static constructor creates the lock and the list before any member runs, so no lazy
        /// initialisation is needed.
        /// </summary>
        static CertificatesAcceptedByUser()
        {
            mSyncLock = new object();
            mAcceptedCertificates = new List<CertificateId>();
            mAcceptedCertificates.Add(new CertificateId(
                "31A07BBEC5B2891E262A131CAFA9622802AED5C8",
                "5447F2F237407FE3B32B5F7AC645D33D"));
        }

        internal static void AddAcceptedX509Certificate(X509Certificate certificate)
        {
            CertificateId certificateId = new CertificateId(
                certificate.GetCertHashString(),
                CertificateMd5HashCalculator.GetCertHashString(certificate));
            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(certificateId);
            }
        }

        internal static void AddAcceptedPlasticCertInfo(PlasticCertInfo certificate)
        {
            CertificateId certificateId = new CertificateId(
                certificate.CertHashString, certificate.CalculatedMd5);
            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(certificateId);
            }
        }

        internal static bool IsAcceptedPlasticCertInfo(PlasticCertInfo certificate)
        {
            lock (mSyncLock)
            {
                foreach (CertificateId alreadyAccepted in mAcceptedCertificates)
                {
                    if (certificate.CertHashString != alreadyAccepted.ShaCertificateHash)
                        continue;

                    if (certificate.CalculatedMd5 == alreadyAccepted.Md5CertificateHash)
                        return true;

                    ValidatorLogger.LogCertificateWithInvalidMd5(
                        alreadyAccepted.Md5CertificateHash, certificate);
                }

                return false;
            }
        }

        /// <summary>
        /// The MD5 is computed at most once per call, and only after a SHA-1 match, so a
        /// certificate with no SHA-1 match is never MD5-hashed. The log call builds a
        /// PlasticCertInfo, which searches the custom store while the lock is held.
        /// </summary>
        internal static bool IsAcceptedX509Certificate(X509Certificate certificate)
        {
            lock (mSyncLock)
            {
                string md5Hash = null;

                foreach (CertificateId alreadyAccepted in mAcceptedCertificates)
                {
                    if (certificate.GetCertHashString() != alreadyAccepted.ShaCertificateHash)
                        continue;

                    if (md5Hash == null)
                        md5Hash = CertificateMd5HashCalculator.GetCertHashString(certificate);

                    if (md5Hash == alreadyAccepted.Md5CertificateHash)
                        return true;

                    ValidatorLogger.LogCertificateWithInvalidMd5(
                        alreadyAccepted.Md5CertificateHash,
                        CertificateValidator.FromCert(certificate));
                }

                return false;
            }
        }

        static object mSyncLock;
        static List<CertificateId> mAcceptedCertificates;
    }
}
