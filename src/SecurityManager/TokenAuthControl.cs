/*
 * Builds the token services from the configured keys and registers them with SecurityFactory. An
 * empty primary key turns token authentication off. In that case only the JWT validator is
 * registered, and it exists only if a web token key was given. Otherwise AuthTokenV4,
 * CreatePlasticToken, LdapTokensV1 and JwtAuth are all created from the primary key and the
 * expiration, and they are registered together with the validator.
 */
using System;

using static Codice.CM.Server.SystemRunner;
using Codice.LogWrapper;

using SecurityManager.Tokens;

namespace SecurityManager
{
    public class TokenAuthControl : ITokenAuthControl
    {
        public void Configure(
            string tokenPrivateKey,
            string secondaryTokenPrivateKey,
            string webTokenKey,
            string secondaryWebTokenKey,
            string[] revokedTokenPrivateKeys,
            TimeSpan tokenExpiration,
            JsonWebKeySetCache unityKeysCache,
            string[] validUnityIssuers)
        {
            bool bIsTokenAuthenticationDisabled = string.IsNullOrEmpty(tokenPrivateKey);
            // The validator also serves web tokens, so it is built unless both the primary and the
            // web key are empty. For example, an empty primary key with a web key still yields a
            // validator.
            JwtTokenValidator jwtTokenValidator = bIsTokenAuthenticationDisabled && string.IsNullOrEmpty(webTokenKey) ?
                null :
                JwtTokenValidator.Build(
                    tokenPrivateKey,
                    secondaryTokenPrivateKey,
                    webTokenKey,
                    secondaryWebTokenKey,
                    revokedTokenPrivateKeys,
                    unityKeysCache,
                    validUnityIssuers);

            if (bIsTokenAuthenticationDisabled)
            {
                mLog.Debug("TokenAuthControl: tokenPrivateKey is empty. Disabling token authentication.");
                // Only the validator slot gets a value here; every other token slot is registered
                // as null.
                SecurityFactory.SetTokenImplementations(null, jwtTokenValidator, null, null, null);
                return;
            }

            // All token kinds use the primary key. Only AuthTokenV4 also receives the
            // secondary key.
            AuthTokenV4 authTokenV4 = new AuthTokenV4(
                tokenPrivateKey,
                secondaryTokenPrivateKey,
                tokenExpiration);
            CreatePlasticToken plasticToken = new CreatePlasticToken(tokenPrivateKey, tokenExpiration);
            LdapTokensV1 ldapToken = new LdapTokensV1(tokenPrivateKey);

            mLog.DebugFormat("TokenAuthControl: token authentication enabled." +
                "Token expiration: {0}", tokenExpiration);

            // Argument order matters: plastic token, validator, AuthTokenV4, LDAP tokens, then the
            // JWT auth helper.
            SecurityFactory.SetTokenImplementations(
                plasticToken, jwtTokenValidator, authTokenV4, ldapToken,
                new JwtAuth(tokenPrivateKey, tokenExpiration));
        }

        static readonly ILog mLog = LogManager.GetLogger("TokenAuthControl");
    }
}
