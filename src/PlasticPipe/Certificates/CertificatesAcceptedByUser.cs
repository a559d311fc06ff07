/*
 * Keeps the process-wide list of certificates the user has accepted, each identified by a SHA hash
 * string and an MD5 hash string, and answers whether a given certificate is among them. The list
 * starts with six fixed pairs from the static constructor and only grows; nothing removes entries
 * or prevents duplicates. Every read and write goes through one lock, so certificates can be added
 * and checked from different threads. Both PlasticCertInfo and X509Certificate inputs are
 * supported, and in each case a match requires both hashes to agree.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class CertificatesAcceptedByUser
    {
        /// <summary>
        /// Pairs the two hash strings compared during lookup; the MD5 string may be null when it
        /// could not be computed.
        /// </summary>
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

        static object mSyncLock;
        static List<CertificateId> mAcceptedCertificates;

        /// <summary>
        /// Seeds the list with six hash pairs that count as accepted without ever asking the user.
        /// </summary>
        static CertificatesAcceptedByUser()
        {
            mSyncLock = new object();
            mAcceptedCertificates = new List<CertificateId>();
            mAcceptedCertificates.Add(
                new CertificateId("1B8FFCEBF50FE0701B24E863541EDA8950A5827B", "218692BDA94D972B810DF824E66C4312"));
            mAcceptedCertificates.Add(
                new CertificateId("E860344BF9E13C71467E9CB538739755E8ABA96A", "3154D540194732A812B4634CD7EEDABF"));
            mAcceptedCertificates.Add(
                new CertificateId("8AF533F96DEB39BD789660B83644E553E8D91738", "F01603F62B8DF5A868BB3069CDF999FB"));
            mAcceptedCertificates.Add(
                new CertificateId("31A07BBEC5B2891E262A131CAFA9622802AED5C8", "5447F2F237407FE3B32B5F7AC645D33D"));
            mAcceptedCertificates.Add(
                new CertificateId("6A812EF99286C1484E0337473A2D7DE326DD628B", "F91DB33D424FA902BCF2EEF422E6EBDD"));
            mAcceptedCertificates.Add(
                new CertificateId("63A481E3B9224E856B23F67C40A8112D1C3BD882", "C604C3E187E99C034C564A96CA813CB0"));
        }

        /// <summary>
        /// Takes the SHA string from the certificate itself and computes the MD5 separately; the
        /// entry is appended even if an equal one already exists.
        /// </summary>
        public static void AddAcceptedX509Certificate(X509Certificate certificate)
        {
            // windows behavior: md5 may be empty because we fail to read it
            CertificateId certId = new CertificateId(
                certificate.GetCertHashString(),
                CertificateMd5HashCalculator.GetCertHashString(certificate));

            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(certId);
            }
        }

        internal static void AddAcceptedPlasticCertInfo(
            PlasticCertInfo certificate)
        {
            CertificateId certId = new CertificateId(
                certificate.CertHashString,
                certificate.CalculatedMd5);

            lock (mSyncLock)
            {
                mAcceptedCertificates.Add(certId);
            }
        }

        internal static bool IsAcceptedPlasticCertInfo(
            PlasticCertInfo certificate)
        {
            // A SHA match whose MD5 differs is logged and skipped, and the scan goes on, so a
            // later entry with the same SHA and a matching MD5 still succeeds.
            lock (mSyncLock)
            {
                foreach (CertificateId knownCert in mAcceptedCertificates)
                {
                    // comparing the SHA: comparing the SHA is enough because the SHA is
                    // calculated from the certificate and 2 certificates shouldn't collide
                    // with the same SHA, so we can assume bothe certificate are the same
                    if (certificate.CertHashString != knownCert.ShaCertificateHash)
                        continue;

                    if (certificate.CalculatedMd5 == knownCert.Md5CertificateHash)
                        return true;

                    ValidatorLogger.LogCertificateWithInvalidMd5(
                        knownCert.Md5CertificateHash, certificate);
                }
            }

            return false;
        }

        internal static bool IsAcceptedX509Certificate(X509Certificate certificate)
        {
            lock (mSyncLock)
            {
                string certMd5Hash = null;

                foreach (CertificateId knownCert in mAcceptedCertificates)
                {
                    // comparing the SHA: comparing the SHA is enough because the SHA is
                    // calculated from the certificate and 2 certificates shouldn't collide
                    // with the same SHA, so we can assume bothe certificate are the same
                    if (certificate.GetCertHashString() !=
                        knownCert.ShaCertificateHash)
                        continue;

                    // The MD5 is computed lazily and once, only after some entry matches the SHA;
                    // certificates with no SHA match never need it.
                    if (certMd5Hash == null)
                        certMd5Hash = CertificateMd5HashCalculator.GetCertHashString(certificate);

                    // String equality treats two nulls as equal, so an entry added when the MD5
                    // could not be read matches a certificate whose MD5 again cannot be read.
                    if (certMd5Hash == knownCert.Md5CertificateHash)
                        return true;

                    ValidatorLogger.LogCertificateWithInvalidMd5(
                        knownCert.Md5CertificateHash,
                        CertificateValidator.FromCert(certificate));
                }
            }

            return false;
        }
    }
}
