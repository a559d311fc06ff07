/*
 * Issues and uses local access tokens. Create stores a new token record for a caller with valid,
 * non-access-token credentials who passes the org's allow lists. Reveal turns a stored record into
 * a signed JWT for a caller with such credentials, and Renew does the same for an id recovered
 * from a JWT this provider issued. Each generated JWT carries the record id as its renewal value
 * and PROVIDER_NAME as its renewal provider, which is how the Renew checks recognise it and how
 * CheckUserCredentials refuses it. Every operation throws when its constructor's feature flag is
 * false.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;

using Codice.Client.BaseCommands;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;



namespace SecurityManager.Tokens
{
    public static class LocalAccessToken
    {
        /// <summary>
        /// Written as the renewal provider of every generated JWT; IsLocalAccessTokenProvider
        /// matches it ignoring case.
        /// </summary>
        public const string PROVIDER_NAME = "Local Access Token";

        public interface ICreate
        {
            AccessTokenInfo Create(uint orgId, SEID user, string description);
        }

        internal class Create : ICreate
        {
            internal Create(
                bool featureEnabled,
                IAccessTokenAllowListQuery accessTokenAllowListQuery,
                TimeSpan accessTokenLifespan,
                JwtAuth jwtAuth,
                User user)
            {
                mFeatureEnabled = featureEnabled;
                mAccessTokenAllowListQuery = accessTokenAllowListQuery;
                mAccessTokenLifespan = accessTokenLifespan;
                mJwtAuth = jwtAuth;
                mUser = user;
            }

            /// <summary>
            /// The allow lists are fetched from the query on each call. The feature check runs
            /// before any credential work, so a disabled feature reports ACCESS_TOKENS_NOT_ENABLED
            /// even when the credentials are bad.
            /// </summary>
            AccessTokenInfo ICreate.Create(uint orgId, SEID user, string description)
            {
                if (!mFeatureEnabled)
                    throw new CmException("ACCESS_TOKENS_NOT_ENABLED");

                // Returns false for a caller whose SEID is itself a token from this provider, or
                // for one outside the allow lists; invalid or expired credentials throw from
                // inside instead.
                if (!CheckCanUseAccessTokens(user,
                    mAccessTokenAllowListQuery.GetAllowedUsers(orgId),
                    mAccessTokenAllowListQuery.GetAllowedGroups(orgId),
                    mJwtAuth, mUser))
                    throw new CmSecurityException("SECURITY_CANT_CREATE_ACCESS_TOKEN");

                // Timeout.InfiniteTimeSpan is minus one millisecond, so adding it would give an
                // expiry in the past; it maps to DateTime.MaxValue instead. A one-day lifespan
                // expires one day after utcNow.
                DateTime utcNow = SystemDateTime.GetDateTime();
                DateTime utcExpirationDate = mAccessTokenLifespan.Equals(
                    Timeout.InfiniteTimeSpan)
                        ? DateTime.MaxValue
                        : utcNow.Add(mAccessTokenLifespan);

                AccessTokenInfo accessTokenInfo = new AccessTokenInfo();
                accessTokenInfo.Id = Guid.NewGuid();
                accessTokenInfo.Owner = user;
                accessTokenInfo.UtcTimeStamp = utcNow;
                accessTokenInfo.ExpirationUtcTimeStamp = utcExpirationDate;
                // MinValue stands until GenerateAccessToken records a real last-use time.
                accessTokenInfo.LastUseUtcTimeStamp = DateTime.MinValue;
                accessTokenInfo.Description = description;

                AccessTokenStoreFactory.Get().SaveAccessToken(
                    orgId, accessTokenInfo);

                return accessTokenInfo;
            }

            readonly bool mFeatureEnabled;
            readonly IAccessTokenAllowListQuery mAccessTokenAllowListQuery;
            readonly TimeSpan mAccessTokenLifespan;
            readonly JwtAuth mJwtAuth;
            readonly User mUser;
        }

        public interface IReveal
        {
            SEID Reveal(uint orgId, SEID user, Guid accessTokenId);
        }

        internal class Reveal : IReveal
        {
            internal Reveal(
                bool featureEnabled,
                JwtAuth jwtAuth)
            {
                mFeatureEnabled = featureEnabled;
                mJwtAuth = jwtAuth;
            }

            /// <summary>
            /// Unlike Renew, this requires credentials that pass CheckUserCredentials, so a JWT
            /// generated from an access token cannot reveal one.
            /// </summary>
            SEID IReveal.Reveal(uint orgId, SEID user, Guid accessTokenId)
            {
                if (!mFeatureEnabled)
                    throw new CmException("ACCESS_TOKENS_NOT_ENABLED");

                if (!CheckUserCredentials(user, mJwtAuth))
                    throw new CmSecurityException("SECURITY_CANT_REVEAL_ACCESS_TOKEN");

                return GenerateAccessToken(orgId, user, accessTokenId,
                    SystemDateTime.GetDateTime(), mJwtAuth);
            }

            readonly bool mFeatureEnabled;
            readonly JwtAuth mJwtAuth;
        }

        public interface IRenew
        {
            bool CanHandleUserPasswordRenewal(
                string user, string password, out Guid accessTokenId);

            bool CanHandleTokenRenewal(
                JwtAuth.Token validatedToken, out Guid accessTokenId);

            SEID Renew(uint orgId, SEID user, Guid accessTokenId);
        }

        public class Renew : IRenew
        {
            public Renew(bool featureEnabled, JwtAuth jwtAuth)
            {
                mFeatureEnabled = featureEnabled;
                mJwtAuth = jwtAuth;
            }

            /// <summary>
            /// A password that is not a JWT gives false and Guid.Empty; a JWT that cannot be
            /// trusted throws instead of returning false.
            /// </summary>
            bool IRenew.CanHandleUserPasswordRenewal(
                string user, string password, out Guid accessTokenId)
            {
                if (!mJwtAuth.IsToken(password))
                {
                    accessTokenId = Guid.Empty;
                    return false;
                }

                JwtAuth.Token jwtToken;
                TokenValidationResult validation = mJwtAuth.TryValidateUserToken(
                    user, password, out jwtToken);
                if (!JwtAuth.CanJwtPayloadBeTrusted(validation))
                    throw new CmInvalidCredentialsException();

                // CanHandleTokenRenewal is an explicit interface implementation, so it is reached
                // through the interface cast.
                return ((IRenew)this).CanHandleTokenRenewal(jwtToken, out accessTokenId);
            }

            /// <summary>
            /// Only tokens whose renewal provider matches PROVIDER_NAME are handled; their renewal
            /// value must parse as a Guid, the access token id, or the credentials are rejected.
            /// </summary>
            bool IRenew.CanHandleTokenRenewal(
                JwtAuth.Token validatedToken, out Guid accessTokenId)
            {
                if (!IsLocalAccessTokenProvider(validatedToken.RenewalProvider))
                {
                    accessTokenId = Guid.Empty;
                    return false;
                }

                if (!Guid.TryParse(validatedToken.Renewal, out accessTokenId))
                    throw new CmInvalidCredentialsException();

                return true;
            }

            /// <summary>
            /// No credential check here: the id comes from an already validated token, and
            /// GenerateAccessToken still requires the stored record to exist and not be expired.
            /// </summary>
            SEID IRenew.Renew(uint orgId, SEID user, Guid accessTokenId)
            {
                if (!mFeatureEnabled)
                    throw new CmException("ACCESS_TOKENS_NOT_ENABLED");

                return GenerateAccessToken(
                    orgId, user, accessTokenId, SystemDateTime.GetDateTime(),
                    mJwtAuth);
            }

            readonly bool mFeatureEnabled;
            readonly JwtAuth mJwtAuth;
        }

        public static bool IsLocalAccessTokenProvider(string providerName)
        {
            return string.Equals(providerName,
                PROVIDER_NAME,
                StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Credentials are checked first, so an invalid or expired token throws before the allow
        /// lists are looked at.
        /// </summary>
        static bool CheckCanUseAccessTokens(
            SEID seid,
            List<SEID> allowedUsers,
            List<SEID> allowedGroups,
            JwtAuth jwtAuth,
            User user)
        {
            return CheckUserCredentials(seid, jwtAuth)
                && CheckUserAllowed(seid, allowedUsers, allowedGroups, user);
        }

        /// <summary>
        /// With no JwtAuth this returns false. An untrusted payload throws
        /// CmInvalidCredentialsException, and an expired token throws CmTokenExpiredException with
        /// the SEID data. A valid token generated by this provider still returns false.
        /// </summary>
        static bool CheckUserCredentials(SEID user, JwtAuth jwtAuth)
        {
            if (jwtAuth == null)
                return false;

            JwtAuth.Token jwtToken;
            TokenValidationResult validation = jwtAuth.TryValidateSeid(
                user, out jwtToken);
            if (!JwtAuth.CanJwtPayloadBeTrusted(validation))
                throw new CmInvalidCredentialsException();
            if (validation == TokenValidationResult.Expired)
                throw new CmTokenExpiredException(user.Data);

            return jwtToken.RenewalProvider != PROVIDER_NAME;
        }

        /// <summary>
        /// A null list means no limit from that list. Both null admits everyone; allowedUsers [A]
        /// with allowedGroups null admits only A. Users match on SEID Data, groups on membership in
        /// the user's group set.
        /// </summary>
        static bool CheckUserAllowed(
            SEID seid,
            List<SEID> allowedUsers,
            List<SEID> allowedGroups,
            User user)
        {
            if (allowedUsers == null && allowedGroups == null)
                return true;

            if (allowedUsers != null && allowedUsers.Any(s => s.Data == seid.Data))
                return true;

            if (allowedGroups == null)
                return false;

            // Groups are loaded only when the user check has not already succeeded, and go into a
            // set so each allowed group costs one lookup.
            HashSet<SEID> seidGroups = new HashSet<SEID>(
                user.GetSeidGroups(seid));
            return allowedGroups.Any(s => seidGroups.Contains(s));
        }

        static SEID GenerateAccessToken(
            uint orgId,
            SEID user,
            Guid accessTokenId,
            DateTime utcNow,
            JwtAuth jwtAuth)
        {
            AccessTokenInfo accessTokenInfo =
                AccessTokenQueryFactory.Get().GetAccessToken(
                    orgId, user, accessTokenId);
            if (accessTokenInfo == null)
                throw new CmSecurityException(
                    "SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST",
                    accessTokenId);

            // Only a time strictly past the expiry fails; a call at exactly the expiry passes and
            // gets a zero-length JWT lifetime.
            if (utcNow > accessTokenInfo.ExpirationUtcTimeStamp)
                throw new CmSecurityException(
                    "SECURITY_ACCESS_TOKEN_EXPIRED",
                    accessTokenId);

            // The JWT never outlives the stored token: with a one-hour default and twenty minutes
            // left it gets twenty minutes, with a day left it gets one hour, and a MaxValue expiry
            // always gives the default.
            TimeSpan timeToExpireAccessToken =
                accessTokenInfo.ExpirationUtcTimeStamp - utcNow;
            TimeSpan tokenExpiration = jwtAuth.DefaultExpiration
                    < timeToExpireAccessToken
                        ? jwtAuth.DefaultExpiration
                        : timeToExpireAccessToken;

            SEID generatedToken = jwtAuth.CreateWithCustomExpiration(user.Data,
                accessTokenInfo.Id.ToString(), PROVIDER_NAME, utcNow,
                tokenExpiration, false);

            // Last use is updated only after a JWT is created, so a record that fails the checks
            // above keeps its previous last-use time.
            AccessTokenStoreFactory.Get().UpdateAccessTokenLastUseDate(
                orgId, accessTokenId, utcNow);

            return generatedToken;
        }
    }
}
