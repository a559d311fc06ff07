// Stand-in for LitJWT.JwtEncoder (LitJWT is not served on NuGet): serializes a payload with
// System.Text.Json, adds its "exp" claim and signs it through jose-jwt.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LitJWT
{
    public class JwtEncoder
    {
        public JwtEncoder(IJwtAlgorithm algorithm, JsonSerializerOptions serializerOptions)
        {
            mAlgorithm = algorithm;
            mSerializerOptions = serializerOptions;
        }

        public JwtEncoder(IJwtAlgorithm algorithm)
            : this(algorithm, null)
        {
        }

        /// <summary>
        /// The token expires at expire, written as Unix seconds in the "exp" claim.
        /// </summary>
        public string Encode<T>(T payload, DateTimeOffset expire)
        {
            JsonObject claims = JsonSerializer.SerializeToNode(payload, mSerializerOptions) as JsonObject;

            if (claims == null)
                throw new ArgumentException("The payload must serialize to a JSON object", nameof(payload));

            claims["exp"] = expire.ToUnixTimeSeconds();

            return Jose.JWT.Encode(
                claims.ToJsonString(mSerializerOptions),
                mAlgorithm.Key,
                mAlgorithm.JoseAlgorithm,
                new Dictionary<string, object> { { "typ", "JWT" } });
        }

        readonly IJwtAlgorithm mAlgorithm;
        readonly JsonSerializerOptions mSerializerOptions;
    }
}
