/*
 * Produces 64 bytes from the cryptographic random number generator and returns them as Base64 text
 * 88 characters long.
 */
using System;

namespace SecurityManager.Tokens
{
    public static class TokenSecretKey
    {
        public static string Create()
        {
            Span<byte> key = stackalloc byte[64];
            System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(key);
            return Convert.ToBase64String(key);
        }
    }
}
