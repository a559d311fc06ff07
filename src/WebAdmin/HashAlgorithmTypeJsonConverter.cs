/*
 * Serializes the hash algorithm enum as lowercase REST API strings and reads such strings back
 * through Newtonsoft.Json. WriteJson delegates to ToRestApiString, and ReadJson to
 * TryFromRestApiString, mapping any value that fails to parse to None. The two mappings are not
 * exact mirrors: parsing accepts enum member names in any case, plus the two short forms.
 */
using Newtonsoft.Json;

using Codice.Utils;

namespace WebAdmin
{
    class HashAlgorithmTypeJsonConverter : JsonConverter<HashAlgorithmType>
    {
        public override void WriteJson(
            JsonWriter writer,
            HashAlgorithmType value,
            JsonSerializer serializer)
        {
            writer.WriteValue(ToRestApiString(value));
        }

        public override HashAlgorithmType ReadJson(
            JsonReader reader,
            System.Type objectType,
            HashAlgorithmType existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            // Non-string tokens, such as numbers or null, give null here and so read as None.
            string hashAlgorithmValue = reader.Value as string;

            if (!TryFromRestApiString(hashAlgorithmValue, out HashAlgorithmType result))
                return HashAlgorithmType.None;

            return result;
        }

        internal static string ToRestApiString(HashAlgorithmType hashAlgorithmType)
        {
            switch (hashAlgorithmType)
            {
                case HashAlgorithmType.None:
                    return "none";
                case HashAlgorithmType.Md5:
                    return "md5";
                case HashAlgorithmType.Sha1:
                    return "sha1";
                case HashAlgorithmType.Xxhash128:
                    return "xxh128";
                case HashAlgorithmType.Sha256:
                    return "sha256";
                case HashAlgorithmType.GitSha1Oid:
                    return "gitoid";
                case HashAlgorithmType.Unknown:
                    return "unknown";
                default:
                    // Values outside the listed members, such as an integer cast to the enum,
                    // throw instead of being written.
                    throw new System.ArgumentOutOfRangeException(
                        "hashAlgorithmType", hashAlgorithmType, null);
            }
        }

        internal static bool TryFromRestApiString(
            string value, out HashAlgorithmType result)
        {
            result = HashAlgorithmType.None;
            if (string.IsNullOrEmpty(value))
                return false;

            HashAlgorithmType convertResult;
            // The match ignores case, so "SHA256" or "md5" parse directly. Numeric text also
            // parses, which is why IsDefined follows: "99" parses but is rejected.
            if (System.Enum.TryParse<HashAlgorithmType>(
                    value, true,
                    out convertResult))
            {
                if (!System.Enum.IsDefined(typeof(HashAlgorithmType), convertResult))
                    return false;

                result = convertResult;
                // An explicit "none" still sets result to None but reports failure.
                return convertResult != HashAlgorithmType.None;
            }

            // These short forms differ from the enum member names, so Enum.TryParse misses them.
            if (string.Compare(value, "xxh128", System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                result = HashAlgorithmType.Xxhash128;
                return true;
            }

            if (string.Compare(value, "gitoid", System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                result = HashAlgorithmType.GitSha1Oid;
                return true;
            }

            return false;
        }
    }

}
