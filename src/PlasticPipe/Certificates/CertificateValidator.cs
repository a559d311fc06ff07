/*
 * Decides whether a server's X.509 certificate is accepted for a connection, and keeps the local
 * certificate stores in step with that decision. IsValid works in order. It first checks the
 * in-process list of accepted certificates, installing one if it was queued for installation. It
 * then rejects certificates outside their validity dates. Finally it accepts one found in the
 * "Plastic Client" or personal ("My") store, under the current user or the local machine, or one
 * the user approves through the registered UI handler. Every certificate accepted by the last two
 * routes is added to the in-process list, so later calls in the same process return early.
 * FromCert builds the PlasticCertInfo summary that the UI and the pending and accepted lists work
 * with.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Codice.LogWrapper;

namespace PlasticPipe.Certificates
{
    static class CertificateValidator
    {
        /// <summary>
        /// Name of the custom store where accepted certificates are installed. It is searched
        /// first, under both the current user and the local machine.
        /// </summary>
        const string PLASTIC_STORE_NAME = "Plastic Client";

        /// <summary>
        /// Returns true when the certificate may be used, and rejects a null certificate at once.
        /// The order matters: a certificate already in the accepted list returns true without the
        /// date check below. The date check then runs before any store lookup or user prompt, so an
        /// expired certificate is rejected even if it is installed.
        /// </summary>
        internal static bool IsValid(X509Certificate certificate)
        {
            if (certificate == null)
                return false;

            if (CertificatesAcceptedByUser.IsAcceptedX509Certificate(certificate))
            {
                // A certificate queued by CertificatesPendingToBeInstalled is installed the first
                // time it passes here. The lookup removes the queue entry, so this happens at most
                // once per queued entry.
                if (CertificatesPendingToBeInstalled.NeedToBeInstalled(certificate))
                    InstallCertificate(certificate);

                return true;
            }

            // X.509 certificates can be valid or invalid based on the dates.
            // We check the date before testing the user acceptance because an invalid 
            // self-signed certificate pending to install could pass the test without
            // notice the date and it would crash when trying to validate connects.
            if (!IsCertificateDateRangeValid(certificate))
                return false;

            // Installed certificates are accepted without prompting. Otherwise the UI is asked,
            // and with no UI handler registered the certificate is rejected.
            if (!IsInstalled(certificate) && !IsAcceptedByUser(certificate))
                return false;

            // Remembering the certificate means later connections in this process skip the store
            // searches and the prompt.
            CertificatesAcceptedByUser.AddAcceptedX509Certificate(certificate);
            return true;
        }

        /// <summary>
        /// Copies the display and comparison fields of the certificate into a new PlasticCertInfo.
        /// CertHashString is the platform's SHA-1 hex, and CalculatedMd5 is an uppercase MD5 hex of
        /// the raw data, or null if hashing failed. That pair is what the accepted and pending
        /// lists compare.
        /// </summary>
        internal static PlasticCertInfo FromCert(X509Certificate cert)
        {
            PlasticCertInfo result = new PlasticCertInfo();

            result.Subject = cert.Subject;
            result.Issuer = cert.Issuer;
            result.Format = cert.GetFormat();
            result.ExpirationDateString = cert.GetExpirationDateString();
            result.KeyAlgorithm = cert.GetKeyAlgorithm();
            result.CertHashString = cert.GetCertHashString();
            result.CalculatedMd5 = CertificateMd5HashCalculator.GetCertHashString(cert);
            // True when the current user's custom store already holds any certificate with the
            // same subject, even a different one. CertificateUi uses it to choose between the
            // changed-certificate and new-certificate prompts.
            result.bAlreadyInstalledOnServer = ContainsInstalledCertificatesForHost(cert);

            return result;
        }

        /// <summary>
        /// Checks the custom store first and then the personal store. Each check tries the current
        /// user before the local machine.
        /// </summary>
        internal static bool IsCertificateInstalled(PlasticCertInfo cert)
        {
            if (IsPlasticInstalledCertificate(cert))
                return true;

            return IsPersonalInstalledCertificate(cert);
        }

        static bool IsPlasticInstalledCertificate(PlasticCertInfo cert)
        {
            return IsCertificateInstalled(cert, PLASTIC_STORE_NAME);
        }

        static bool IsPersonalInstalledCertificate(PlasticCertInfo cert)
        {
            return IsCertificateInstalled(cert, "My");
        }

        static bool IsCertificateInstalled(PlasticCertInfo cert, string storeName)
        {
            X509Store certStore =
                new X509Store(storeName,
                    StoreLocation.CurrentUser);

            // A CryptographicException on the current-user store is only logged, so the
            // local-machine store is still tried. Any exception from the local-machine store
            // yields false.
            try
            {
                if (IsCertificateInstalled(cert, certStore))
                    return true;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The current user certificates are not accessible. Error: {0}",
                    ex.Message);
            }

            try
            {
                certStore = new X509Store(storeName,
                    StoreLocation.LocalMachine);

                return IsCertificateInstalled(cert, certStore);
            }
            catch (Exception ex)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The local machine certificates are not accessible. Error: {0}",
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares the current local time with the certificate's validity window, inclusive at
        /// both ends. Example: if NotAfter was noon yesterday, now is greater than NotAfter and the
        /// result is false.
        /// </summary>
        static bool IsCertificateDateRangeValid(X509Certificate certificate)
        {
            DateTime now = DateTime.Now;

            X509Certificate2 cert_v2;

            if (CertificateVersionConverter.TryToConvertToVersion2(
                certificate, out cert_v2))
            {
                if (now > cert_v2.NotAfter)
                {
                    ValidatorLogger.Log.DebugFormat(
                        "The certificate is expired. Expiration date {0}", cert_v2.NotAfter);
                    return false;
                }

                if (now < cert_v2.NotBefore)
                {
                    ValidatorLogger.Log.DebugFormat(
                        "The certificate is not still valid. Effective date {0}", 
                        cert_v2.NotBefore);
                    return false;
                }

                return true;
            }

            // When conversion to X509Certificate2 fails, the dates are parsed from the platform's
            // date strings instead. A string that cannot be parsed counts as passing, so such a
            // certificate is not rejected on that date.
            string effectiveDateString = certificate.GetEffectiveDateString();
            DateTime effectiveDate;
            if (!DateTime.TryParse(effectiveDateString, out effectiveDate))
            {
                ValidatorLogger.Log.Info(
                    "The certificate effective date cannot be checked");
                return true;
            }

            if (now < effectiveDate)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The certificate is not still valid. Effective date {0}", 
                    effectiveDate);
                return false;
            }

            string expirationDateString = certificate.GetExpirationDateString();
            DateTime expirationDate;
            if (!DateTime.TryParse(expirationDateString, out expirationDate))
            {
                ValidatorLogger.Log.Info(
                    "The certificate expiration date cannot be checked");
                return true;
            }

            if (now > expirationDate)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The certificate is expired. Expiration date {0}", expirationDate);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens with OpenExistingOnly so a missing store is not created; a missing store makes
        /// Open throw, which the calling method catches. A store entry matches only when its
        /// subject, SHA-1 hash string and MD5 hex all equal those in the PlasticCertInfo. The store
        /// is closed whether or not a match is found.
        /// </summary>
        static bool IsCertificateInstalled(
            PlasticCertInfo cert, X509Store store)
        {
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);

                foreach (X509Certificate2 storeCert in store.Certificates)
                {
                    if (storeCert.Subject != cert.Subject)
                        continue;

                    if (storeCert.GetCertHashString() != cert.CertHashString)
                        continue;

                    string md5 = CertificateMd5HashCalculator.GetCertHashString(storeCert);

                    if (md5 == cert.CalculatedMd5)
                        return true;
                }

                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Uses the same order as the PlasticCertInfo overload: custom store, then personal store,
        /// current user before local machine. It matches the certificate itself rather than its
        /// summary.
        /// </summary>
        static bool IsInstalled(X509Certificate certificate)
        {
            if (IsPlasticInstalledCertificate(certificate))
                return true;

            return IsPersonalInstalledCertificate(certificate);
        }

        /// <summary>
        /// With no registered UI handler nothing can be asked, so the certificate is rejected.
        /// </summary>
        static bool IsAcceptedByUser(X509Certificate certificate)
        {
            if (!CertificateUi.IsInitialized)
                return false;

            CertOperationResult result = 
                CertificateUi.AcceptServerCertificate(FromCert(certificate));

            return ProcessCertOperationResult(certificate, result);
        }

        /// <summary>
        /// Maps the user's answer. Cancel rejects; DoNotAddToStore accepts for this process only;
        /// AddToStore installs into the custom store and accepts. Any other value throws
        /// NotSupportedException.
        /// </summary>
        static bool ProcessCertOperationResult(X509Certificate certificate, 
                                               CertOperationResult result)
        {
            switch (result)
            {
            case CertOperationResult.Cancel:
                ValidatorLogger.Log.InfoFormat(
                    "The certificate {0} has been rejected by the user",
                    certificate.GetCertHashString());
                return false;
            case CertOperationResult.DoNotAddToStore:
                ValidatorLogger.Log.InfoFormat(
                    "The certificate {0} has been accepted by the user, but it will not be installed.",
                    certificate.GetCertHashString());
                return true;
            case CertOperationResult.AddToStore:
                ValidatorLogger.Log.InfoFormat(
                    "The certificate {0} has been accepted by the user and it's going to be installed.",
                    certificate.GetCertHashString());

                InstallCertificate(certificate);
                return true;
            default:
                throw new NotSupportedException("Not supported user action:" + result);
            }
        }

        /// <summary>
        /// The current-user lookup needs no try block, because the store overload below already
        /// catches CryptographicException. The local-machine lookup also gets a catch-all, so any
        /// failure there counts as not installed.
        /// </summary>
        static bool IsPlasticInstalledCertificate(X509Certificate certificate)
        {
            if (IsCertificateInstalled(
                    certificate, PLASTIC_STORE_NAME, StoreLocation.CurrentUser))
                return true;

            try
            {
                return IsCertificateInstalled(
                    certificate, PLASTIC_STORE_NAME, StoreLocation.LocalMachine);
            }
            catch (Exception ex)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The local machine certificates are not accessible. Error: {0}",
                    ex.Message);
                return false;
            }
        }

        static bool IsPersonalInstalledCertificate(X509Certificate certificate)
        {
            if (IsCertificateInstalled(
                    certificate, StoreName.My, StoreLocation.CurrentUser))
                return true;

            try
            {
                return IsCertificateInstalled(
                    certificate, StoreName.My, StoreLocation.LocalMachine);
            }
            catch (Exception ex)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The local machine certificates are not accessible. Error: {0}",
                    ex.Message);
                return false;
            }
        }

        static bool IsCertificateInstalled(
            X509Certificate certificate, StoreName storeName, StoreLocation storeLocation)
        {
            X509Store certStore =
                new X509Store(storeName, storeLocation);

            return IsCertificateInstalled(certificate, certStore);
        }

        static bool IsCertificateInstalled(
            X509Certificate certificate, string storeName, StoreLocation storeLocation)
        {
            X509Store certStore =
                new X509Store(storeName, storeLocation);

            return IsCertificateInstalled(certificate, certStore);
        }

        /// <summary>
        /// OpenExistingOnly avoids creating the store just to search it. If the store is missing or
        /// cannot be opened, the CryptographicException is logged and the certificate counts as not
        /// installed. The store is closed in every case.
        /// </summary>
        static bool IsCertificateInstalled(
            X509Certificate certificate, X509Store store)
        {
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);

                return ContainsCertificate(certificate, store.Certificates);
            }
            catch(System.Security.Cryptography.CryptographicException ex)
            {
                ValidatorLogger.Log.DebugFormat("The store '{0}' at '{1}' cannot be open. Error: {2}",
                          store.Name, store.Location, ex.Message);
                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Searches by thumbprint when the certificate can be converted to X509Certificate2, and
        /// falls back to a serial-number search otherwise.
        /// </summary>
        static bool ContainsCertificate(
            X509Certificate certificate, X509Certificate2Collection certificates)
        {
            X509Certificate2 cert_v2;

            if (CertificateVersionConverter.TryToConvertToVersion2(
                certificate, out cert_v2))
            {
                return ContainsCertificate_V2(cert_v2, certificates);
            }

            return ContainsCertificate_V1(certificate, certificates);
        }

        /// <summary>
        /// Narrows candidates by serial number, then requires the same issuer, SHA-1 hash string
        /// and MD5 hash. Find is called with validOnly false, so expired or untrusted store entries
        /// are still candidates.
        /// </summary>
        static bool ContainsCertificate_V1(
            X509Certificate certificate, X509Certificate2Collection certificates)
        {
            X509Certificate2Collection sameSequenceNumber = certificates.Find(
                X509FindType.FindBySerialNumber,
                certificate.GetSerialNumberString(),
                false);
        
            if (sameSequenceNumber.Count == 0)
                return false;

            foreach (X509Certificate installed in sameSequenceNumber)
            {
                if (installed.Issuer != certificate.Issuer)
                    continue;

                if (installed.GetCertHashString() != certificate.GetCertHashString())
                    continue;

                if (HaveSameMd5Hash(installed, certificate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Searches by thumbprint with validOnly false, then compares MD5 on each candidate; one
        /// candidate with the same MD5 is enough.
        /// </summary>
        static bool ContainsCertificate_V2(
            X509Certificate2 certificate, X509Certificate2Collection certificates)
        {
            X509Certificate2Collection sameThumbprint = certificates.Find(
                X509FindType.FindByThumbprint,
                certificate.Thumbprint,
                false);

            if (sameThumbprint.Count == 0)
                return false;

            foreach (X509Certificate installed in sameThumbprint)
            {
                if (HaveSameMd5Hash(installed, certificate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the MD5 digests of both certificates' raw data byte by byte through
        /// HashComparer.
        /// </summary>
        static bool HaveSameMd5Hash(X509Certificate cert1, X509Certificate cert2)
        {
            return HashComparer.AreEquals(
                CertificateMd5HashCalculator.GetCertHash(cert1),
                CertificateMd5HashCalculator.GetCertHash(cert2));
        }

        /// <summary>
        /// Searches only the current user's custom store, by subject distinguished name. A store
        /// that is missing or cannot be opened counts as holding none.
        /// </summary>
        static bool ContainsInstalledCertificatesForHost(
            X509Certificate certificate)
        {
            X509Store certStore = new X509Store(
                PLASTIC_STORE_NAME, StoreLocation.CurrentUser);

            try
            {
                certStore.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection sameSubject = certStore.Certificates.Find(
                    X509FindType.FindBySubjectDistinguishedName,
                    certificate.Subject,
                    false);

                return sameSubject.Count > 0;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                ValidatorLogger.Log.DebugFormat("The store '{0}' at '{1}' cannot be open. Error: {2}",
                          certStore.Name, certStore.Location, ex.Message);
                return false;
            }
            finally
            {
                certStore.Close();
            }
        }

        /// <summary>
        /// Adds the certificate to the current user's custom store; one that cannot be converted to
        /// X509Certificate2 is logged and skipped. Exceptions from opening or adding reach the
        /// caller after the store is closed, and the success message is logged only when Add
        /// returned.
        /// </summary>
        static void InstallCertificate(X509Certificate certificate)
        {
            X509Certificate2 cert_v2;
            if (!CertificateVersionConverter.TryToConvertToVersion2(
                certificate, out cert_v2))
            {
                ValidatorLogger.Log.ErrorFormat(
                    "The certificate {0} cannot be installed.",
                    certificate.GetCertHashString());
                return;
            }

            X509Store store = new X509Store(
                PLASTIC_STORE_NAME, StoreLocation.CurrentUser);

            try
            {
                // Opened read-write without OpenExistingOnly, so a missing store is created on the
                // first install.
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert_v2);
            }
            finally
            {
                store.Close();
            }

            ValidatorLogger.Log.InfoFormat(
                "The certificate {0} has been installed.",
                certificate.GetCertHashString());
        }
    }
}
