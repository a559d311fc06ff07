/*
 * Accepts a base64 token of the form user:secret and returns the user part only when the secret
 * equals the server's configured impersonation key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal static class AuthenticateRequestFromImpersonationKey
    {
        internal static string GetAuthenticatedUser(string token)
        {
            string secretKey = ServerConf.Get().GetWebApiImpersonationSecretKey();

            if (string.IsNullOrEmpty(secretKey))
                return null;

            // Base64 decodes to fewer bytes than it has characters, so a buffer of token length
            // always suffices; tokens of up to 1024 characters use the stack.
            Span<byte> decodedBytes = token.Length <= MAX_STACK_TOKEN_LENGTH ?
                stackalloc byte[token.Length] : new byte[token.Length];

            if (!Convert.TryFromBase64String(token, decodedBytes, out int bytesWritten))
                return null;

            decodedBytes = decodedBytes.Slice(0, bytesWritten);

            string decodedToken = Encoding.UTF8.GetString(decodedBytes);
            // The first colon splits the name from the secret, so "u1:a:b" yields user u1 and
            // secret "a:b".
            int pos = decodedToken.IndexOf(':');

            if (pos == -1)
                return null;

            // FixedTimeEquals takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(decodedToken.Substring(pos + 1)),
                Encoding.UTF8.GetBytes(secretKey)) ?
                decodedToken.Substring(0, pos) : null;
        }

        const int MAX_STACK_TOKEN_LENGTH = 1024;
    }
}
