/*
 * Checks signed JSON web tokens against one list of accepted signing keys and sorts each token
 * into a result and a TokenType by the key ID that verified it. Build turns the configured key
 * strings into symmetric keys. The constructor builds the shared mValidationParameters from those
 * keys and from the keys currently held in the JsonWebKeySetCache. Validate strips the TOKEN
 * prefix, runs the handler, retries once if the signing key was not found and the cache has a
 * newer key set, and then applies its own revoked-key and expiry rules. The static helpers read
 * claims and decrypt renewal secrets from tokens that Validate has already accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace SecurityManager.Tokens
{
    public class JwtTokenValidator
    {
        /// <summary>
        /// Replaced as a whole object when the key set changes, never edited in place, so a reader
        /// uses either the old set of keys or the new one. Volatile makes a replacement written by
        /// one thread visible to the others.
        /// </summary>
        private volatile TokenValidationParameters mValidationParameters;

        /// <summary>
        /// Each of these four keys is null when its string was null or empty in Build, and
        /// BuildValidationParameters then leaves it out of the accepted keys.
        /// </summary>
        private readonly SecurityKey mPlasticKey;
        private readonly SecurityKey mSecondaryPlasticKey;
        private readonly SecurityKey mWebKey;
        private readonly SecurityKey mSecondaryWebKey;

        // Each element contains a key that may have participated in the signature of a token that was considered valid in the past.
        // When asked to validate a token, we should check if the sender uses any of these keys and if so reject it.
        private readonly List<SecurityKey> mRevokedPlasticKeys;

        /// <summary>
        /// May be null, in which case no key-set keys are accepted and
        /// ValidateWithRetryOnMissingKey never retries.
        /// </summary>
        private readonly JsonWebKeySetCache mJwksCache;
        /// <summary>
        /// Null or empty turns issuer validation off entirely. Otherwise it is the exact list of
        /// issuers allowed for tokens signed by key-set keys.
        /// </summary>
        private readonly string[] mValidUnityIssuers;

        private const string PLASTIC_KEY_ID = "plastic";
        private const string PLASTIC_SECONDARY_KEY_ID = "plastic-secondary";
        /// <summary>
        /// Revoked keys get IDs such as "plastic-revoked-0" and "plastic-revoked-1", so
        /// IsRevokedKeyId only needs to test this prefix.
        /// </summary>
        private const string PLASTIC_REVOKED_KEY_ID_PREFIX = "plastic-revoked-";
        private const string WEB_KEY_ID = "web";
        private const string WEB_SECONDARY_KEY_ID = "web-secondary";
        /// <summary>
        /// Checked case-sensitively at the start of the raw token. For example, "TOKENaaa.bbb.ccc"
        /// is validated as "aaa.bbb.ccc".
        /// </summary>
        private const string PLASTIC_TOKEN_PREFIX = "TOKEN";

        /// <summary>
        /// The plastic keys and the revoked keys are Base64 text and are decoded, so bad Base64
        /// throws FormatException here. The two web keys are used as the ASCII bytes of the string
        /// itself. A null revoked array gives an empty list.
        /// </summary>
        internal static JwtTokenValidator Build(string plasticKey, string secondaryPlasticKey, string webKey, string secondaryWebKey, string[] revokedPlasticKeys, JsonWebKeySetCache jwksCache, string[] validUnityIssuers)
        {
            SecurityKey actualPlasticKey = string.IsNullOrEmpty(plasticKey) ? null : BuildSymmetricKey(Convert.FromBase64String(plasticKey), PLASTIC_KEY_ID);
            SecurityKey actualSecondaryPlasticKey = string.IsNullOrEmpty(secondaryPlasticKey) ? null : BuildSymmetricKey(Convert.FromBase64String(secondaryPlasticKey), PLASTIC_SECONDARY_KEY_ID);
            SecurityKey actualWebKey = string.IsNullOrEmpty(webKey) ? null : BuildSymmetricKey(Encoding.ASCII.GetBytes(webKey), WEB_KEY_ID);
            SecurityKey actualSecondaryWebKey = string.IsNullOrEmpty(secondaryWebKey) ? null : BuildSymmetricKey(Encoding.ASCII.GetBytes(secondaryWebKey), WEB_SECONDARY_KEY_ID);
            List<SecurityKey> actualRevokedPlasticKeys = BuildRevokedKeys(revokedPlasticKeys);
            return new JwtTokenValidator(actualPlasticKey, actualSecondaryPlasticKey, actualWebKey, actualSecondaryWebKey, actualRevokedPlasticKeys, jwksCache, validUnityIssuers);
        }

        /// <summary>
        /// Initialised before the constructor body runs, and shared by every validation on this
        /// instance.
        /// </summary>
        private readonly JsonWebTokenHandler mHandler = new JsonWebTokenHandler();
        
        /// <summary>
        /// Reads jwksCache.CurrentKeySet once through CurrentUnityKeys. Keys published to the cache
        /// later are picked up only when a lookup fails with a missing key and triggers a rebuild.
        /// </summary>
        private JwtTokenValidator(SecurityKey plasticKey, SecurityKey secondaryPlasticKey, SecurityKey webKey, SecurityKey secondaryWebKey, List<SecurityKey> revokedPlasticKeys, JsonWebKeySetCache jwksCache, string[] validUnityIssuers)
        {
            mPlasticKey = plasticKey;
            mSecondaryPlasticKey = secondaryPlasticKey;
            mWebKey = webKey;
            mSecondaryWebKey = secondaryWebKey;
            mRevokedPlasticKeys = revokedPlasticKeys;
            mJwksCache = jwksCache;
            mValidUnityIssuers = validUnityIssuers;
            mValidationParameters = BuildValidationParameters(plasticKey, secondaryPlasticKey, webKey, secondaryWebKey, CurrentUnityKeys(jwksCache), revokedPlasticKeys, validUnityIssuers);
        }

        /// <summary>
        /// The key ID depends on the array index, so reordering the configured revoked keys changes
        /// their IDs but not how they are treated.
        /// </summary>
        private static List<SecurityKey> BuildRevokedKeys(string[] revokedPlasticKeys)
        {
            List<SecurityKey> result = new List<SecurityKey>();
            if (revokedPlasticKeys == null)
            {
                return result;
            }

            for (int i = 0; i < revokedPlasticKeys.Length; i++)
            {
                result.Add(BuildSymmetricKey(Convert.FromBase64String(revokedPlasticKeys[i]), PLASTIC_REVOKED_KEY_ID_PREFIX + i));
            }

            return result;
        }

        /// <summary>
        /// Empty input is reported as UnknownFormat without being parsed. jwt is set only for
        /// tokens whose signature verified, including expired and revoked ones, so callers can
        /// still read the payload when the result is Expired.
        /// </summary>
        internal TokenValidationResult Validate(string token, out JsonWebToken jwt)
        {
            jwt = null;
            if (string.IsNullOrEmpty(token))
            {
                return TokenValidationResult.UnknownFormat;
            }

            string strippedToken = RemoveTokenPrefix(token);
            Microsoft.IdentityModel.Tokens.TokenValidationResult result = ValidateWithRetryOnMissingKey(strippedToken);

            if (!result.IsValid)
            {
                return ResultFromError(result.Exception);
            }

            jwt = (JsonWebToken)result.SecurityToken;
            // Revoked keys are kept among the accepted keys so that these tokens still verify. API
            // tokens signed with one are then downgraded to Expired, which keeps their payload
            // trusted for renewal. Any other token signed with one becomes Invalid.
            if (IsRevokedKeyId(jwt.SigningKey?.KeyId))
            {
                if (!IsApiToken(jwt))
                {
                    return TokenValidationResult.Invalid;
                }

                return TokenValidationResult.Expired;
            }

            // Lifetime checks are turned off in the handler, so expiry is judged here.
            return IsExpired(jwt)
                ? TokenValidationResult.Expired
                : TokenValidationResult.Ok;
        }

        /// <summary>
        /// Works only from the key ID of the verifying key. Any ID that is not a plastic, revoked
        /// or web ID, including a null ID, counts as Unity.
        /// </summary>
        internal static TokenType GetTokenType(JsonWebToken jwt)
        {
            string keyId = jwt.SigningKey?.KeyId;
            if (keyId == PLASTIC_KEY_ID
                || keyId == PLASTIC_SECONDARY_KEY_ID
                || IsRevokedKeyId(keyId))
            {
                return TokenType.Plastic;
            }

            if (keyId == WEB_KEY_ID
                || keyId == WEB_SECONDARY_KEY_ID)
            {
                return TokenType.Web;
            }

            // Unity migrated tokens MUST be validated by other means. If no validation mechanism is available (i.e. maybe a json web key
            // set is not provided), the token will not be validated in any case and will be treated as an invalid one.
            return TokenType.Unity;
        }

        private static bool IsRevokedKeyId(string keyId)
        {
            return keyId != null
                && keyId.StartsWith(PLASTIC_REVOKED_KEY_ID_PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the "prv" claim, which is empty when missing, and compares it case-insensitively
        /// with the two API provider names.
        /// </summary>
        private static bool IsApiToken(JsonWebToken jwt)
        {
            string providerName = GetClaimString(jwt, "prv");
            return string.Equals(providerName, PersonalAccessToken.PROVIDER_NAME, StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(providerName, "sso-apikey", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns an empty string rather than null when the claim is absent, so callers can
        /// compare the result directly.
        /// </summary>
        internal static string GetClaimString(JsonWebToken jwt, string claimKey)
        {
            return jwt.TryGetClaim(claimKey, out var claim)
                ? claim.Value
                : string.Empty;
        }

        /// <summary>
        /// Unlike GetClaimString, this tells an absent claim apart from one that is present with an
        /// empty value.
        /// </summary>
        internal static bool TryGetClaimString(JsonWebToken jwt, string claimKey, [NotNullWhen(true)] out string claimValue)
        {
            if (jwt.TryGetClaim(claimKey, out var claim) && claim != null)
            {
                claimValue = claim.Value;
                return true;
            }
            claimValue = null;
            return false;
        }

        /// <summary>
        /// The token must have been verified with one of the symmetric keys, because the cast
        /// throws for any other key type. The raw bytes of that signing key are what
        /// ProtectRenewalSecret hashes into its AES key.
        /// </summary>
        internal static bool TryDecryptRenewal(JsonWebToken jwt, string encryptedRenewal, [NotNullWhen(true)] out string renewal)
        {
            byte[] renewalEncryptionKey = ((SymmetricSecurityKey)jwt.SigningKey).Key;
            return ProtectRenewalSecret.TryUnprotect(encryptedRenewal, renewalEncryptionKey, out renewal);
        }

        /// <summary>
        /// Expired tokens count because their signature has still been checked.
        /// </summary>
        internal static bool CanPayloadBeTrusted(TokenValidationResult validationResult)
        {
            return validationResult == TokenValidationResult.Ok
                || validationResult == TokenValidationResult.Expired;
        }

        /// <summary>
        /// A token with no exp claim has ValidTo equal to DateTime.MinValue and is treated as never
        /// expiring.
        /// </summary>
        private static bool IsExpired(JsonWebToken jwt)
        {
            return jwt.ValidTo != DateTime.MinValue
                && jwt.ValidTo < DateTime.UtcNow;
        }

        /// <summary>
        /// Retries only in one case: the key ID was not found, a cache exists, and RefreshIfStale
        /// actually installed a different key-set object. Every other failure is returned as is,
        /// and the retry happens at most once per call.
        /// </summary>
        private Microsoft.IdentityModel.Tokens.TokenValidationResult ValidateWithRetryOnMissingKey(string token)
        {
            Microsoft.IdentityModel.Tokens.TokenValidationResult result = mHandler.ValidateToken(token, mValidationParameters);
            if (result.IsValid)
            {
                return result;
            }

            if (!(result.Exception is SecurityTokenSignatureKeyNotFoundException))
            {
                return result;
            }

            if (mJwksCache == null)
            {
                return result;
            }

            JsonWebKeySet previousKeySet = mJwksCache.CurrentKeySet;
            mJwksCache.RefreshIfStale();

            // The sets are compared by reference, so a refresh that keeps the same object counts
            // as no new keys and avoids rebuilding the parameters.
            if (ReferenceEquals(previousKeySet, mJwksCache.CurrentKeySet))
            {
                return result;
            }

            // Rebuilt from the stored fields with the new key-set keys, and published before the
            // retry so later calls use it too.
            mValidationParameters = BuildValidationParameters(mPlasticKey, mSecondaryPlasticKey, mWebKey, mSecondaryWebKey, mJwksCache.CurrentKeySet.Keys, mRevokedPlasticKeys, mValidUnityIssuers);

            return mHandler.ValidateToken(token, mValidationParameters);
        }

        /// <summary>
        /// Without a cache the key-set part of the accepted keys is empty.
        /// </summary>
        private static IList<JsonWebKey> CurrentUnityKeys(JsonWebKeySetCache jwksCache)
        {
            return jwksCache != null
                ? jwksCache.CurrentKeySet.Keys
                : Array.Empty<JsonWebKey>();
        }

        private static TokenValidationParameters BuildValidationParameters(SecurityKey plasticKey, SecurityKey secondaryPlasticKey, SecurityKey webKey, SecurityKey secondaryWebKey, IList<JsonWebKey> unityKeys, List<SecurityKey> revokedPlasticKeys, string[] validUnityIssuers)
        {
            // The capacity covers the key-set keys, the revoked keys and up to four configured
            // keys, so the list never needs to grow.
            List<SecurityKey> validKeys = new List<SecurityKey>(unityKeys.Count + revokedPlasticKeys.Count + 4);

            if (plasticKey != null)
            {
                validKeys.Add(plasticKey);
            }

            if (secondaryPlasticKey != null)
            {
                validKeys.Add(secondaryPlasticKey);
            }

            if (webKey != null)
            {
                validKeys.Add(webKey);
            }

            if (secondaryWebKey != null)
            {
                validKeys.Add(secondaryWebKey);
            }

            foreach (JsonWebKey key in unityKeys)
            {
                validKeys.Add(key);
            }

            // Revoked keys are accepted on purpose so their tokens verify. Validate then
            // classifies them by key ID.
            validKeys.AddRange(revokedPlasticKeys);

            TokenValidationParameters result = new TokenValidationParameters();

            result.IssuerSigningKeys = validKeys;

            result.RequireSignedTokens = true;

            result.RequireExpirationTime = false; // To control by ourselves. In case it's expired, we need to decode the payload.

            // Expired tokens still validate here. Validate applies IsExpired itself.
            result.ValidateLifetime = false;

            // Audience is never checked, and issuer checking is off unless allowed issuers are
            // configured.
            result.ValidateAudience = false;

            // No point in validating the issuer if there are no allowed issuers specified
            if (validUnityIssuers == null
                || validUnityIssuers.Length == 0)
            {
                result.ValidateIssuer = false;
                return result;
            }

            // The lambda captures the issuer array that was passed in, so a rebuild of the
            // parameters keeps the same list.
            result.IssuerValidator = (string issuer, SecurityToken securityToken, TokenValidationParameters parameters) =>
            {
                return ValidateUnityIssuer(issuer, securityToken, validUnityIssuers);
            };

            return result;
        }

        /// <summary>
        /// Tokens signed with configured, web or revoked keys pass whatever their issuer. Others
        /// need an exact, case-sensitive match in validUnityIssuers. The exception is caught by the
        /// handler and reported as a failed result, so Validate returns Invalid.
        /// </summary>
        private static string ValidateUnityIssuer(string issuer, SecurityToken securityToken, string[] validUnityIssuers)
        {
            string signingKeyId = (securityToken as JsonWebToken)?.SigningKey?.KeyId;

            // Tokens signed with Plastic keys must not be bound to issuer
            if (signingKeyId == PLASTIC_KEY_ID
                || signingKeyId == PLASTIC_SECONDARY_KEY_ID
                || signingKeyId == WEB_KEY_ID
                || signingKeyId == WEB_SECONDARY_KEY_ID
                || IsRevokedKeyId(signingKeyId))
            {
                return issuer;
            }

            // Unity tokens are bound to a particular set of issuers
            if (Array.IndexOf(validUnityIssuers, issuer) >= 0)
            {
                return issuer;
            }

            throw new SecurityTokenInvalidIssuerException($"The issuer '{issuer}' is not allowed");
        }

        /// <summary>
        /// Only a malformed token maps to UnknownFormat. Bad signatures, unknown keys and rejected
        /// issuers all become Invalid.
        /// </summary>
        private static TokenValidationResult ResultFromError(Exception exception)
        {
            if (exception is SecurityTokenMalformedException)
            {
                return TokenValidationResult.UnknownFormat;
            }

            return TokenValidationResult.Invalid;
        }

        /// <summary>
        /// Only the first occurrence at the very start is removed, and the comparison is
        /// case-sensitive.
        /// </summary>
        private static string RemoveTokenPrefix(string token)
        {
            if (token.StartsWith(PLASTIC_TOKEN_PREFIX, StringComparison.Ordinal))
            {
                return token.Substring(PLASTIC_TOKEN_PREFIX.Length);
            }
            return token;
        }

        /// <summary>
        /// The key ID set here is what every later classification by key ID reads back from the
        /// token's SigningKey.
        /// </summary>
        private static SecurityKey BuildSymmetricKey(byte[] keyBytes, string keyId)
        {
            SymmetricSecurityKey result = new SymmetricSecurityKey(keyBytes);
            result.KeyId = keyId;
            return result;
        }

        /// <summary>
        /// Named after the family of key that verified the token, as GetTokenType decides it.
        /// </summary>
        internal enum TokenType
        {
            Plastic,
            Web,
            Unity
        }
    }
}
