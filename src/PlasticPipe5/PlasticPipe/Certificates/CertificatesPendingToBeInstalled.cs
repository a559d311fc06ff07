/*
 * Queues certificates, keyed by SHA-1 hash string, that should be installed into the custom store
 * the next time they are validated. Add keeps the first entry for a key: a later entry with the
 * same MD5 is ignored, and one with a different MD5 is only logged. NeedToBeInstalled removes the
 * entry on lookup whether or not the MD5 matches, so each queued entry triggers at most one
 * install. Logging runs after the lock is released.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe5.PlasticPipe.Certificates
{
    public static class CertificatesPendingToBeInstalled
    {
        public static void Add(PlasticCertInfo certInfo)
        {
            PlasticCertInfo previousItem;
            lock (mLock)
            {
                if (!mPendingList.TryGetValue(certInfo.CertHashString, out previousItem))
                {
                    mPendingList.Add(certInfo.CertHashString, certInfo);
                    return;
                }

                if (previousItem.CalculatedMd5 == certInfo.CalculatedMd5)
                    return;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(previousItem.CalculatedMd5, certInfo);
        }

        internal static bool NeedToBeInstalled(X509Certificate cert)
        {
            PlasticCertInfo previousItem;
            lock (mLock)
            {
                if (!mPendingList.TryGetValue(cert.GetCertHashString(), out previousItem))
                    return false;

                mPendingList.Remove(cert.GetCertHashString());

                string md5 = CertificateMd5HashCalculator.GetCertHashString(cert);

                if (md5 == previousItem.CalculatedMd5)
                    return true;
            }

            ValidatorLogger.LogCertificateWithInvalidMd5(
                previousItem.CalculatedMd5,
                CertificateValidator.FromCert(cert));

            return false;
        }

        static object mLock = new object();

        static Dictionary<string, PlasticCertInfo> mPendingList = 
            new Dictionary<string, PlasticCertInfo>();
    }
}
