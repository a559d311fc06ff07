/*
 * Computes a certificate's MD5 fingerprint over its raw encoded data and formats it as uppercase
 * hex, the second hash that the accepted and pending certificate lists compare next to the SHA
 * hash.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

// To Calculate the MD5 of a cert in windows use certutil:
// HKCU
// certutil -user -hashfile cert.cer MD5
//
// HKLM
// certutil -hashfile cert.cer MD5
namespace PlasticPipe.Certificates
{
    internal static class CertificateMd5HashCalculator
    {
        internal static string GetCertHashString(X509Certificate certificate)
        {
            return ToHex(GetCertHash(certificate));
        }

        internal static byte[] GetCertHash(X509Certificate certificate)
        {
            // Any failure yields null instead of throwing, and ToHex passes that null on, so
            // callers end up comparing a null MD5 string.
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    return md5.ComputeHash(certificate.GetRawCertData());
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string ToHex(byte[] data)
        {
            if (data == null)
                return null;

            // Two uppercase digits per byte: a 16-byte MD5 digest becomes a 32-character string.
            StringBuilder hex = new StringBuilder(data.Length * 2);
            foreach (byte thisByte in data)
                hex.Append(thisByte.ToString("X2"));

            return hex.ToString();
        }
    }
}
