/*
 * Ensures a PKCS#12 certificate file sits next to the running assembly, and creates a self-signed
 * one for the local host when the file is absent. GenerateHostCertificateIfNeeded finds the folder
 * through GetRunningFolder and the name through GetHostName, then calls GeneratePkcs12Certificate.
 * That method makes a fresh RSA key, has CreateX509CertificateRaw build and sign an X.509 v3
 * certificate with it, and packs the certificate and key into a password-protected container.
 * SHA256 is tried first, and only a CryptographicException falls through to a SHA1 retry; any
 * other failure is logged and creation is abandoned.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Mono.Security.X509;
using Mono.Security.X509.Extensions;

using PlasticPipe5.PlasticPipe.Certificates;

using PlasticPipe5.Codice.LogWrapper;
using PlasticPipe5.Codice.Utils;

namespace PlasticPipe5.PlasticPipe.Certificates
{
    public class SelfSignedCertificate
    {
        public const string DefaultCertificateFile = "ssl-certificate.pfx";

        public static string GetRunningFolder()
        {
            string codeBase = PlatformIdentifier.IsWindows() ?
                "file:///" : "file://";

            string fileName = Assembly.GetExecutingAssembly().CodeBase;

            // When the prefix does not match, the code base is passed to Path.GetDirectoryName
            // unchanged.
            if (fileName.StartsWith(codeBase))
            {
                fileName = fileName.Substring(codeBase.Length);
            }

            string directoryName = Path.GetDirectoryName(fileName);

            return directoryName;
        }

        public static void GenerateHostCertificateIfNeeded()
        {
            string fileName = Path.Combine(GetRunningFolder(), DefaultCertificateFile);

            // An existing file is reused whatever its hash, expiry or host name, so removing the
            // file is what causes a new one to be generated on the next call.
            if (File.Exists(fileName))
            {
                mLog.InfoFormat("Using certificate file {0}", DefaultCertificateFile);
                return;
            }

            string hostName = GetHostName();
            mLog.InfoFormat(
                "Creating self-signed certificate '{0}' for host '{1}'",
                DefaultCertificateFile, hostName);

            try
            {
                // The certificate is valid from the current local time for ten years.
                GeneratePkcs12Certificate(fileName, hostName,
                    DateTime.Now,
                    DateTime.Now.AddYears(10), "<pfx-password>", "SHA256");
                return;
            }
            catch (CryptographicException e) //ej: TimeNotValid error
            {
                mLog.InfoFormat("SHA256 self-signed certificate cannot be created " +
                    "an SHA1 will be created. Error:{0}", e.Message);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Failed to autocreate sha256 self-signed certificate (file:{0}): {1}",
                    fileName,
                    e.Message);
                return;
            }

            //try with SHA1
            try
            {
                GeneratePkcs12Certificate(fileName, hostName,
                    DateTime.Now,
                    DateTime.Now.AddYears(10), "<pfx-password>", "SHA1");
                return;
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Failed to autocreate SHA1 self-signed certificate (file:{0}): {1}",
                    fileName,
                    e.Message);
            }
        }

        internal static string GetHostName()
        {
            string result = null;

            try
            {
                // An empty name asks DNS for the local host entry. Any failure is swallowed, so a
                // lookup problem falls back to the machine name instead of stopping certificate
                // creation.
                result =  Dns.GetHostEntry("").HostName;
            } 
            catch
            {
                // could not get hostname: ignore
            }

            if (result == null || result == "")
            {
                result = Environment.MachineName;
            }

            return result;
        }


        static byte[] CreateX509CertificateRaw(string hostName, DateTime validFrom, DateTime validTill, string hashAlgorithm, RSA subjectKey)
        {
            // Issuer and subject are the same name, which makes the certificate self-issued: host
            // "build01" gives "CN=build01" for both.
            string subject = "CN=" + hostName;
            string issuer = subject;

            ExtendedKeyUsageExtension extKeyUsage =
                new ExtendedKeyUsageExtension();
            extKeyUsage.KeyPurpose.Add("1.3.6.1.5.5.7.3.1");
                
            SubjectAltNameExtension subAltName = null;

            X509CertificateBuilder certificate = new X509CertificateBuilder(3);
            // A new GUID supplies a 16-byte serial number, so each regenerated certificate gets a
            // different serial.
            certificate.SerialNumber = Guid.NewGuid().ToByteArray();
            certificate.IssuerName = issuer;
            certificate.NotBefore = validFrom;
            certificate.NotAfter = validTill;
            certificate.SubjectName = subject;
            certificate.SubjectPublicKey = subjectKey;

            if (extKeyUsage != null)
                certificate.Extensions.Add(extKeyUsage);
                     
            if (subAltName != null)
                certificate.Extensions.Add(subAltName);

            certificate.Hash = hashAlgorithm;

            // It is signed with the same key whose public part is embedded as SubjectPublicKey,
            // matching the self-issued names.
            return certificate.Sign(subjectKey);
        }

        public static void GeneratePkcs12Certificate(string fileName, string hostName,
            DateTime validFrom, DateTime validTill, string plainTextPassword, string hashAlgorithm)
        {
            // One key serves both the certificate and the shrouded key bag, so the container holds
            // the private key that matches the certificate.
            RSA rsa = RSA.Create();

            Mono.Security.X509.X509Certificate cert =
                new Mono.Security.X509.X509Certificate(
                    CreateX509CertificateRaw(hostName,
                            validFrom,
                            validTill,
                            hashAlgorithm,
                            rsa));

            PKCS12 p12 = new PKCS12();
            p12.Password = plainTextPassword;

            ArrayList list = new ArrayList();
            // The certificate bag and the key bag both get this same localKeyId value, which lets
            // a reader of the container pair the certificate with its private key.
            list.Add(new byte[] { 1, 0, 0, 0 });

            Hashtable attributes = new Hashtable(1);
            attributes.Add(PKCS9.localKeyId, list);

            p12.AddCertificate(cert, attributes);
            p12.AddPkcs8ShroudedKeyBag(rsa, attributes);

            p12.SaveToFile(fileName);

            mLog.DebugFormat("Certificate {0} saved. PKCS#12 password protected container", fileName);
        }

        static ILog mLog = LogManager.GetLogger("Channel");
    }
}
