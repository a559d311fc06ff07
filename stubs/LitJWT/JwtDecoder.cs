// Stand-in for LitJWT.JwtDecoder (LitJWT is not served on NuGet): checks a token's signature
// through jose-jwt, then its "exp" claim, and deserializes its payload with System.Text.Json.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LitJWT
{
    public class JwtDecoder
    {
        public JwtDecoder(IJwtAlgorithm[] algorithms)
        {
            foreach (IJwtAlgorithm algorithm in algorithms)
                mAlgorithms[algorithm.Name] = algorithm;
        }

        /// <summary>
        /// payload is filled for Success, and also for ExpiredSignature (the signature was right
        /// but "exp" has passed); else it is default.
        /// </summary>
        public DecodeResult TryDecode<T>(ReadOnlySpan<char> token, out T payload)
        {
            payload = default(T);
            string tokenString = token.ToString();

            IDictionary<string, object> headers;
            try
            {
                headers = Jose.JWT.Headers(tokenString);
            }
            catch (Exception)
            {
                return DecodeResult.InvalidBase64UrlHeader;
            }

            object algorithmName;
            IJwtAlgorithm algorithm;
            if (headers == null ||
                !headers.TryGetValue("alg", out algorithmName) ||
                !mAlgorithms.TryGetValue(algorithmName as string ?? string.Empty, out algorithm))
            {
                return DecodeResult.AlgorithmNotExists;
            }

            string payloadJson;
            try
            {
                payloadJson = Jose.JWT.Decode(tokenString, algorithm.Key, algorithm.JoseAlgorithm);
            }
            catch (Jose.IntegrityException)
            {
                return DecodeResult.FailedVerifySignature;
            }
            catch (Exception)
            {
                return DecodeResult.InvalidBase64UrlPayload;
            }

            long? expiration;
            try
            {
                expiration = GetExpiration(payloadJson);
                payload = JsonSerializer.Deserialize<T>(payloadJson);
            }
            catch (Exception)
            {
                payload = default(T);
                return DecodeResult.FailedDeserializePayload;
            }

            if (expiration.HasValue &&
                expiration.Value < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return DecodeResult.ExpiredSignature;
            }

            return DecodeResult.Success;
        }

        /// <summary>
        /// The payload JSON, read without checking the signature.
        /// </summary>
        public string GetPayloadJson(ReadOnlySpan<char> token)
        {
            return Jose.JWT.Payload(token.ToString());
        }

        static long? GetExpiration(string payloadJson)
        {
            using (JsonDocument document = JsonDocument.Parse(payloadJson))
            {
                JsonElement exp;
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("exp", out exp))
                {
                    return null;
                }

                return exp.GetInt64();
            }
        }

        readonly Dictionary<string, IJwtAlgorithm> mAlgorithms =
            new Dictionary<string, IJwtAlgorithm>(StringComparer.Ordinal);
    }
}
