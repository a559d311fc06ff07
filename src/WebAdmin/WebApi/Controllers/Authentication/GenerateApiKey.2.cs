/*
 * Makes a new API key for an organisation by hashing 256 random bytes with SHA-256 and writing the
 * 32-byte hash as 64 uppercase hex characters. It repeats until neither the user-key nor the
 * connection-key storage already holds that key for the org.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal static class GenerateApiKey
    {
        internal static string Generate(
            uint orgId,
            ApiKeyStorage storage)
        {
            string newApiKey;
            // The buffer is reused across retries; each attempt overwrites it with fresh random
            // bytes.
            byte[] data = new byte[256];

            do
            {
                newApiKey = GenerateNewApiKey(mRandom, data);
            } while (storage.User.Exists(orgId, newApiKey) || storage.Conn.Exists(orgId, newApiKey));

            return newApiKey;
        }

        private static string GenerateNewApiKey(RandomNumberGenerator random, byte[] data)
        {
            byte[] hash = null;

            random.GetBytes(data);

            using (SHA256 sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(data);
            }

            StringBuilder sb = new StringBuilder();

            // "X2" writes each byte as two uppercase hex digits, so 0x0A becomes "0A".
            hash.ToList().ForEach(b => sb.AppendFormat("{0:X2}", b));

            return sb.ToString();
        }

        /// <summary>
        /// One generator shared by every call to Generate.
        /// </summary>
        static readonly RandomNumberGenerator mRandom = RandomNumberGenerator.Create();
    }
}
