using System;
using System.Security.Cryptography;
using System.Text;

namespace SecurityManager.Tokens
{
    /// <summary>
    /// Encrypts the renewal secret embedded in access tokens so that the plaintext secret is
    /// never exposed as an unencrypted claim in the JWT.
    /// </summary>
    /// <remarks>
    /// The output format is a Base64-encoded byte array laid out as
    /// <c>[16-byte secure random IV][AES-CBC ciphertext (PKCS7 padded)]</c>. The AES key is
    /// derived from the given key with HMAC-SHA256 over a fixed label.
    /// </remarks>
    public static class ProtectRenewalSecret
    {
        /// <summary>
        /// Changing this label changes the derived key, so secrets encrypted before could no longer
        /// be decrypted.
        /// </summary>
        private const string CBC_KEY_LABEL = "renewal-cbc-v1";
        private const int IV_SIZE = 16;

        public static string Protect(string secret, byte[] renewalEncryptionKey)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(secret);
            using Aes aes = CreateAes(renewalEncryptionKey);

            // With PKCS7 the ciphertext always has at least one padding block, e.g. a 16 byte
            // secret becomes 32 bytes.
            int ciphertextLength = aes.GetCiphertextLengthCbc(plainBytes.Length, PaddingMode.PKCS7);
            byte[] payload = new byte[IV_SIZE + ciphertextLength];
            Span<byte> ivSpan = payload.AsSpan(0, IV_SIZE);
            // A fresh random IV per call makes equal secrets encrypt differently; it is stored in
            // front of the ciphertext.
            RandomNumberGenerator.Fill(ivSpan);

            aes.EncryptCbc(plainBytes, ivSpan, payload.AsSpan(IV_SIZE, ciphertextLength), PaddingMode.PKCS7);
            return Convert.ToBase64String(payload);
        }

        public static bool TryUnprotect(string protectedSecret, byte[] renewalEncryptionKey, out string secret)
        {
            secret = null;
            if (string.IsNullOrEmpty(protectedSecret))
            {
                return false;
            }

            byte[] payload;
            try
            {
                payload = Convert.FromBase64String(protectedSecret);
            }
            catch (FormatException)
            {
                return false;
            }

            // A payload with just the IV and no ciphertext passes this check and then fails in
            // DecryptCbc, which returns false as well.
            if (payload.Length < IV_SIZE)
            {
                return false;
            }

            try
            {
                using Aes aes = CreateAes(renewalEncryptionKey);
                byte[] plainBytes = aes.DecryptCbc(
                    payload.AsSpan(IV_SIZE),
                    payload.AsSpan(0, IV_SIZE),
                    PaddingMode.PKCS7);
                secret = Encoding.UTF8.GetString(plainBytes);
                return true;
            }
            catch (CryptographicException)
            {
                // A wrong key or damaged data usually shows up here as a padding error; CBC has no
                // integrity check, so some corrupt input can still decrypt to garbage.
                return false;
            }
        }

        private static Aes CreateAes(byte[] renewalEncryptionKey)
        {
            Aes aes = Aes.Create();
            aes.Key = DeriveKey(renewalEncryptionKey, CBC_KEY_LABEL);
            return aes;
        }

        private static byte[] DeriveKey(byte[] renewalEncryptionKey, string label)
        {
            // HMAC-SHA256 yields 32 bytes, an AES-256 key, whatever the length of the signing key.
            return HMACSHA256.HashData(renewalEncryptionKey, Encoding.UTF8.GetBytes(label));
        }
    }
}
