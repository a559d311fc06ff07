/*
 * Creates API keys of 64 uppercase hex characters by hashing 256 random bytes from a shared
 * cryptographic generator with SHA-256. Generate keeps drawing new keys until neither the user-key
 * store nor the connection-key store holds that key for the organization.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal static class GenerateApiKey
    {
        internal static string Generate(uint orgId, ApiKeyStorage storage)
        {
            string key;
            byte[] data = new byte[256];

            // The same buffer is refilled on each attempt, and the loop retries until the key is
            // unused in both stores.
            do
            {
                key = GenerateNewApiKey(mRandom, data);
            } while (storage.User.Exists(orgId, key) || storage.Conn.Exists(orgId, key));

            return key;
        }

        static string GenerateNewApiKey(RandomNumberGenerator random, byte[] data)
        {
            byte[] hash = null;

            random.GetBytes(data);

            using (SHA256 shA256 = SHA256.Create())
            {
                hash = shA256.ComputeHash(data);
            }

            StringBuilder sb = new StringBuilder();
            // Each of the 32 hash bytes becomes two hex digits; for example, 10 becomes "0A".
            hash.ToList().ForEach(b => sb.AppendFormat("{0:X2}", b));

            return sb.ToString();
        }

        static readonly RandomNumberGenerator mRandom = RandomNumberGenerator.Create();
    }
}
