/*
 * Creates and validates HS256-signed JWTs that carry a user as the subject claim, plus optional
 * renewal, provider and access-token claims. Each token is wrapped in an SEID with the JWT as its
 * password. The encoder and decoder share one algorithm built from a Base64 secret, so only tokens
 * signed with the same key validate. Validation reports Ok, Expired, Invalid or UserDoesNotMatch.
 * An expired token still returns its claims. An optional "TOKEN" prefix is accepted wherever
 * tokens are read.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

using LitJWT;
using LitJWT.Algorithms;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Saml;
using static Codice.CM.Server.Saml.SamlProvider;
using Codice.Utils.Buffers;

namespace SecurityManager.Tokens
{
    public class JwtAuth
    {
        public TimeSpan DefaultExpiration { get { return mDefaultExpiration; } }

        public JwtAuth(string secretKey, TimeSpan defaultExpiration)
        {
            JsonSerializerOptions options = new JsonSerializerOptions()
            {
                WriteIndented = false,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            };

            // The secret must be valid Base64, or Convert.FromBase64String throws.
            var algorithm = new HS256Algorithm(Convert.FromBase64String(secretKey));

            mJwtEncoder = new JwtEncoder(algorithm, options);
            // The decoder accepts only this same HS256 algorithm and key.
            mJwtDecoder = new JwtDecoder(new IJwtAlgorithm[] { algorithm });
            mDefaultExpiration = defaultExpiration;
        }

        /// <summary>
        /// Expired counts alongside Ok, so callers may read the claims of an expired token. Every
        /// other result, such as Invalid or UserDoesNotMatch, does not.
        /// </summary>
        public static bool CanJwtPayloadBeTrusted(TokenValidationResult validationResult)
        {
            return validationResult == TokenValidationResult.Ok ||
                   validationResult == TokenValidationResult.Expired;
        }

        /// <summary>
        /// Tokens from this method expire at utcNow plus the default expiration.
        /// </summary>
        public SEID CreateWithDefaultExpiration(
            string user,
            string renewal,
            string provider,
            DateTimeOffset utcNow,
            bool includeTokenHeader = false)
        {
            return CreateSeidWithToken(user, renewal, provider,
                null, utcNow, mDefaultExpiration, mJwtEncoder, includeTokenHeader);
        }

        public SEID CreateWithCustomExpiration(
            string user,
            string renewal,
            string provider,
            DateTimeOffset utcNow,
            TimeSpan customExpiration,
            bool includeTokenHeader = false)
        {
            // The requested lifetime can only shorten the token, never lengthen it. Example: with
            // a default of 8 hours, a request for 24 hours gives 8, and a request for 1 hour gives
            // 1.
            return CreateSeidWithToken(user, renewal, provider, null, utcNow,
                customExpiration < mDefaultExpiration ?
                    customExpiration : mDefaultExpiration, mJwtEncoder, includeTokenHeader);
        }

        public SEID CreateForOidc(
            string user,
            string renewal,
            string provider,
            string providerAccessToken,
            DateTimeOffset utcNow,
            TimeSpan customExpiration,
            bool includeTokenHeader = false)
        {
            return CreateSeidWithToken(
                user,
                renewal,
                provider,
                providerAccessToken,
                utcNow,
                customExpiration < mDefaultExpiration ?
                    customExpiration :  mDefaultExpiration,
                mJwtEncoder,
                includeTokenHeader);
        }

        public SEID CreateForSaml(
            string samlResponseIdAsString,
            string samlResponseUserId,
            DateTime samlSessionExpirationDateUtc,
            TimeSpan samlResponseExpiration)
        {
            // The lifetime is stored as whole minutes; Convert.ToInt32 rounds, so 90.6 minutes
            // becomes 91.
            SamlToken samlToken = new SamlToken(samlResponseIdAsString,
                samlSessionExpirationDateUtc,
                Convert.ToInt32(samlResponseExpiration.TotalMinutes));

            // The inner SAML token expires when the SAML session ends. That can be later than the
            // outer token, which is capped at the default expiration.
            string encodedSamlToken = mJwtEncoder.Encode(samlToken,
                (DateTimeOffset) samlToken.SessionExpirationDateUtc);

            // The encoded SAML token travels in the outer token's access-token claim. It is
            // checked separately with TryValidateSamlToken.
            return CreateSeidWithToken(
                samlResponseUserId,
                null, // renewal
                null, // provider
                encodedSamlToken,
                SystemDateTime.GetDateTime(),
                samlResponseExpiration < mDefaultExpiration ?
                    samlResponseExpiration : mDefaultExpiration,
                mJwtEncoder,
                false);
        }

        public TokenValidationResult TryValidateSamlToken(
            string encodedSamlToken,
            out SamlToken samlToken)
        {
            // Unlike user tokens, an expired SAML token returns no claims: samlToken is nulled for
            // every failure.
            DecodeResult result = mJwtDecoder.TryDecode(encodedSamlToken, out samlToken);
            if (result != DecodeResult.Success)
            {
                samlToken = null;
                return DecodeResultToValidationResult(result);
            }

            return TokenValidationResult.Ok;
        }

        public TokenValidationResult TryValidateUserToken(
            string user,
            string encodedToken,
            out Token token)
        {
            // An Expired result carries the token claims, so the subject is compared for it too.
            TokenValidationResult result = TryValidateStringToken(
                encodedToken, out token);

            // Invalid results return here with a null token. Only Ok and Expired carry claims to
            // compare.
            if (result != TokenValidationResult.Ok &&
                result != TokenValidationResult.Expired)
                return result;

            // The subject is compared ignoring case, so "Alice" matches "alice".
            if (!string.Equals(
                    token.Subject, user, StringComparison.InvariantCultureIgnoreCase))
            {
                token = null;
                return TokenValidationResult.UserDoesNotMatch;
            }

            return result;
        }

        public TokenValidationResult TryValidateSeid(SEID seid, out Token token)
        {
            // The SEID's Data holds the user name and its Password holds the encoded token, as
            // CreateSeidWithToken builds it.
            return TryValidateUserToken(seid.Data, seid.Password, out token);
        }

        public TokenValidationResult TryValidateStringToken(
            string password,
            out Token token)
        {
            // A leading "TOKEN" prefix is removed first, so prefixed and bare tokens decode the
            // same way.
            ReadOnlySpan<char> tokenSpan = GetCleanToken(password);

            DecodeResult result = mJwtDecoder.TryDecode(tokenSpan, out token);

            if (result == DecodeResult.ExpiredSignature ||
                result == DecodeResult.ExpiredSignatureImmediately)
            {
                // For an expired token the claims are read straight from the payload JSON. Callers
                // still get the subject together with the Expired result.
                string payload = mJwtDecoder.GetPayloadJson(tokenSpan);
                token = JsonSerializer.Deserialize<Token>(payload);
                return TokenValidationResult.Expired;
            }

            if (result != DecodeResult.Success)
            {
                // Every other decode failure clears the token and maps to Invalid.
                token = null;
                return DecodeResultToValidationResult(result);
            }

            return TokenValidationResult.Ok;
        }

        // Checks the known token prefixes; otherwise decodes the part before the
        // first dot as a base64 URL encoded JSON header and checks it declares a JWT.
        public bool IsToken(string candidate)
        {
            // A candidate that starts with the fixed header prefix is accepted at once, with or
            // without "TOKEN" in front, before any decoding work.
            if (candidate.StartsWith(TOKEN_PLASTIC_PREFIX + JWT_PREFIX_BASE64))
                return true;

            if (candidate.StartsWith(JWT_PREFIX_BASE64))
                return true;

            ReadOnlySpan<char> candidateSpan = candidate.AsSpan();

            int indexOfFirstDot = candidateSpan.IndexOf('.');
            if (indexOfFirstDot < 0)
                return false;

            ReadOnlySpan<char> candidateHeader = candidateSpan.Slice(0, indexOfFirstDot);
            // The header buffer is borrowed from a shared pool, sized to the largest possible
            // decoded length, and must be returned in the finally block.
            byte[] headerBytes = FlexibleBufferPool.Shared.TakeBuffer(
                Base64.GetMaxBase64DecodeLength(candidateHeader.Length));

            try
            {
                if (!Base64.TryFromBase64Chars(
                        candidateHeader, headerBytes, out int bytesWritten))
                {
                    // A header that is not valid Base64 means the value is not a token, for
                    // example an ordinary password.
                    return false;
                }

                ReadOnlySpan<byte> headerSpan = new ReadOnlySpan<byte>(
                    headerBytes, 0, bytesWritten);

                JwtHeader jwtHeader = JsonSerializer.Deserialize<JwtHeader>(headerSpan);
                // A header that deserializes to null, or lacks typ "JWT", is not a token.
                return jwtHeader?.IsJwt() == true;
            }
            catch
            {
                // JSON parse errors also count as "not a token" rather than propagating.
                return false;
            }
            finally
            {
                // The buffer goes back to the pool on every path, including early returns and
                // exceptions.
                FlexibleBufferPool.Shared.ReturnBuffer(headerBytes);
            }
        }

        internal DateTime? GetExpirationDate(string token)
        {
            ReadOnlySpan<char> cleanTokenSpan = GetCleanToken(token);

            try
            {
                string payloadJson = mJwtDecoder.GetPayloadJson(cleanTokenSpan);

                using JsonDocument jsonDocument = JsonDocument.Parse(payloadJson);
                JsonElement root = jsonDocument.RootElement;
                // exp is read as Unix seconds. If it is missing, not an integer, or the payload
                // cannot be parsed, the method returns null.
                if (root.TryGetProperty("exp", out JsonElement expElement) &&
                    expElement.TryGetInt64(out long expSeconds))
                {
                    DateTimeOffset expirationSeconds =
                        DateTimeOffset.FromUnixTimeSeconds(expSeconds);

                    return expirationSeconds.UtcDateTime;
                }
            }
            catch
            {
                // Expiration date will default to null
            }

            return null;
        }

        private static ReadOnlySpan<char> GetCleanToken(ReadOnlySpan<char> token)
        {
            // Example: "TOKENabc.def.ghi" becomes "abc.def.ghi"; input without the prefix is
            // returned unchanged.
            return token.StartsWith(TOKEN_PLASTIC_PREFIX) ?
                token.Slice(TOKEN_PLASTIC_PREFIX.Length)
                : token;
        }

        /// <summary>
        /// The payload claims of user tokens. Null claims are left out when writing, so a plain
        /// user token carries only "sub".
        /// </summary>
        public class Token
        {
            [JsonPropertyName("sub")]
            public string Subject { get; set; }

            [JsonPropertyName("rnw")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Renewal { get; set; }

            [JsonPropertyName("prv")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string RenewalProvider { get; set; }

            [JsonPropertyName("atk")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]            
            public string ProviderAccessToken { get; set; }
        }

        private class JwtHeader
        {
            [JsonPropertyName("alg")]
            public string Algorithm { get; set; }

            [JsonPropertyName("typ")]
            public string Type { get; set; }

            /// <summary>
            /// The match is exact and case-sensitive: only typ "JWT" counts.
            /// </summary>
            public bool IsJwt()
            {
                return Type == JWT_TYPE_HEADER;
            }
        }

        private static string CreateJwt(
            Token token,
            DateTimeOffset utcNow,
            TimeSpan expiration,
            JwtEncoder encoder,
            bool includeTokenHeader)
        {
            // With includeTokenHeader, "TOKEN" is prepended to the encoded JWT. GetCleanToken
            // removes it again when the token is read.
            if (includeTokenHeader)
                return string.Concat(TOKEN_PLASTIC_PREFIX,
                    encoder.Encode(token, utcNow + expiration));

            return encoder.Encode(token, utcNow + expiration);
        }

        private static SEID CreateSeidWithToken(
            string user,
            string renewal,
            string provider,
            string providerAccessToken,
            DateTimeOffset utcNow,
            TimeSpan expiration,
            JwtEncoder encoder,
            bool includeTokenHeader)
        {
            Token token = new Token
            {
                Subject = user,
                Renewal = renewal,
                RenewalProvider = provider,
                ProviderAccessToken = providerAccessToken,
            };

            string jwt = CreateJwt(token, utcNow, expiration, encoder, includeTokenHeader);

            // The SEID is built with the user name and the JWT. TryValidateSeid reads them back as
            // Data and Password.
            return new SEID(user, false, jwt);
        }

        /// <summary>
        /// Every failure other than expiry, including malformed input, is reported as
        /// Invalid.
        /// </summary>
        private static TokenValidationResult DecodeResultToValidationResult(DecodeResult result)
        {
            if (result == DecodeResult.ExpiredSignature ||
                result == DecodeResult.ExpiredSignatureImmediately)
            {
                return TokenValidationResult.Expired;
            }

            return TokenValidationResult.Invalid;
        }

        readonly JwtEncoder mJwtEncoder;
        readonly JwtDecoder mJwtDecoder;
        readonly TimeSpan mDefaultExpiration;

        /// <summary>
        /// This prefix is stripped by GetCleanToken and checked by IsToken.
        /// </summary>
        internal const string TOKEN_PLASTIC_PREFIX = "TOKEN";
        /// <summary>
        /// IsToken compares this value only as a string prefix; a token with a different header
        /// falls through to full header decoding.
        /// </summary>
        const string JWT_PREFIX_BASE64 = "eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9";
        const string JWT_TYPE_HEADER = "JWT";
    }
}
