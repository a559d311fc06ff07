/*
 * An in-memory SEID provider whose users and groups are registered by hand. One dictionary maps
 * each SEID to a list: a member's list holds the groups it joined, and a group's list holds its
 * members, so AddSEIDToGroup writes both directions. Queries filter the keys by substring, group
 * lookup walks the lists transitively, and a name is just the SEID data. Token logins work only
 * after ConfigureTokenSupport supplies all three token services; without them GetSEID matches the
 * user name among registered SEIDs. Get returns a shared, lazily created instance, and Clear
 * empties both the relations and the token services.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using System.Linq;
using SecurityManager.Tokens;
using static SecurityManager.Tokens.PersonalAccessToken;

namespace SecurityManager.Users
{
    public class ManualGroupProvider : ISEIDProvider
    {
        private static ManualGroupProvider mInstance;

        /// <summary>
        /// Created on first call and returned on every later call.
        /// </summary>
        public static ManualGroupProvider Get()
        {
            if (mInstance == null)
                mInstance = new ManualGroupProvider();
            return mInstance;
        }

        public void Clear()
        {
            // Resets the provider to its unconfigured state, so token paths fail until
            // ConfigureTokenSupport runs again.
            mRelations.Clear();
            mCreatePlasticToken = null;
            mJwtTokenValidator = null;
            mRenewPersonalAccessToken = null;
        }

        internal void ConfigureTokenSupport(
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            IRenew renewPersonalAccessToken)
        {
            mCreatePlasticToken = createPlasticToken;
            mJwtTokenValidator = jwtTokenValidator;
            mRenewPersonalAccessToken = renewPersonalAccessToken;
        }

        public void AddSEID(SEID member)
        {
            // Adds the SEID with an empty list; an existing entry is kept as it is.
            if (!mRelations.ContainsKey(member))
                mRelations.Add(member, new List<SEID>());
        }

        public void RemoveSEID(SEID member)
        {
            // Drops only this SEID's own entry; other lists that mention it keep their references.
            mRelations.Remove(member);
        }

        public void AddSEIDToGroup(SEID member, SEID group)
        {
            List<SEID> memberGroups;
            // Member side: creates the member's entry if missing, then records the group. Calling
            // twice appends the group twice, because the lists do not deduplicate.
            if (!mRelations.TryGetValue(member, out memberGroups))
            {
                memberGroups = new List<SEID>();
                mRelations.Add(member, memberGroups);
            }
            memberGroups.Add(group);

            List<SEID> groupElements;
            // Group side: the group's entry lists its members, and it is created on demand the
            // same way.
            if (!mRelations.TryGetValue(group, out groupElements))
            {
                groupElements = new List<SEID>();
                mRelations.Add(group, groupElements);
            }
            groupElements.Add(member);
        }

        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            return seid.Data;
        }

        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            List<SecurityMember> seids = new List<SecurityMember>();
            foreach (SEID seid in mRelations.Keys)
            {
                // IndexOf(string) is culture-sensitive and case-sensitive. An empty pattern
                // matches every SEID, and a null pattern throws.
                if (!seid.IsGroup && seid.Data.IndexOf(pattern) > -1)
                    seids.Add(new SecurityMember(seid.Data, false));
            }
            return seids.ToArray();
        }

        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            List<SecurityMember> seids = new List<SecurityMember>();
            foreach (SEID seid in mRelations.Keys)
            {
                if (seid.IsGroup && seid.Data.IndexOf(pattern) > -1)
                    seids.Add(new SecurityMember(seid.Data, true));
            }
            return seids.ToArray();
        }

        SecurityMember[] ISEIDProvider.GetGroupMembers(string name)
        {
            // Group names match ordinally and ignore case here, unlike the substring searches and
            // the exact match in GetSecurityMemberFromName.
            SEID group = mRelations.Keys.FirstOrDefault(s => s.IsGroup && s.Data.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (group == null)
                return new SecurityMember[] { };
            List<SEID> relations = mRelations[group];
            // Returns every SEID in the group's list, each keeping its own group flag.
            return relations?.Select(seid => new SecurityMember(seid.Data, seid.IsGroup)).ToArray() ??
                new SecurityMember[] { };
        }

        bool ISEIDProvider.IsKnownSeid(Codice.CM.Common.SEID seid)
        {
            return mRelations.ContainsKey(seid);
        }

        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            List<SecurityMember> seids = new List<SecurityMember>();
            foreach (SEID seid in mRelations.Keys)
            {
                if (seid.Data.IndexOf(pattern) > -1)
                    seids.Add(new SecurityMember(seid.Data, seid.IsGroup));
            }
            return seids.ToArray();
        }

        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            // Walks the lists depth-first from the given SEID with an explicit stack, collecting
            // each group SEID reachable through them. The list check keeps each group only once
            // and ends cycles.
            List<SEID> list = new List<SEID>();

            Stack stack = new Stack();
            stack.Push(seid);

            while (stack.Count > 0)
            {
                // The non-generic Stack stores objects, so each item is cast back to SEID.
                SEID current = stack.Pop() as SEID;

                List<SEID> innerRelations;
                if (mRelations.TryGetValue(current, out innerRelations))
                {
                    foreach (SEID relation in innerRelations)
                    {
                        if (relation.IsGroup && !list.Contains(relation))
                        {
                            list.Add(relation);
                            // Avoids pushing a group that is already waiting on the stack.
                            if (!stack.Contains(relation))
                                stack.Push(relation);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        void ISEIDProvider.ConfigureProvider(string parameters)
        {
        }

        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            // Builds a SEID from the name and flag without checking that it is registered.
            return new SEID(name, bIsGroup);
        }

        SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
        {
            foreach (SEID seid in mRelations.Keys)
            {
                // Exact, case-sensitive match on the SEID data; null when nothing matches.
                if (seid.Data.Equals(name))
                    return new SecurityMember(seid.Data, seid.IsGroup);
            }
            return null;
        }

        bool ISEIDProvider.TryAuthenticateFromToken(string token, out SEID seid)
        {
            // All three token services are required. Before ConfigureTokenSupport, or after Clear,
            // token login fails with a null SEID.
            if (mCreatePlasticToken == null || mJwtTokenValidator == null || mRenewPersonalAccessToken == null)
            {
                seid = null;
                return false;
            }

            // Succeeds only on an Ok result; every other result returns false.
            return AuthenticateFromToken.FromJwtToken(
                0, string.Empty, token,
                mJwtTokenValidator, mCreatePlasticToken, mRenewPersonalAccessToken, null, null,
                out seid) == TokenValidationResult.Ok;
        }

        TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            // With no validator, or no password on the SEID, the credentials are accepted as Ok.
            if (mJwtTokenValidator == null || string.IsNullOrEmpty(seid?.Password))
                return TokenValidationResult.Ok;

            return ValidateTokenCredentials.FromSeid(
                seid, mJwtTokenValidator, null, null, null);
        }

        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(
            string user, string password, out SEID seid)
        {
            if (mCreatePlasticToken == null || mJwtTokenValidator == null || mRenewPersonalAccessToken == null)
            {
                seid = null;
                return false;
            }

            return AuthenticateFromToken.FromUserAndJwtToken(
                0, string.Empty, user, password,
                mJwtTokenValidator, mCreatePlasticToken, mRenewPersonalAccessToken, null, null,
                out seid) == TokenValidationResult.Ok;
        }

        SEID ISEIDProvider.GetSEID(string user, string password, short clientBuildNumber)
        {
            // The token path runs only when a password is given and all three token services are
            // set.
            if (!string.IsNullOrEmpty(password) && mCreatePlasticToken != null &&
                mJwtTokenValidator != null && mRenewPersonalAccessToken != null)
            {
                TokenValidationResult validationResult = GetSeidFromToken.TryGet(
                    0,
                    user,
                    password,
                    mJwtTokenValidator,
                    null,
                    mCreatePlasticToken,
                    ResolveUserIdFromCallingUser,
                    null,
                    IsKnownUser,
                    mRenewPersonalAccessToken,
                    null,
                    null,
                    out SEID resultSeid);

                // UnknownFormat means the password is not a token, so it falls through. Any other
                // failure rejects the credentials.
                switch (validationResult)
                {
                    case TokenValidationResult.Ok:
                        return resultSeid;
                    case TokenValidationResult.UnknownFormat:
                        break;
                    default:
                        throw new CmInvalidCredentialsException();
                }
            }

            // Fallback: the user must match a registered SEID's data exactly; the match is by name
            // only.
            SEID seid = mRelations.Keys.FirstOrDefault(s => s.Data.Equals(user));
            if (seid == null)
                throw new CmInvalidCredentialsException();

            return seid;
        }

        SEID ISEIDProvider.GetSEIDForInternalCall(string name, TimeSpan expiration)
        {
            // With token creation configured, the SEID comes from CreatePlasticToken for the name,
            // with the given expiration counted from now. Otherwise it is a plain user SEID
            // holding only the name.
            if (mCreatePlasticToken != null)
            {
                return mCreatePlasticToken.CreateWithCustomExpiration(
                    name, null, null, DateTimeOffset.UtcNow, expiration, false, false);
            }

            return new SEID(name, false);
        }

        /// <summary>
        /// Nothing to reload, since the relations live only in memory.
        /// </summary>
        void ISEIDProvider.Refresh()
        {
        }

        /// <summary>
        /// Nothing to release when stopping.
        /// </summary>
        void ISEIDProvider.Stop()
        {
        }

        /// <summary>
        /// Passed to GetSeidFromToken as the user id resolver; returns the calling user unchanged.
        /// </summary>
        private static string ResolveUserIdFromCallingUser(string callingUser)
        {
            return callingUser;
        }

        /// <summary>
        /// Looks up a non-group SEID built from the id among the registered keys.
        /// </summary>
        bool IsKnownUser(string userId)
        {
            return mRelations.ContainsKey(new SEID(userId, false));
        }

        CreatePlasticToken mCreatePlasticToken;
        JwtTokenValidator mJwtTokenValidator;
        IRenew mRenewPersonalAccessToken;
        /// <summary>
        /// Each key maps to its groups if it is a member, or to its members if it is a group.
        /// </summary>
        private readonly Dictionary<SEID, List<SEID>> mRelations = new Dictionary<SEID, List<SEID>>();
    }
}
