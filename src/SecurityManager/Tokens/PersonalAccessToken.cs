/*
 * Manages personal access tokens: creating a stored AccessTokenInfo record, revealing or renewing
 * one as a freshly signed plastic token, and keeping a per-organization list of SEIDs allowed to
 * create them. Creation first checks that the caller's password is a trusted TokenType.Plastic
 * token for the same user. It then checks that the user, or one of the user's groups, is in the
 * allow list, unless that list holds only EVERYBODY_SEID. Reveal and renew both go through
 * GenerateAccessToken, which caps the new token's lifetime at the stored expiry and records the
 * use. Allow-list reads and changes for an organization run under one shared per-organization
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using SecurityManager;
using Microsoft.IdentityModel.JsonWebTokens;

namespace SecurityManager.Tokens
{
    public static class PersonalAccessToken
    {
        /// <summary>
        /// Written as the "prv" claim of tokens made by GenerateAccessToken.
        /// JwtTokenValidator.IsApiToken and CheckUserCredentials read it back.
        /// </summary>
        public const string PROVIDER_NAME = "Local Access Token";

        public static bool IsPersonalAccessTokenProvider(string providerName)
        {
            return string.Equals(providerName, PROVIDER_NAME, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The interfaces are implemented explicitly by the nested classes, so their methods can be
        /// called only through the interface type.
        /// </summary>
        public interface ICreate
        {
            AccessTokenInfo Create(uint orgId, SEID user, string description, TimeSpan? lifetime);
        }

        public interface IRenew
        {
            bool CanHandleTokenRenewal(string renewalProvider, string renewal, out Guid accessTokenId);
            SEID Renew(uint orgId, SEID user, Guid accessTokenId);
        }

        public interface IReveal
        {
            SEID Reveal(uint orgId, SEID user, Guid accessTokenId);
        }

        public interface IAllowList
        {
            void AddAllowedSeids(uint orgId, List<SEID> seids);
            void RemoveAllowedSeids(uint orgId, List<SEID> seids);
            List<SEID> GetAllowedSeids(uint orgId);
        }

        /// <summary>
        /// Needs a non-null JwtTokenValidator for creation to succeed, because CheckUserCredentials
        /// returns false without one.
        /// </summary>
        internal class Create : ICreate
        {
            private readonly TimeSpan mAccessTokenLifespan;
            private readonly JwtTokenValidator mJwtTokenValidator;
            private readonly User mUser;

            internal Create(TimeSpan accessTokenLifespan, JwtTokenValidator jwtTokenValidator, User user)
            {
                mAccessTokenLifespan = accessTokenLifespan;
                mJwtTokenValidator = jwtTokenValidator;
                mUser = user;
            }

            /// <summary>
            /// The credential check throws its own exceptions for bad, foreign or expired tokens. A
            /// false result here means either that the caller's token itself came from an access
            /// token, or that the user is not on the allow list.
            /// </summary>
            AccessTokenInfo ICreate.Create(uint orgId, SEID user, string description, TimeSpan? lifetime)
            {
                if (!CheckCanUseAccessTokens(orgId, user, AccessTokenAllowlistQueryFactory.Get(), mJwtTokenValidator, mUser))
                {
                    throw new CmSecurityException("SECURITY_CANT_CREATE_ACCESS_TOKEN");
                }

                var utcNow = SystemDateTime.GetDateTime();
                // LastUseUtcTimeStamp stays DateTime.MinValue until GenerateAccessToken records a
                // use.
                var accessToken = new AccessTokenInfo
                {
                    Id = Guid.NewGuid(),
                    Owner = user,
                    UtcTimeStamp = utcNow,
                    ExpirationUtcTimeStamp = GetExpirationDate(utcNow, lifetime, mAccessTokenLifespan),
                    LastUseUtcTimeStamp = DateTime.MinValue,
                    Description = description
                };

                AccessTokenStoreFactory.Get().SaveAccessToken(orgId, accessToken);

                return accessToken;
            }

            /// <summary>
            /// With a 90-day maximum, null gives 90 days, 30 days gives creation time plus 30 days,
            /// and 120 days or an infinite request throws. With an infinite maximum, any request is
            /// accepted, and null or infinite gives DateTime.MaxValue.
            /// </summary>
            private static DateTime GetExpirationDate(DateTime utcCreationDate, TimeSpan? requestedLifetime, TimeSpan maxLifetime)
            {
                var timeSpan = requestedLifetime ?? maxLifetime;
                var noExpiration = timeSpan.Equals(Timeout.InfiniteTimeSpan);
                var maximumNoExpiration = maxLifetime.Equals(Timeout.InfiniteTimeSpan);

                // TimeSpan.Equals handles Timeout.InfiniteTimeSpan, so comparing it does not make sense.
                if (!maximumNoExpiration)
                {
                    if (noExpiration || timeSpan > maxLifetime)
                    {
                        throw new CmException("ACCESS_TOKEN_LIFETIME_EXCEEDS_MAXIMUM", timeSpan, maxLifetime);
                    }
                }

                return !noExpiration
                    ? utcCreationDate.Add(timeSpan)
                    : DateTime.MaxValue;
            }
        }

        internal class Reveal : IReveal
        {
            private readonly JwtTokenValidator mJwtTokenValidator;
            private readonly CreatePlasticToken mCreatePlasticToken;

            internal Reveal(JwtTokenValidator jwtTokenValidator, CreatePlasticToken createPlasticToken)
            {
                mJwtTokenValidator = jwtTokenValidator;
                mCreatePlasticToken = createPlasticToken;
            }

            /// <summary>
            /// Refuses the request when the caller's own token was issued from an access token, and
            /// lets credential exceptions through. The token is then rebuilt from the stored record
            /// as it stands now.
            /// </summary>
            SEID IReveal.Reveal(uint orgId, SEID user, Guid accessTokenId)
            {
                if (!CheckUserCredentials(user, mJwtTokenValidator))
                {
                    throw new CmSecurityException("SECURITY_CANT_REVEAL_ACCESS_TOKEN");
                }

                return GenerateAccessToken(orgId, user, accessTokenId, SystemDateTime.GetDateTime(), mCreatePlasticToken);
            }
        }

        public class Renew : IRenew
        {
            private readonly CreatePlasticToken mCreatePlasticToken;

            public Renew(CreatePlasticToken createPlasticToken)
            {
                mCreatePlasticToken = createPlasticToken;
            }

            /// <summary>
            /// Returns false only for other providers, so their handlers can try. A
            /// personal-access-token renewal that is not a GUID throws instead, and a valid one is
            /// the access token ID.
            /// </summary>
            bool IRenew.CanHandleTokenRenewal(string renewalProvider, string renewal, out Guid accessTokenId)
            {
                if (!IsPersonalAccessTokenProvider(renewalProvider))
                {
                    accessTokenId = Guid.Empty;
                    return false;
                }

                if (Guid.TryParse(renewal, out accessTokenId))
                {
                    return true;
                }

                throw new CmInvalidCredentialsException();
            }

            /// <summary>
            /// No credential check is done here. The stored record and its expiry alone decide the
            /// result.
            /// </summary>
            SEID IRenew.Renew(uint orgId, SEID user, Guid accessTokenId)
            {
                return GenerateAccessToken(orgId, user, accessTokenId, SystemDateTime.GetDateTime(), mCreatePlasticToken);
            }
        }

        public class AllowList : IAllowList
        {
            void IAllowList.AddAllowedSeids(uint orgId, List<SEID> seids)
            {
                IAccessTokenAllowListQuery query = AccessTokenAllowlistQueryFactory.Get();
                IAccessTokenAllowListStore store = AccessTokenAllowlistStoreFactory.Get();

                // Held across the read and the write so that two concurrent changes to one
                // organization cannot both build on the same stale list.
                mLockPerOrganization.Acquire(orgId);

                try
                {
                    List<SEID> currentlyAllowed = query.GetAllowedSeids(orgId);
                    // A list holding only EVERYBODY already allows everyone, so adding anything to
                    // it is refused.
                    if (currentlyAllowed.Count == 1 && currentlyAllowed[0].Equals(SEIDConsts.EVERYBODY_SEID))
                    {
                        throw new CmException("ACCESS_TOKENS_ALLOWED_FOR_ALL_USERS");
                    }

                    HashSet<SEID> allowListDiff = new HashSet<SEID>(seids);

                    // EVERYBODY replaces the whole list. Other SEIDs sent in the same request are
                    // dropped.
                    if (allowListDiff.Contains(SEIDConsts.EVERYBODY_SEID))
                    {
                        if (currentlyAllowed.Count > 0)
                        {
                            store.RemoveAllAllowedSeids(orgId);
                        }
                        store.AddAllowedSeids(orgId, new HashSet<SEID> { SEIDConsts.EVERYBODY_SEID });
                    }
                    else
                    {
                        // Only SEIDs not already present are stored. For example, with {A} stored
                        // and {A, B} requested, only B is added. Duplicates within the request
                        // collapse in the set.
                        allowListDiff.ExceptWith(currentlyAllowed);
                        store.AddAllowedSeids(orgId, allowListDiff);
                    }
                }
                finally
                {
                    mLockPerOrganization.Release(orgId);
                }
            }

            void IAllowList.RemoveAllowedSeids(uint orgId, List<SEID> seids)
            {
                IAccessTokenAllowListQuery query = AccessTokenAllowlistQueryFactory.Get();
                IAccessTokenAllowListStore store = AccessTokenAllowlistStoreFactory.Get();

                mLockPerOrganization.Acquire(orgId);

                try
                {
                    HashSet<SEID> currentlyAllowed = new HashSet<SEID>(query.GetAllowedSeids(orgId));
                    HashSet<SEID> allowListDiff = new HashSet<SEID>(seids);
                    // Either all of the requested SEIDs are removed or none are. One SEID that is
                    // not present fails the whole request, while an empty request passes and
                    // removes nothing.
                    if (!currentlyAllowed.IsSupersetOf(allowListDiff))
                    {
                        throw new CmException("ACCESS_TOKENS_SEID_NOT_PRESENT_IN_ALLOWLIST");
                    }

                    store.RemoveAllowedSeids(orgId, allowListDiff);
                }
                finally
                {
                    mLockPerOrganization.Release(orgId);
                }
            }

            List<SEID> IAllowList.GetAllowedSeids(uint orgId)
            {
                IAccessTokenAllowListQuery query = AccessTokenAllowlistQueryFactory.Get();

                // Takes the same lock as the changes, so a read never sees a list halfway through
                // being replaced.
                mLockPerOrganization.Acquire(orgId);

                try
                {
                    return query.GetAllowedSeids(orgId);
                }
                finally
                {
                    mLockPerOrganization.Release(orgId);
                }
            }

            /// <summary>
            /// Static, so every AllowList instance shares the same lock for a given organization.
            /// </summary>
            private static readonly ILockPerOrganization mLockPerOrganization = LockPerOrganization.Build("accesstokenallowlist");
        }

        private static bool CheckCanUseAccessTokens(uint orgId, SEID seid, IAccessTokenAllowListQuery allowListQuery, JwtTokenValidator jwtTokenValidator, User user)
        {
            // The allow list is queried only after the credentials pass.
            return CheckUserCredentials(seid, jwtTokenValidator)
                && CheckUserAllowed(orgId, seid, allowListQuery, user);
        }

        /// <summary>
        /// Throws CmInvalidCredentialsException for a token that did not verify, one that is not
        /// TokenType.Plastic, or one whose subject is a different user. Throws
        /// CmTokenExpiredException for an expired token of the right user, which includes
        /// revoked-key API tokens. Returns false when the token's "prv" claim is exactly
        /// PROVIDER_NAME.
        /// </summary>
        private static bool CheckUserCredentials(SEID user, JwtTokenValidator jwtTokenValidator)
        {
            if (jwtTokenValidator == null)
            {
                // Prevent empty or personal passwords from validating against all users
                return false;
            }

            TokenValidationResult result = jwtTokenValidator.Validate(user.Password, out JsonWebToken jwt);
            if (!JwtTokenValidator.CanPayloadBeTrusted(result) || jwt == null)
            {
                throw new CmInvalidCredentialsException();
            }

            // We only support Plastic tokens as api tokens. Having credentials for anything else (web/sso, unity) is not valid in this case.
            if (JwtTokenValidator.GetTokenType(jwt) != JwtTokenValidator.TokenType.Plastic)
            {
                throw new CmInvalidCredentialsException();
            }

            // Checked before expiry, so an expired token that belongs to someone else is reported
            // as invalid credentials rather than as expired.
            if (!string.Equals(jwt.Subject, user.Data, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new CmInvalidCredentialsException();
            }

            if (result == TokenValidationResult.Expired)
            {
                throw new CmTokenExpiredException(user.Data);
            }

            return JwtTokenValidator.GetClaimString(jwt, "prv") != PROVIDER_NAME;
        }

        /// <summary>
        /// An empty list allows nobody. Direct matches on user SEIDs are tried before group
        /// membership is fetched from User, and that fetch happens only when there is no direct
        /// match.
        /// </summary>
        private static bool CheckUserAllowed(uint orgId, SEID seid, IAccessTokenAllowListQuery allowListQuery, User user)
        {
            var allowedSeids = allowListQuery.GetAllowedSeids(orgId);
            if (allowedSeids.Count == 1 && allowedSeids[0].Equals(SEIDConsts.EVERYBODY_SEID))
            {
                return true;
            }

            if (allowedSeids.Where(s => !s.IsGroup).Any(u => u.Equals(seid)))
            {
                return true;
            }

            var seidGroups = new HashSet<SEID>(user.GetSeidGroups(seid));
            return allowedSeids.Where(s => s.IsGroup)
                .Any(s => seidGroups.Contains(s));
        }

        /// <summary>
        /// The record is looked up by organization, owner and ID, so an ID owned by another user
        /// counts as not existing. A record expiring exactly at utcNow is still accepted.
        /// </summary>
        private static SEID GenerateAccessToken(uint orgId, SEID user, Guid accessTokenId, DateTime utcNow, CreatePlasticToken createPlasticToken)
        {
            AccessTokenInfo accessTokenInfo = AccessTokenQueryFactory.Get().GetAccessToken(orgId, user, accessTokenId);
            if (accessTokenInfo == null)
            {
                throw new CmSecurityException("SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST", accessTokenId);
            }

            if (utcNow > accessTokenInfo.ExpirationUtcTimeStamp)
            {
                throw new CmSecurityException("SECURITY_ACCESS_TOKEN_EXPIRED", accessTokenId);
            }

            TimeSpan plasticTokenExpiration = accessTokenInfo.ExpirationUtcTimeStamp - utcNow;
            // The new token lasts for the shorter of the default and the time left. For example, 2
            // hours left against a 1-day default gives 2 hours, and a record expiring at
            // DateTime.MaxValue gets the default.
            TimeSpan actualPlasticTokenExpiration = (createPlasticToken.DefaultExpiration < plasticTokenExpiration)
                ? createPlasticToken.DefaultExpiration
                : plasticTokenExpiration;

            SEID result = createPlasticToken.CreateWithCustomExpiration(
                user.Data,
                accessTokenInfo.Id.ToString(),
                PROVIDER_NAME,
                utcNow,
                actualPlasticTokenExpiration,
                false,
                false);
            // Recorded only after the token has been created, so a failed creation leaves the
            // last-use date unchanged.
            AccessTokenStoreFactory.Get().UpdateAccessTokenLastUseDate(orgId, accessTokenId, utcNow);

            return result;
        }
    }
}
