/*
 * Computes an MD5 digest of a certificate's raw data and formats it as uppercase hex, two
 * characters per byte, so a 16-byte digest becomes a 32-character string. Any exception during
 * hashing yields null for both the digest and the hex string.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PlasticPipe5.PlasticPipe.Certificates
{
    internal static class CertificateMd5HashCalculator
    {
        internal static string GetCertHashString(X509Certificate certificate)
        {
            return ToHex(GetCertHash(certificate));
        }

        /// <summary>
        /// The catch covers any failure, including reading the raw data from the certificate.
        /// </summary>
        internal static byte[] GetCertHash(X509Certificate certificate)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    return md5.ComputeHash(certificate.GetRawCertData());
                }
            }
            catch
            {
                return null;
            }
        }

        static string ToHex(byte[] data)
        {
            if (data == null)
                return null;

            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
