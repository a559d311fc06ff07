/*
 * Turns a stored web trigger value into plain text according to its prefix. Values with no
 * recognised prefix come back unchanged, and "|SoC|" values go to CryptoServices. "|EnC|" values
 * are base64 of a 12-byte nonce, the ciphertext and a 16-byte tag, which AesGcm decrypts with the
 * configured key. Both working buffers come from the shared pool and go back to it even when
 * decryption throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Triggers
{
    public static class DecryptWebTriggerSecret
    {
        public static string DecryptIfNeeded(
            string text,
            byte[] key,
            FlexibleBufferPool bufferPool)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // The ordinal prefix checks decide the route, so values without either prefix pass
            // through as plain text.
            if (text.StartsWith(EncodedWithProtectorPrefix, StringComparison.Ordinal))
                return CryptoServices.GetDecryptedPassword(text);

            if (!text.StartsWith(AesGcmPrefix, StringComparison.Ordinal))
                return text;

            return Decrypt(text, key, bufferPool);
        }

        internal static string Decrypt(
            string text,
            byte[] key,
            FlexibleBufferPool bufferPool)
        {
            if (key == null)
                throw new InvalidOperationException(
                    "Web trigger has encrypted values but the encryption key is missing from server.conf.");

            // The prefix is skipped by slicing, which avoids allocating a copy of the base64 part.
            ReadOnlySpan<char> base64 = text.AsSpan(AesGcmPrefix.Length);
            // This is an upper bound on decoded bytes: 40 chars give 30, which passes the 28-byte
            // minimum check before any buffer is taken.
            int maxDecodedSize = base64.Length * 3 / 4;

            if (maxDecodedSize < NonceLength + TagLength)
                throw new CryptographicException(
                    "Encrypted web trigger value is too short to be valid.");

            byte[] base64Buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(maxDecodedSize);

            try
            {
                if (!Convert.TryFromBase64Chars(base64, base64Buffer.AsSpan(), out int actualDecodedSize))
                    throw new CryptographicException(
                        "Encrypted web trigger value is not valid base64.");

                // The check runs again because padding shrinks the real size: 40 chars ending in
                // "==" decode to 28 bytes, leaving a 0-byte plaintext.
                if (actualDecodedSize < NonceLength + TagLength)
                    throw new CryptographicException(
                        "Encrypted web trigger value is too short to be valid.");

                int plaintextLength = actualDecodedSize - NonceLength - TagLength;

                byte[] plaintextBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(plaintextLength);

                try
                {
                    ReadOnlySpan<byte> nonce = new ReadOnlySpan<byte>(
                        base64Buffer, 0, NonceLength);

                    ReadOnlySpan<byte> ciphertext = new ReadOnlySpan<byte>(
                        base64Buffer, NonceLength, plaintextLength);

                    ReadOnlySpan<byte> tag = new ReadOnlySpan<byte>(
                        base64Buffer, NonceLength + plaintextLength, TagLength);

                    Span<byte> plaintext = new Span<byte>(plaintextBuffer, 0, plaintextLength);

                    // AesGcm throws CryptographicException when the tag does not match the key,
                    // nonce and ciphertext. No associated data is bound.
                    using (AesGcm aesGcm = new AesGcm(key))
                    {
                        aesGcm.Decrypt(
                            nonce: nonce,
                            ciphertext: ciphertext,
                            tag: tag,
                            plaintext: plaintext,
                            associatedData: default);
                    }

                    // Only plaintextLength bytes are decoded, not the whole pooled buffer.
                    return Encoding.UTF8.GetString(plaintextBuffer, 0, plaintextLength);
                }
                finally
                {
                    bufferPool.ReturnBuffer(plaintextBuffer);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(base64Buffer);
            }
        }

        const string EncodedWithProtectorPrefix = "|SoC|";
        const string AesGcmPrefix = "|EnC|";
        const int NonceLength = 12;
        const int TagLength = 16;
    }
}
