/*
 * Makes self-signed RSA certificates with the subject "CN=" plus a host name and writes them as
 * password-protected PFX files. Create makes one only when the file is missing or empty, and it
 * deletes an empty file first. Creation tries SHA256 first. If that fails, it uses
 * MacOsTahoeSelfSignedCertificateFallback on macOS or SHA1 on other platforms. Exceptions in these
 * attempts are logged and not rethrown, so a call can end without a file. The ForTesting methods
 * go straight to one chosen attempt.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe.Server;

namespace PlasticPipe.Certificates
{
    public static class SelfSignedCertificate
    {
        /// <summary>
        /// Uses only the SHA256 attempt, so a failure is logged as a warning and no file is
        /// written.
        /// </summary>
        public static void GenerateSelfSignedCertificateForTesting(
            string certPath, string hostName, string password)
        {
            string subject = GetSubject(hostName);

            // Starting five seconds in the past makes the certificate already valid when it is
            // used right after it is made.
            DateTime notBeforeUtc = DateTime.UtcNow.AddSeconds(-5);
            DateTime notAfterUtc = DateTime.UtcNow.AddYears(10);

            TryCreateWithSha256(
                certPath, subject, notBeforeUtc, notAfterUtc, password);
        }

        /// <summary>
        /// Skips SHA256 and uses only the macOS fallback attempt.
        /// </summary>
        public static void GenerateSelfSignedCertificateMacOsTahoeFallbackForTesting(
            string certPath, string hostName, string password)
        {
            string subject = GetSubject(hostName);

            DateTime notBeforeUtc = DateTime.UtcNow.AddSeconds(-5);
            DateTime notAfterUtc = DateTime.UtcNow.AddYears(10);

            TryCreateUsingMacOsTahoeFallback(
                certPath, subject, notBeforeUtc, notAfterUtc, password);
        }

        /// <summary>
        /// A relative name resolves against the application path, so "server.pfx" becomes that path
        /// joined with "server.pfx". A rooted path is returned unchanged.
        /// </summary>
        public static string GetFullPathForPfx(string certFileName)
        {
            if (Path.IsPathRooted(certFileName))
                return certFileName;

            return Path.Combine(ApplicationLocation.GetAppPath(), certFileName);
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so two threads can't both find the
        /// file missing and write it at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Create(string fullPath)
        {
            FileInfo certInfo = new FileInfo(fullPath);

            if (!certInfo.Exists)
            {
                DoCreateWithFallback(
                    fullPath, SafeGetHostName.Get(), "r9sSf31aXt");
                return;
            }

            // A non-empty file is kept as it is, and its content is not checked.
            if (certInfo.Length > 0)
                return;

            // The empty file must be gone before a new one is written. If deleting it fails, no
            // certificate is made.
            if (!TryDeleteFile(fullPath))
                return;

            DoCreateWithFallback(
                fullPath, SafeGetHostName.Get(), "r9sSf31aXt");
        }

        static bool TryDeleteFile(string fullPath)
        {
            try
            {
                File.Delete(fullPath);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to remove file file '{0}': {1}",
                    fullPath, ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Each attempt runs only when the one before it returned false. On macOS the SHA1 attempt
        /// is never reached.
        /// </summary>
        static void DoCreateWithFallback(
            string path, string hostName, string password)
        {
            mLog.InfoFormat(
                "Creating self-signed certificate '{0}' for host '{1}'",
                path, hostName);

            string subject = GetSubject(hostName);

            DateTime notBeforeUtc = DateTime.Now;
            DateTime notAfterUtc = notBeforeUtc.AddYears(10);

            if (TryCreateWithSha256(
                    path, subject, notBeforeUtc, notAfterUtc, password))
                return;

            // The result of the macOS attempt is not checked, so the method ends here either way.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                TryCreateUsingMacOsTahoeFallback(
                    path, subject, notBeforeUtc, notAfterUtc, password);
                return;
            }

            TryCreateWithSha1(
                path, subject, notBeforeUtc, notAfterUtc, password);
        }

        /// <summary>
        /// Returns true only when the PFX file was written. A CryptographicException or any other
        /// exception is logged as a warning and gives false.
        /// </summary>
        static bool TryCreateWithSha256(
            string path,
            string subject,
            DateTime notBeforeUtc,
            DateTime notAfterUtc,
            string password)
        {
            try
            {
                CreateCertificateWithAlgorithm(
                        path, subject, notBeforeUtc, notAfterUtc, password, "SHA256");
                return true;
            }
            catch (CryptographicException ex)
            {
                mLog.WarnFormat(
                    "SHA256 self-signed certificate cannot be created: {0}",
                    ex.Message);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Failed to create SHA256 self-signed certificate (file: '{0}'): {1}",
                    path, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Unlike the SHA256 attempt, this reports no result, and exceptions are only logged.
        /// </summary>
        static void TryCreateUsingMacOsTahoeFallback(
            string path,
            string subject,
            DateTime notBeforeUtc,
            DateTime notAfterUtc,
            string password)
        {
            mLog.Info("Falling back to ManagedSelfSignedCertificate on macOS");

            try
            {
                MacOsTahoeSelfSignedCertificateFallback.Create(
                    path,
                    subject,
                    notBeforeUtc,
                    notAfterUtc,
                    password);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Failed to create self-signed certificate using macOS fallback (file: '{0}'): {1}", 
                    path, ex.Message);
            }
        }

        static void TryCreateWithSha1(
            string path,
            string subject,
            DateTime notBeforeUtc,
            DateTime notAfterUtc,
            string password)
        {
            mLog.Info("Falling back to SHA1 self-signed certificate");

            try
            {
                CreateCertificateWithAlgorithm(
                    path, subject, notBeforeUtc, notAfterUtc, password, "SHA1");
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Failed to create SHA1 self-signed certificate (file: '{0}'): {1}",
                    path, ex.Message);
            }
        }

        static string GetSubject(string hostName)
        {
            return "CN=" + hostName;
        }

        /// <summary>
        /// A new RSA key signs its own request with PKCS#1 padding. hashAlgorithm must be a name
        /// HashAlgorithmName accepts here, such as "SHA256" or "SHA1".
        /// </summary>
        static void CreateCertificateWithAlgorithm(
            string path,
            string subject,
            DateTime notBeforeUtc,
            DateTime notAfterUtc,
            string plainTextPassword,
            string hashAlgorithm)
        {
            X509Certificate2 certificate = null;

            using (RSA rsa = RSA.Create())
            {
                var request = new CertificateRequest(
                    subject,
                    rsa,
                    new HashAlgorithmName(hashAlgorithm),
                    RSASignaturePadding.Pkcs1);

                certificate = request.CreateSelfSigned(
                    notBeforeUtc,
                    notAfterUtc);
            }

            // The PFX export holds the certificate with its private key under the given password,
            // and WriteAllBytes replaces any existing file at the path.
            File.WriteAllBytes(
                path,
                certificate.Export(
                    X509ContentType.Pfx, plainTextPassword));
        }

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
