/*
 * Extracts the client-supplied content hash from request headers, preferring the digest headers
 * over a base64 Content-MD5 value, and returns HashInfo.Empty when none of them is usable.
 */
using System;
using Microsoft.AspNetCore.Http;
using Codice.CM.Common;
using Codice.Utils;


namespace WebAdmin.Controllers
{
    static class GetContentDigest
    {
        internal static HashInfo FromHeaders(IHeaderDictionary requestHeaders)
        {
            // Headers are checked in DIGEST_HEADERS order and the first one present decides the
            // result, so an unparsable digest returns Empty without falling back to Content-MD5.
            foreach (string digestHeaderName in DIGEST_HEADERS)
            {
                if (requestHeaders.TryGetValue(digestHeaderName, out var contentDigest))
                {
                    if (HashHeaderParser.TryParse(contentDigest, out var hash))
                    {
                        return hash;
                    }

                    return HashInfo.Empty;
                }
            }

            if (!requestHeaders.TryGetValue("Content-MD5", out var contentMd5))
            {
                return HashInfo.Empty;
            }

            byte[] md5;
            try
            {
                md5 = Convert.FromBase64String(contentMd5);
            }
            catch (FormatException)
            {
                return HashInfo.Empty;
            }

            // The decoded bytes must be exactly the MD5 length; any other length yields Empty.
            if (md5.Length != CryptoServices.GetHashLengthInBytes(HashAlgorithmType.Md5))
            {
                return HashInfo.Empty;
            }

            return new HashInfo(HashAlgorithmType.Md5, md5);
        }

        static readonly string[] DIGEST_HEADERS = new[] { "X-Plastic-Content-Digest", "Content-Digest" };
    }
}
