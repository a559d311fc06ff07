/*
 * Computes the Authorization header value for Tencent COS requests from a secret key, a validity
 * window, the request method, path, headers and query. BuildSignKey turns a key time of the form
 * "start;end" into a sign key once. GetAuthorization then hashes a canonical form of each request
 * and HMAC-signs that hash with the sign key. Signatures use HMAC-SHA1, and every digest is
 * written as lowercase hex.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentSignature
    {
        /// <summary>
        /// Returns the current Unix time and the time durationInSeconds later, joined by ';'. For
        /// example, a current time of 1000 and a duration of 1800 seconds give "1000;2800".
        /// </summary>
        internal static string BuildSignKeyTime(int durationInSeconds)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long expiresAt = now + durationInSeconds;

            return string.Concat(
                now.ToString(), ';',
                expiresAt.ToString());
        }

        /// <summary>
        /// The sign key is the UTF-8 bytes of the lowercase hex HMAC-SHA1 of keyTime, keyed with
        /// secretKey. It must be built with the same keyTime that is later passed to
        /// GetAuthorization.
        /// </summary>
        internal static byte[] BuildSignKey(
            byte[] secretKey,
            string keyTime)
        {
            string signKey = ConvertToHex(Sign(secretKey, keyTime));
            return Encoding.UTF8.GetBytes(signKey);
        }

        internal static string GetAuthorization(
            HttpMethod requestMethod,
            Uri requestUri,
            HttpHeaders requestHeaders,
            HttpHeaders defaultHeaders,
            NameValueCollection queryParams,
            long contentLength,
            string secretId,
            byte[] signKey,
            string keyTime)
        {
            var headersToSign = GetHeadersToSign(
                requestUri.Host,
                defaultHeaders,
                requestHeaders,
                contentLength);
            // Header and parameter names are sorted case-insensitively. The same sorted order is
            // used both in the string to sign and in q-header-list and q-url-param-list.
            var sortedHeadersKeysToSign  = new List<string>(headersToSign.Keys);
            sortedHeadersKeysToSign.Sort(StringComparer.OrdinalIgnoreCase);

            var queryParamsToSign = GetQueryParamsToSign(queryParams);
            var sortedQueryParamsKeysToSign = new List<string>(
                queryParamsToSign.Keys);
            sortedQueryParamsKeysToSign.Sort(StringComparer.OrdinalIgnoreCase);

            string contentToSign = GetContentToSign(
                requestMethod,
                requestUri.LocalPath,
                sortedHeadersKeysToSign,
                headersToSign,
                sortedQueryParamsKeysToSign,
                queryParamsToSign,
                keyTime);

            string signature = ConvertToHex(Sign(signKey, contentToSign));

            var sb = new StringBuilder();
            // The same keyTime fills both q-sign-time and q-key-time.
            sb
                .Append("q-sign-algorithm=sha1&q-ak=")
                .Append(secretId)
                .Append("&q-sign-time=")
                .Append(keyTime)
                .Append("&q-key-time=")
                .Append(keyTime)
                .Append("&q-header-list=")
                .Append(string.Join(';', sortedHeadersKeysToSign))
                .Append("&q-url-param-list=")
                .Append(string.Join(';', sortedQueryParamsKeysToSign))
                .Append("&q-signature=")
                .Append(signature);

            return sb.ToString();
        }

        /// <summary>
        /// First builds the method, path, query pairs and header pairs, each followed by a newline,
        /// and takes the SHA-1 of that text in hex. It then returns "sha1", keyTime and that hash
        /// on three newline-ended lines. For a GET of / with no query and only host h, the first
        /// part is "get\n/\n\nhost=h\n".
        /// </summary>
        static string GetContentToSign(
            HttpMethod method,
            string path,
            List<string> sortedHeadersKeys,
            Dictionary<string, string> headers,
            List<string> sortedQueryParamsKeys,
            Dictionary<string, string> queryParams,
            string keyTime)
        {
            StringBuilder contentToSignSb = new StringBuilder();
            contentToSignSb
                .Append(method.Method.ToLower())
                .Append('\n');
            contentToSignSb.Append(path).Append('\n');

            AddFieldsToSign(
                sortedQueryParamsKeys,
                queryParams,
                contentToSignSb);
            contentToSignSb.Append('\n');

            AddFieldsToSign(
                sortedHeadersKeys,
                headers,
                contentToSignSb);
            contentToSignSb.Append('\n');

            string path2sha1 = ConvertToHex(
                CalculateSha1(contentToSignSb.ToString()));

            contentToSignSb.Clear();
            contentToSignSb.Append("sha1").Append('\n');
            contentToSignSb.Append(keyTime).Append('\n');
            contentToSignSb.Append(path2sha1).Append('\n');

            return contentToSignSb.ToString();
        }

        /// <summary>
        /// Writes key=value pairs joined by '&amp;' and removes the trailing '&amp;', so keys a and
        /// b give "a=1&amp;b=2". A null value writes nothing after '=', and an empty key list
        /// writes nothing at all.
        /// </summary>
        static void AddFieldsToSign(
            List<string> keys,
            Dictionary<string, string> fields,
            StringBuilder contentToSignSb)
        {
            if(keys.Count == 0)
                return;

            foreach(string key in keys)
                contentToSignSb.Append(key).Append('=').Append(fields[key]).Append('&');

            contentToSignSb.Remove(contentToSignSb.Length - 1, 1);
        }

        /// <summary>
        /// Adds default headers first, then request headers, then host, and content-length only
        /// when contentLength is positive. A name that appears twice makes Dictionary.Add throw.
        /// </summary>
        static Dictionary<string, string> GetHeadersToSign(
            string host,
            HttpHeaders defaultHeaders,
            HttpHeaders requestHeaders,
            long contentLength)
        {
            var headersToSign = new Dictionary<string, string>();

            AddHeadersToSign(defaultHeaders, headersToSign);
            AddHeadersToSign(requestHeaders, headersToSign);

            headersToSign.Add("host", host);

            if (contentLength > 0)
                headersToSign.Add("content-length", contentLength.ToString());

            return headersToSign;
        }

        static void AddHeadersToSign(
            HttpHeaders headers,
            Dictionary<string, string> headersToSign)
        {
            if (headers == null)
                return;

            foreach (KeyValuePair<string, IEnumerable<string>> headerField in headers)
            {
                // Names are lowercased and then percent-encoded, and only the first value of each
                // header is signed. A header with no values is recorded with a null value.
                string encodedKey = Uri.EscapeDataString(headerField.Key.ToLower());

                using (IEnumerator<string> e = headerField.Value.GetEnumerator())
                {
                    if (!e.MoveNext())
                    {
                        headersToSign.Add(encodedKey, null);
                        continue;
                    }

                    headersToSign.Add(encodedKey, Uri.EscapeDataString(e.Current));
                }
            }
        }

        static Dictionary<string, string> GetQueryParamsToSign(
            NameValueCollection queryParams)
        {
            var queryParamsToSign = new Dictionary<string, string>();

            if (queryParams == null)
                return queryParamsToSign;

            // A keyed entry is lowercased and encoded together with its value as Get returns it,
            // comma-joined when there are several values. An entry without a key adds each of its
            // values as a name with a null value.
            for (int i = 0; i < queryParams.Count; i++)
            {
                string key = queryParams.GetKey(i);
                if (key != null)
                {
                    queryParamsToSign.Add(
                        Uri.EscapeDataString(key.ToLower()),
                        Uri.EscapeDataString(queryParams.Get(i)));
                    continue;
                }

                foreach (string value in queryParams.GetValues(i))
                    queryParamsToSign.Add(Uri.EscapeDataString(value), null);
            }

            return queryParamsToSign;
        }

        static byte[] CalculateSha1(string content)
        {
            using (SHA1 sha1 = new SHA1CryptoServiceProvider())
                return sha1.ComputeHash(Encoding.UTF8.GetBytes(content));
        }

        static byte[] Sign(byte[] key, string content)
        {
            using (HMACSHA1 hmacsha1 = new HMACSHA1(key))
                return hmacsha1.ComputeHash(Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so the 20 bytes of a SHA-1 give 40
        /// characters.
        /// </summary>
        static string ConvertToHex(byte[] array)
        {
            StringBuilder sb = new StringBuilder(array.Length * 2);

            for (int i = 0; i < array.Length; i++)
                sb.Append(array[i].ToString("x2"));

            return sb.ToString();
        }
    }
}
