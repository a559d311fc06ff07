/*
 * Reads a license laid out as a 40-byte signature followed by an encrypted XML payload, from
 * either a file or a byte array, and returns the deserialized LicenseData. Both public entry
 * points split off the signature and pass it with the payload to DoReadLicenseData. That method
 * can check a DSA signature over an MD5 digest of the still-encrypted payload. It then decrypts
 * the payload with TripleDES, using the bytes from GetKey and GetIV, deserializes it with
 * XmlSerializer and converts its two dates from UTC to local time. Read, verification and parse
 * errors are logged and returned as null rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.License
{
    ///<summary>
    /// This is the entry point to read licenses stored in:
    /// - A file
    /// - A byte array
    ///</summary>
    public static class LicenseReader
    {
        ///<summary>
        /// Reads license info stored in a file
        ///</summary>
        public static LicenseData ReadLicenseData(string LicenseFile)
        {
            // This overload always verifies the signature.
            return ReadLicenseData(LicenseFile, true);
        }

        ///<summary>
        /// Reads license info stored in a file
        ///</summary>
        public static LicenseData ReadLicenseData(
            string LicenseFile,
            bool bVerifySignature
        )
        {
            // Failures here become null, including a missing file and a file shorter than
            // SIGNATURE_LEN, where the negative array size throws.
            try
            {
                byte[] crypticaldata;
                byte[] signature = null;
                using (
                    FileStream fs = new FileStream(
                        LicenseFile, FileMode.Open, FileAccess.Read
                    )
                )
                {
                    //First 40 bytes are the signature
                    signature = new Byte[SIGNATURE_LEN];
                    fs.Read(signature, 0, SIGNATURE_LEN);

                    // The payload is everything after the signature; for example, a 1,000-byte
                    // file gives a 960-byte payload.
                    crypticaldata = new Byte[fs.Length - SIGNATURE_LEN];
                    fs.Read(crypticaldata, 0, crypticaldata.Length);
                }

                // Verification and decryption run only after the file has been closed.
                return DoReadLicenseData(crypticaldata, signature, bVerifySignature);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error reading the license from a file: {0}",
                    ex.Message
                );
                mLog.DebugFormat(
                    "Stack trace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace
                );

                // The message is logged as an error, but the stack trace only at debug level;
                // callers get null and must treat it as no usable license.
                return null;
            }
        }

        ///<summary>
        /// Reads license info stored in a byte array
        ///</summary>
        public static LicenseData ReadLicenseData(
            byte[] licensedata,
            bool bVerifySignature
        )
        {
            // At least one payload byte is required, so an array of exactly SIGNATURE_LEN bytes is
            // rejected here.
            if (licensedata == null || licensedata.Length <= SIGNATURE_LEN)
            {
                mLog.Error(
                    "License could not be read from an incorrect byte array."
                );

                return null;
            }

            // The layout matches the file: for example, a 100-byte array splits into a 40-byte
            // signature and a 60-byte payload.
            byte[] signature = new Byte[SIGNATURE_LEN];
            byte[] licensecryptedonly = new Byte[licensedata.Length - SIGNATURE_LEN];
            Array.Copy(licensedata, signature, SIGNATURE_LEN);
            Array.Copy(
                licensedata,
                SIGNATURE_LEN,
                licensecryptedonly,
                0,
                licensecryptedonly.Length
            );

            return DoReadLicenseData(licensecryptedonly, signature, bVerifySignature);
        }

        static LicenseData DoReadLicenseData(
            byte[] licensecrypted,
            byte[] signature,
            bool bVerifySignature
        )
        {
            try
            {
                // The signature covers the encrypted bytes, so it is checked before decrypting,
                // and a mismatch returns null with no decryption done.
                if (bVerifySignature &&
                    !VerifySignature(licensecrypted, signature))
                    return null;

                // A wrong key or corrupt padding throws a CryptographicException from Decrypt,
                // which the catch below turns into null.
                byte[] licensedecrypted = Decrypt(
                    licensecrypted, GetKey(), GetIV()
                );

                if (licensedecrypted == null)
                    return null;

                using (MemoryStream ms = new MemoryStream(licensedecrypted))
                {
                    XmlSerializer serializer = new XmlSerializer(
                        typeof(LicenseData)
                    );

                    // Malformed XML makes Deserialize throw InvalidOperationException, which is
                    // also caught below.
                    LicenseData license = (LicenseData)serializer.Deserialize(ms);

                    // Convert the license dates to local time machine for
                    // consistency when the expiry date is calculated (using the
                    // current local date).
                    // The license holds UTC date and must be used this way.
                    ConvertLicenseToLocalTime(license);

                    return license;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error reading the license: {0}",
                    ex.Message
                );
                mLog.DebugFormat(
                    "Stack trace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace
                );

                return null;
            }
        }

        ///<summary>
        /// Returns the encoded cript key
        ///</summary>
        public static byte[] GetKey()
        {
            // The UTF-8 byte count of CRIPT_KEY sets the TripleDES key size in Decrypt, so it must
            // encode to a legal TripleDES key length.
            UTF8Encoding utf8encoder = new UTF8Encoding();

            return utf8encoder.GetBytes(CRIPT_KEY);
        }

        ///<summary>
        /// Returns the encoded cript initialization vector
        ///</summary>
        public static byte[] GetIV()
        {
            // TripleDES needs an 8-byte IV, its block size, so CRIPT_IV must encode to exactly 8
            // bytes.
            UTF8Encoding utf8encoder = new UTF8Encoding();

            return utf8encoder.GetBytes(CRIPT_IV);
        }

        static bool VerifySignature(
            byte[] data,
            byte[] signature
        )
        {
            // The signature is checked against the padded MD5 digest of the data, not against the
            // raw data.
            byte[] dataSignature = SignatureHash(data);

            return CheckSignature(dataSignature, signature, PUBLIC_SIGN_KEY);
        }

        static byte[] SignatureHash(
            byte[] data
        )
        {
            //The MD5 hash of the data is copied into a 20 bytes buffer,
            // the length of a SHA1 hash, which is what gets verified.
            MD5 md5CryptoServiceProvider = new MD5CryptoServiceProvider();

            // MD5 returns 16 bytes, so after the copy below the last four bytes of the 20-byte
            // buffer stay zero; the signer must have signed that same padded value.
            data = md5CryptoServiceProvider.ComputeHash(data);

            byte[] dataSignature = new Byte[20];
            data.CopyTo(dataSignature, 0);

            return dataSignature;
        }

        static bool CheckSignature(
            byte[] content,
            byte[] signature,
            String key
        )
        {
            // A malformed key makes GetDsaParametersFromKey throw; the exception isn't caught here
            // and reaches the catch in DoReadLicenseData.
            DSACryptoServiceProvider DSA = new DSACryptoServiceProvider();

            DSA.ImportParameters(
                GetDsaParametersFromKey(key)
            );

            // Only the public parameters are exported and passed on, and DSAVerifyHash loads them
            // into a provider of its own.
            return DSAVerifyHash(
                content,
                signature,
                DSA.ExportParameters(false),
                "SHA1"
            );
        }

        ///<summary>Returns the DSA parameters from an XML key</summary>
        static DSAParameters GetDsaParametersFromKey(
            string key)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(key);

            // The root element must be DSAKeyValue, and any child element not listed below also
            // throws through the default case.
            if (!xmlDocument.DocumentElement.Name.Equals("DSAKeyValue"))
                throw new Exception("Invalid DSA Key");

            // A new empty DSA parameters object
            DSAParameters dsaParameters = new DSAParameters();

            foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes)
            {
                switch (node.Name)
                {
                    // Both element names fill the same Counter field.
                    case "PgenCounter":
                    case "Counter":
                        dsaParameters.Counter = ConvertByteArrayToInt(
                            Convert.FromBase64String(node.InnerText));
                        break;
                    case "G":
                        dsaParameters.G = Convert.FromBase64String(node.InnerText);
                        break;
                    case "J":
                        dsaParameters.J = Convert.FromBase64String(node.InnerText);
                        break;
                    case "P":
                        dsaParameters.P = Convert.FromBase64String(node.InnerText);
                        break;
                    case "Q":
                        dsaParameters.Q = Convert.FromBase64String(node.InnerText);
                        break;
                    case "Seed":
                        dsaParameters.Seed =
                            Convert.FromBase64String(node.InnerText);
                        break;
                    case "X":
                        dsaParameters.X = Convert.FromBase64String(node.InnerText);
                        break;
                    case "Y":
                        dsaParameters.Y = Convert.FromBase64String(node.InnerText);
                        break;
                    default:
                        throw new Exception("Invalid DSA Key");
                }
            }
            return dsaParameters;
        }

        ///<summary>
        /// This function converts a byte array to an integer.
        ///</summary>
        static int ConvertByteArrayToInt(
            byte[] input)
        {
            // The bytes are read big-endian; for example, {1, 2} gives 1 * 256 + 2 = 258.
            int result = 0;
            for (int i = 0; i < input.Length; ++i)
            {
                result *= 256;
                result += input[i];
            }
            return result;
        }

        static byte[] Decrypt(
            byte[] data,
            byte[] key,
            byte[] iv)
        {
            using (MemoryStream outputStream = new MemoryStream())
            {
                SymmetricAlgorithm algorithm = TripleDES.Create();
                // KeySize is set from the key length before Key is assigned; for example, a
                // 24-byte key gives 192 bits.
                algorithm.KeySize = key.Length * 8;
                algorithm.Key = key;
                algorithm.IV = iv;

                // The algorithm keeps its default CBC mode and PKCS7 padding, so the encrypting
                // side must use the same.
                ICryptoTransform decryptor = algorithm.CreateDecryptor();

                // Disposing the CryptoStream flushes the last block and strips the padding, so
                // ToArray must come only after this block ends.
                using (CryptoStream stream = new CryptoStream(
                    outputStream, decryptor, CryptoStreamMode.Write))
                {
                    stream.Write(data, 0, data.Length);
                }
                return outputStream.ToArray();
            }
        }

        static bool DSAVerifyHash(
            byte[] HashValue,
            byte[] SignedHashValue,
            DSAParameters DSAKeyInfo,
            string HashAlg
        )
        {
            try
            {
                //Create a new instance of DSACryptoServiceProvider.
                DSACryptoServiceProvider DSAalg = new DSACryptoServiceProvider();

                //  Set the public key for the DSA instance.
                DSAalg.ImportParameters(DSAKeyInfo);

                // Create an DSASignatureDeformatter object and pass it the DSACryptoServiceProvider containing the public key.
                DSASignatureDeformatter DSADeformatter = new DSASignatureDeformatter(DSAalg);

                //  Verify the hash and return the result.
                //       Specify the hash algorithm.
                DSADeformatter.SetHashAlgorithm(HashAlg);

                //       Verify the signature.
                return DSADeformatter.VerifySignature(HashValue, SignedHashValue);
            }
            catch (CryptographicException)
            {
                // A CryptographicException from importing the key or verifying counts as a failed
                // check instead of propagating.
                return false;
            }
        }

        static void ConvertLicenseToLocalTime(
            LicenseData licenseData)
        {
            // Only these two dates are converted.
            licenseData.GenerationDate =
                ConvertDateToLocalTime(licenseData.GenerationDate);

            licenseData.ExpirationDate =
                ConvertDateToLocalTime(licenseData.ExpirationDate);
        }

        static DateTime ConvertDateToLocalTime(
            DateTime date)
        {
            // MinValue and MaxValue are returned unchanged so that comparisons against them still
            // hold after conversion.
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
                return date;

            // ToLocalTime treats a Utc or Unspecified value as UTC; for example, 12:00 becomes
            // 14:00 on a machine at UTC+2.
            return date.ToLocalTime();
        }

        /// <summary>
        /// Default license file name, exposed to callers.
        /// </summary>
        public static string LICENSE_FILE = "plasticd.lic";

        /// <summary>
        /// A DSA signature with a 20-byte SHA1-sized hash is 40 bytes long, made of two 20-byte
        /// values.
        /// </summary>
        static int SIGNATURE_LEN = 40;
        static string CRIPT_KEY = "LICENSE-KEY-PLACEHOLDER!";
        static string CRIPT_IV = "PLACEHDR";

        /// <summary>
        /// An XML DSA public key read by GetDsaParametersFromKey; it has no X element, so it can
        /// only verify signatures, not create them.
        /// </summary>
        static string PUBLIC_SIGN_KEY = @"<DSAKeyValue><P>nbIYMB1HO2KjcSwFp96gvtlUt6VnR/ecdEB53CyQGKL7FQJgAV27fEucv0iQQpST1WmzOAyU9rb89Ni3qHsxW/cc8bgJiqeskbvI1Bxxzi3rBnfW9+Zvn0pKDsCQK7pm5zPkjTGvEd1YXNgOYufk/l2UPuJOcdneTNxrPsuWDEU=</P><Q>7+N1AhnH1evS8exdhUIwICq6Hu8=</Q><G>JtOIK/kPDttUiNRYF02Iu4CGQQYQ4/poi3nkPoIuFKHJl6Si+xEMphlZCfno3Ie0Rfxbh+ePeaO/p4mZVe+dugBTM/DyyGPNYi+ViWqC3c7jyjVpC7NkYlM6hnX5WWZZckjCjfGsaNC4ZUwY8e0xq9VZwLDGkfGIakU61MBCAhw=</G><Y>Zk9DNl+NihR/VfH6Rscl0dngbcje24BrzbBjDDJwtJQWe4npobBpTMT4tbjYaGuOKDGV0sWRR2PqOcMDzozxZddt8XK/6dtUP2HvQgLISXKmAAoxqt9LdpmBK8tE2eigOmFO49xrbquD+4mKLCiGkmf0tgaLU7pqVV/g5RKEsgo=</Y><J>qElyw2B37UGgrGh2JjWy1zxuomS73iR3JHeCeJmJrYX2qEDDx1TqwQk0hpokEJfu6HfeUaTe7yGbVT8y2iuVVnyLBmwy1Mh/q3oUoP3czXbkp2ZCx6Qyatv5JLTSkSsS10cN7gOFSysP6ff8</J><Seed>iS53So+twisgy/tCZEvaRpGVzQE=</Seed><PgenCounter>Ahg=</PgenCounter></DSAKeyValue>";

        static readonly ILog mLog = LogManager.GetLogger(typeof(LicenseReader));
    }

}
