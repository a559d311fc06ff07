/*
 * Builds signed tokens wrapped in a SEID from one base64 secret that the instance keeps for its
 * whole life. The constructor turns the secret into signing credentials and keeps the same bytes
 * as the key for protecting renewal secrets. Each public Create method chooses the claims and the
 * lifetime, then forwards to CreateSeidWithHmacToken. That method assembles the claim dictionary,
 * signs it through CreateHmacJwt.Create with an absolute expiry of utcNow plus the chosen span,
 * and can prefix the result with "TOKEN". The OIDC, OAuth and SAML variants cap the requested
 * lifetime at DefaultExpiration, and the SAML variant puts a second signed token, built from
 * session data, in the "atk" claim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.IdentityModel.Tokens;

using Codice.CM.Common;
using Codice.CM.Server;
using static Codice.CM.Server.Saml.SamlProvider;

namespace SecurityManager.Tokens
{
    /// <summary>
    /// All three fields are set once in the constructor, so every token from one instance is signed
    /// with the same credentials and capped against the same default.
    /// </summary>
    public class CreatePlasticToken
    {
        public TimeSpan DefaultExpiration { get { return mDefaultExpiration; } }

        public CreatePlasticToken(
            string secretKey,
            TimeSpan defaultExpiration)
        {
            // Convert.FromBase64String throws on null or on text that is not valid base64, so a
            // bad secret stops construction before any field is assigned.
            byte[] secretKeyBytes = Convert.FromBase64String(secretKey);
            // The same decoded bytes go to BuildKeylessCredentials for signing and are kept as the
            // key passed to ProtectRenewalSecret.Protect, so changing the secret changes both uses
            // together.
            mCredentials = CreateHmacJwt.BuildKeylessCredentials(secretKeyBytes);
            mRenewalEncryptionKey = secretKeyBytes;
            mDefaultExpiration = defaultExpiration;
        }

        /// <summary>
        /// The span is DefaultExpiration unchanged, and no provider access token is added; with a
        /// one-hour default and utcNow at 10:00, the token expiry handed to CreateHmacJwt.Create is
        /// 11:00.
        /// </summary>
        public SEID CreateWithDefaultExpiration(
            string user,
            string renewal,
            string provider,
            DateTimeOffset utcNow,
            bool includeTokenHeader = false,
            bool bEncryptRenewal = false)
        {
            return CreateSeidWithHmacToken(
                user, renewal, bEncryptRenewal, provider, null, utcNow,
                mDefaultExpiration, includeTokenHeader, mCredentials, mRenewalEncryptionKey);
        }

        /// <summary>
        /// Unlike the OIDC, OAuth and SAML variants, this one does not cap the span at
        /// DefaultExpiration, so a span longer than the default is used as given.
        /// </summary>
        public SEID CreateWithCustomExpiration(
            string user,
            string renewal,
            string provider,
            DateTimeOffset utcNow,
            TimeSpan expiration,
            bool includeTokenHeader = false,
            bool bEncryptRenewal = false)
        {
            return CreateSeidWithHmacToken(
                user, renewal, bEncryptRenewal, provider, null, utcNow,
                expiration, includeTokenHeader, mCredentials, mRenewalEncryptionKey);
        }

        public SEID CreateForOidc(
            string user,
            string renewal,
            string provider,
            string providerAccessToken,
            DateTimeOffset utcNow,
            TimeSpan oidcTokenExpiration,
            bool includeTokenHeader = false,
            bool bEncryptRenewal = false)
        {
            // Takes the shorter of the provider lifetime and the default: a 30-minute OIDC
            // lifetime against a 60-minute default gives 30 minutes, while 2 hours is cut to 60
            // minutes. The provider access token is stored in the "atk" claim.
            return CreateSeidWithHmacToken(user, renewal, bEncryptRenewal, provider, providerAccessToken,
                utcNow, oidcTokenExpiration < mDefaultExpiration ? oidcTokenExpiration : mDefaultExpiration, includeTokenHeader, mCredentials, mRenewalEncryptionKey);
        }

        public SEID CreateForSaml(
            string samlResponseIdAsString,
            string samlResponseUserId,
            DateTime samlSessionExpirationDateUtc,
            TimeSpan samlResponseExpiration)
        {
            // Convert.ToInt32 rounds TotalMinutes to the nearest integer, sending a midpoint to
            // the even neighbour, so 90.5 minutes is stored as 90; values past the Int32 range
            // throw OverflowException.
            var samlToken = new SamlToken(
                samlResponseIdAsString,
                samlSessionExpirationDateUtc,
                Convert.ToInt32(samlResponseExpiration.TotalMinutes));

            // The subject is the SAML user id, there is no renewal and no provider, and the nested
            // session token fills the "atk" slot. The clock comes from SystemDateTime instead of a
            // caller-supplied utcNow, and the lifetime is the shorter of samlResponseExpiration
            // and the default.
            return CreateSeidWithHmacToken(
                samlResponseUserId,
                null,
                false, // do not encrypt renewal. Only our own tokens (when acting as oidc server) bears the encrypted renewal
                null,
                CreateNestedSamlToken(samlToken, mCredentials),
                SystemDateTime.GetDateTime(),
                samlResponseExpiration < mDefaultExpiration ? samlResponseExpiration : mDefaultExpiration,
                false,
                mCredentials,
                mRenewalEncryptionKey);
        }

        public SEID CreateForOauth(
            string user,
            string renewal,
            string provider,
            DateTimeOffset utcNow,
            TimeSpan oauthTokenExpiration,
            bool includeTokenHeader = false,
            bool bEncryptRenewal = false)
        {
            // Applies the same cap as CreateForOidc but never adds an "atk" claim.
            return CreateSeidWithHmacToken(user, renewal, bEncryptRenewal, provider, null,
                utcNow, oauthTokenExpiration < mDefaultExpiration ? oauthTokenExpiration : mDefaultExpiration, includeTokenHeader, mCredentials, mRenewalEncryptionKey);
        }

        //user: username (jsonwebtoken "sub")
        //renewal: the secret used to generate a new token if this one expires (jsontwebtoken "rnw", or "rnwe" when encrypted)
        //provider: informs the provider (email/google/...) that was used to log in the user (jsonwebtoken "prv")
        //utcNow: the current utc time
        //expiration: the time between now and the expiration date
        static SEID CreateSeidWithHmacToken(
            string user,
            string renewal,
            bool bEncryptRenewal,
            string provider,
            string providerAccessToken,
            DateTimeOffset utcNow,
            TimeSpan expiration,
            bool includeTokenHeader,
            SigningCredentials credentials,
            byte[] renewalEncryptionKey)
        {
            // "sub" is always added, even when user is null. The other claims depend only on their
            // input being non-null, so an empty string still produces a claim.
            Dictionary<string,object> claims= new Dictionary<string,object>{
                { "sub", user }
            };

            if (renewal != null)
            {
                AddRenewalClaim(claims, renewal, bEncryptRenewal, renewalEncryptionKey);
            }

            if (provider != null)
                claims.Add("prv", provider);

            if (providerAccessToken != null)
                claims.Add("atk", providerAccessToken);

            // The expiry is absolute: a utcNow of 10:00 with a 45-minute span gives 10:45.
            string token = CreateHmacJwt.Create(claims, credentials, utcNow + expiration);

            // The prefix is added after signing, so the SEID carries "TOKEN" followed by the
            // signed string.
            if (includeTokenHeader)
                token = "TOKEN" + token;

            return new SEID(user, false, token);
        }

        static void AddRenewalClaim(
            Dictionary<string, object> claims,
            string renewal,
            bool bEncryptRenewal,
            byte[] renewalEncryptionKey)
        {
            // Exactly one of "rnwe" or "rnw" is written; the encrypted form replaces the plain one
            // instead of sitting beside it.
            if (bEncryptRenewal)
            {
                claims.Add("rnwe", ProtectRenewalSecret.Protect(renewal, renewalEncryptionKey));
                return;
            }

            claims.Add("rnw", renewal);
        }

        static string CreateNestedSamlToken(SamlToken samlToken, SigningCredentials credentials)
        {
            // Note: This token is not compliant with JWT standards.
            // A compliant token would use a Subject ("sub") claim and would store
            // the userId instead of a nested jwt.
            // The nested token can be safely validated with CanPayloadBeTrusted(JwtResult validationResult)
            // when this method is used.
            var claims = new Dictionary<string, object>
            {
                { "sessionId", samlToken.SessionId },
                { "sessionExpirationDateUtcTicks", samlToken.SessionExpirationDateUtcTicks },
                { "tokenDurationInMinutes", samlToken.TokenDurationInMinutes },
                {
                    "tokenCreationDateUtc",
                    samlToken.TokenCreationDateUtc.ToString("o", CultureInfo.InvariantCulture)
                }
            };

            // The nested token expires at the SAML session expiration, not at the outer token's
            // expiry, so it can outlive the outer token it is embedded in.
            return CreateHmacJwt.Create(claims, credentials, samlToken.SessionExpirationDateUtc);
        }

        readonly SigningCredentials mCredentials;
        /// <summary>
        /// These are the same decoded secret bytes that were given to BuildKeylessCredentials.
        /// </summary>
        readonly byte[] mRenewalEncryptionKey;
        /// <summary>
        /// This is the upper bound used by the OIDC, OAuth and SAML creators;
        /// CreateWithCustomExpiration ignores it.
        /// </summary>
        readonly TimeSpan mDefaultExpiration;
    }
}
