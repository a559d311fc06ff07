/*
 * Creates and checks tokens that have no expiration. A token is the base64 HMAC-SHA512 of the user
 * name's raw UTF-16 bytes, keyed by a base64 secret, and is stored as the SEID password. IsValid
 * recomputes that HMAC over the SEID's user and compares it byte by byte with the decoded
 * password.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace SecurityManager.Tokens
{
    public class LdapTokensV1
    {
        public LdapTokensV1(string secretKey)
        {
            mSecretKey = Convert.FromBase64String(secretKey);
        }

        public SEID CreateToken(string user)
        {
            string guid = Convert.ToBase64String(Sign(user));
            return new SEID(user, false, guid);
        }

        public bool IsValid(SEID seid)
        {
            return Verify(seid.Data, seid.Password);
        }

        byte[] Sign(string stringToSign)
        {
            byte[] stringToSignBytes = FastGetBytes(stringToSign);

            using (HMACSHA512 algorithm = new HMACSHA512(mSecretKey))
            {
                return algorithm.ComputeHash(stringToSignBytes);
            }
        }

        /// <summary>
        /// Returns false for a hash that is not base64 or has the wrong length; a 20-byte value
        /// throws instead, so the client gets a message asking for a restart.
        /// </summary>
        bool Verify(string stringToCheck, string hash)
        {
            byte[] validmd5 = TryConvert(hash);
            if (validmd5 == null)
                return false;

            // a 20-byte hash comes from an authentication mode no longer supported
            if (validmd5.Length == 20)
            {
                throw new Exception("The Plastic SCM server has been updated. Your Plastic SCM client is using an authentication mode no longer supported by the server due to security reasons. The client will start using a valid authentication mode after restarting it.Please restart your Plastic SCM client and retry the operation.");
            }

            byte[] hmacsha512 = Sign(stringToCheck);

            // The 64-byte HMAC must match the decoded length before the loop, which then checks
            // every byte pair without stopping early.
            if (hmacsha512.Length != validmd5.Length)
                return false;

            int diff = 0;
            for (int i = 0; i < hmacsha512.Length; i++)
            {
                diff |= hmacsha512[i] ^ validmd5[i];
            }

            return diff == 0;
        }

        /// <summary>
        /// Raw UTF-16 copy, two bytes per char: "ab" gives 4 bytes.
        /// </summary>
        static unsafe byte[] FastGetBytes(string bytes)
        {
            byte[] resultBytes = new byte[bytes.Length * 2];

            fixed (void* b = bytes)
            {
                Marshal.Copy(new IntPtr(b), resultBytes, 0, resultBytes.Length);
            }

            return resultBytes;
        }

        /// <summary>
        /// Logs a warning and returns null instead of throwing when the text is not base64.
        /// </summary>
        static byte[] TryConvert(string hash)
        {
            try
            {
                return Convert.FromBase64String(hash);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Error trying to convert hash to bytes. It is not a base64 string. {0}",
                    ex.Message);
            }

            return null;
        }

        readonly byte[] mSecretKey;

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
