/*
 * Parses a digest-style header value such as "sha=<base64>, xxh128=<base64>" into a HashInfo by
 * taking the first comma-separated entry whose algorithm name is recognised. TryParse splits the
 * entries, TryParseHashAlgorithmType maps each name to a HashAlgorithmType, and GetHashBytes
 * decodes the base64 value and checks its length for that algorithm. Any exception, including a
 * wrong hash length, is logged and turned into a false result.
 */
using System;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace WebAdmin
{
    internal static class HashHeaderParser
    {
        internal static bool TryParse(string digestHeader, out HashInfo hash)
        {
            // Reset first so every failure path leaves the out value as HashInfo.Empty.
            hash = HashInfo.Empty;

            if (string.IsNullOrEmpty(digestHeader))
                return false;

            try
            {
                foreach (string part in digestHeader.Split(','))
                {
                    // The limit of 2 keeps base64 '=' padding in the value: "sha=AAA=" splits into
                    // "sha" and "AAA=".
                    string[] keyValue = part.Split('=', 2);
                    if (keyValue.Length != 2)
                        continue;

                    string hashAlgorithmKey = keyValue[0].Trim().ToLowerInvariant();

                    // Entries with unknown names are skipped, so "foo=x, sha=y" still parses the
                    // sha entry.
                    if (!TryParseHashAlgorithmType(hashAlgorithmKey, out HashAlgorithmType hashType) ||
                        hashType == HashAlgorithmType.None)
                        continue;

                    // Strips spaces and wrapping colons, so ":AbC=:" is decoded as "AbC=".
                    string hashBase64 = keyValue[1].Trim(' ', ':');
                    hash = new HashInfo(
                        hashType,
                        GetHashBytes(hashBase64, hashType));
                    // Parsing stops at the first recognised entry; if its value throws, the catch
                    // returns false without trying later entries.
                    return true;
                }
            }
            catch (Exception e)
            {
                mLog.Error("Can not parse hash header: " + digestHeader);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Accepts enum names in any case, then falls back to the lowercase aliases "sha" and
        /// "xxh128"; None counts as a failure on both paths.
        /// </summary>
        private static bool TryParseHashAlgorithmType(
            string str, out HashAlgorithmType hashAlgorithmType)
        {
            // lowercase values are case ignored for Enum.TryParse
            if (Enum.TryParse(str, true, out hashAlgorithmType))
                return true;

            // we use lowercase values from
            // https://datatracker.ietf.org/doc/html/rfc3230#section-4.3.2.4

            hashAlgorithmType = str.ToLowerInvariant() switch
            {
                "sha" => HashAlgorithmType.Sha1,
                "xxh128" => HashAlgorithmType.Xxhash128,
                _ => HashAlgorithmType.None
            };

            return hashAlgorithmType != HashAlgorithmType.None;
        }

        private static byte[] GetHashBytes(string hash, HashAlgorithmType hashAlgorithmType)
        {
            // An empty value yields an empty array and skips the length check.
            if (string.IsNullOrEmpty(hash))
                return Array.Empty<byte>();

            byte[] hashBytes = Convert.FromBase64String(hash);

            // The thrown exception is caught in TryParse, which logs it and returns false.
            if (hashBytes.Length != CryptoServices.GetHashLengthInBytes(hashAlgorithmType))
                throw new Exception("Incorrect hash length: " + hashBytes.Length);

            return hashBytes;
        }

        static readonly ILog mLog = LogManager.GetLogger("HashHeaderParser");
    }
}
