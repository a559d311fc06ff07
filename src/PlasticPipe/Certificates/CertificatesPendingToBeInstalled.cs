using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    /// <summary>
    /// Certificates the user chose to add to the store, keyed by SHA hash string, waiting to be
    /// installed.
    /// </summary>
    public static class CertificatesPendingToBeInstalled
    {
        /// <summary>
        /// A second Add with the same SHA keeps the first entry. A differing MD5 is only logged,
        /// outside the lock.
        /// </summary>
        public static void Add(PlasticCertInfo certInfo)
        {
            PlasticCertInfo knownCert;

            lock (mLock)
            {
                if (!mPendingList.TryGetValue(
                        certInfo.CertHashString, out knownCert))
                {
                    mPendingList.Add(certInfo.CertHashString, certInfo);
                    return;
                }

                //Need to compare also the certificate MD5.
                //windows has something to do and when we fail to read the MD5 for a given
                //certificate we store an empty hash, so be want to skip the validation in
                //that case to avoid breaking connections.

                if (knownCert.CalculatedMd5 == certInfo.CalculatedMd5)
                    return;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(
                knownCert.CalculatedMd5, certInfo);
        }

        /// <summary>
        /// The entry is removed whenever it is found, so this returns true at most once per
        /// certificate. A mismatched MD5 also removes it and returns false.
        /// </summary>
        internal static bool NeedToBeInstalled(X509Certificate cert)
        {
            PlasticCertInfo knownCert;

            lock (mLock)
            {
                if (!mPendingList.TryGetValue(
                        cert.GetCertHashString(), out knownCert))
                {
                    return false;
                }

                mPendingList.Remove(cert.GetCertHashString());

                string currentMd5Hash = CertificateMd5HashCalculator.GetCertHashString(cert);

                //Need to compare also the certificate MD5.
                //windows has something to do and when we fail to read the MD5 for a given
                //certificate we store an empty hash, so be want to skip the validation in
                //that case to avoid breaking connections.
                if (currentMd5Hash == knownCert.CalculatedMd5)
                    return true;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(
                knownCert.CalculatedMd5, CertificateValidator.FromCert(cert));

            return false;
        }

        static object mLock = new object();

        static Dictionary<string, PlasticCertInfo> mPendingList =
            new Dictionary<string, PlasticCertInfo>();
    }
}
