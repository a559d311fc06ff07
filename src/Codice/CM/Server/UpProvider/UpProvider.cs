/*
 * Serves users and groups from two files to the server's security layer: user names and stored
 * passwords come from the users file through UserPasswordCache, and group definitions come from
 * the groups file through UpGroupList. Most user lookups first reload the users cache when the
 * file's stamp has changed, while groups are read once on first query and replaced only by
 * Refresh. Authentication tries the token path first, through the JWT validator and the token
 * creation and renewal objects handed to BuildAsMainProvider. It falls back to comparing stored
 * passwords only when the token code answers UnknownFormat. A member's groups are expanded
 * transitively by walking parent groups with a stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Codice.Utils;
using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.Client.Common;
using SecurityManager.Tokens;
using static SecurityManager.Tokens.PersonalAccessToken;

namespace Codice.CM.Server.UpProvider
{
    public class UpProvider : ISEIDProvider
    {
        public const string PROVIDER_NAME = "UP";
        /// <summary>
        /// When true, asking for a user's groups throws if the user is not in the users file; only
        /// BuildAsMainProvider sets it.
        /// </summary>
        readonly bool mbIsRequiringExistingUserNames;
        readonly string mGroupsFile;
        readonly string mUsersFile;
        readonly CreatePlasticToken mCreatePlasticToken;
        readonly JwtTokenValidator mJwtTokenValidator;
        readonly IRenew mRenewPersonalAccessToken;

        /// <summary>
        /// This is the only builder that supplies the token objects, which GetSEIDForInternalCall,
        /// GetSEID and the token branch of TryAuthenticateFromUserAndPassword use.
        /// </summary>
        public static UpProvider BuildAsMainProvider(
            JwtTokenValidator jwtTokenValidator,
            CreatePlasticToken createPlasticToken,
            IRenew renewPersonalAccessToken)
        {
            return new UpProvider(
                ProviderConfiguration.GetUsersFile(), ProviderConfiguration.GetGroupsFile(), true, jwtTokenValidator, createPlasticToken, renewPersonalAccessToken);
        }

        public static UpProvider BuildAsAdditionalProvider()
        {
            return new UpProvider(
                ProviderConfiguration.GetUsersFile(), ProviderConfiguration.GetGroupsFile(), false, null, null, null);
        }

        /// <summary>
        /// No users file is passed; only the groups file is set.
        /// </summary>
        public static UpProvider BuildAsAdditionalProviderForTesting(string groupsFile)
        {
            return new UpProvider(
                null, groupsFile, false, null, null, null);
        }

        /// <summary>
        /// The user cache starts empty and is filled by ReloadIfUpdated. The group list is read
        /// from its file on the first group query.
        /// </summary>
        readonly UserPasswordCache mUserPasswordCache = new UserPasswordCache();
        readonly UpGroupList mGroupList = new UpGroupList();

        UpProvider(
            string usersFile,
            string groupsFile,
            bool bIsRequiringExistingUserNames,
            JwtTokenValidator jwtTokenValidator,
            CreatePlasticToken createPlasticToken,
            IRenew renewPersonalAccessToken)
        {
            mUsersFile = usersFile;
            mGroupsFile = groupsFile;

            mbIsRequiringExistingUserNames = bIsRequiringExistingUserNames;

            mCreatePlasticToken = createPlasticToken;
            mJwtTokenValidator = jwtTokenValidator;
            mRenewPersonalAccessToken = renewPersonalAccessToken;
        }

        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            // Reloading before listing means edits to the users file are seen without an explicit
            // Refresh.
            mUserPasswordCache.ReloadIfUpdated(mUsersFile);

            IList names = mUserPasswordCache.GetUsers(pattern);

            SecurityMember[] res = new SecurityMember[names.Count];
            int i = 0;
            foreach (string user in names)
                res[i++] = new SecurityMember(user, false);

            return res;
        }

        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            List<string> groupsList = mGroupList.GetGroups(pattern, mGroupsFile);

            SecurityMember[] res = new SecurityMember[groupsList.Count];
            int i = 0;
            foreach (string user in groupsList)
                res[i++] = new SecurityMember(user, true);

            return res;
        }

        SecurityMember[] ISEIDProvider.GetGroupMembers(string name)
        {
            mGroupList.GetGroupMembers(name, mGroupsFile,
                out List<string> groupUsers, out List<string> groupGroups);

            // Direct members only, users first and then nested groups; nested groups are not
            // expanded.
            List<SecurityMember> members = new List<SecurityMember>(groupUsers.Count + groupGroups.Count);
            members.AddRange(groupUsers.Select(n => new SecurityMember(n, false)));
            members.AddRange(groupGroups.Select(n => new SecurityMember(n, true)));

            return members.ToArray();
        }

        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            // Users come before groups, so a name that is both a user and a group and matches the
            // pattern appears twice.
            List<SecurityMember> list = new List<SecurityMember>(((ISEIDProvider)this).GetUsers(pattern));
            list.AddRange(((ISEIDProvider)this).GetGroups(pattern));
            return list.ToArray();
        }

        SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
        {
            mUserPasswordCache.ReloadIfUpdated(mUsersFile);

            // User names win: if a user and a group share a name, the non-group member is
            // returned.
            if (mUserPasswordCache.ContainsUser(name))
                return new SecurityMember(name, false);

            if (mGroupList.GroupExists(name, mGroupsFile))
                return new SecurityMember(name, true);

            return null;
        }

        bool ISEIDProvider.IsKnownSeid(SEID seid)
        {
            if (seid == null)
                return false;

            // This is an existence check only; bFillPassword is false, so no password is attached.
            return GetSEIDFromName(seid.Data, seid.IsGroup, false) != null;
        }

        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            if (seid == null)
                return null;

            // TickCount gives the elapsed milliseconds for the debug log on both return paths.
            int iCalcGroupsTimeStart = Environment.TickCount;

            List<string> groups = GetMemberGroups(seid.Data, seid.IsGroup);
            // No direct groups returns null rather than an empty array.
            if (groups == null || groups.Count == 0)
            {
                mLog.DebugFormat("UP groups for '{0}' calculated in {1} ms",
                    seid.Data, Environment.TickCount - iCalcGroupsTimeStart);
                return null;
            }

            List<string> allgroups = new List<string>(groups);

            // Depth-first closure over parent groups, where each newly found group is pushed once
            // so its own parents are visited. Example: if user u is in g1, g1 is in g2 and g2 is
            // in g3, the direct list is [g1], popping g1 adds g2, and popping g2 adds g3, giving
            // [g1, g2, g3]. The allgroups.Contains check stops cycles such as g1 in g2 and g2 in
            // g1.
            Stack stack = new Stack(allgroups);
            while (stack.Count > 0)
            {
                string group = stack.Pop() as string;
                // bIsGroup is true here, so the existing-user check in GetMemberGroups does not
                // apply.
                IList newgroups = GetMemberGroups(group, true);
                foreach (string newgroup in newgroups)
                {
                    if (!allgroups.Contains(newgroup))
                    {
                        allgroups.Add(newgroup);
                        if (!stack.Contains(newgroup))
                            stack.Push(newgroup);
                    }
                }
            }

            // Build up result
            SEID[] res = new SEID[allgroups.Count];
            int index = 0;
            foreach (string group in allgroups)
                res[index++] = new SEID(group, true);

            mLog.DebugFormat("UP groups for '{0}' calculated in {1} ms",
                seid.Data, Environment.TickCount - iCalcGroupsTimeStart);

            return res;
        }

        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            return GetSEIDFromName(name, bIsGroup, false);
        }

        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            return seid == null ? null : seid.Data;
        }

        void ISEIDProvider.ConfigureProvider(string parameters)
        {
        }

        bool ISEIDProvider.TryAuthenticateFromToken(string token, out SEID seid)
        {
            // Succeeds only on Ok; seid is whatever FromJwtToken wrote to its out parameter.
            TokenValidationResult result = AuthenticateFromToken.FromJwtToken(0, string.Empty, token,
                mJwtTokenValidator, mCreatePlasticToken, mRenewPersonalAccessToken, null, IsValidRenewalProvider, out seid);

            return result == TokenValidationResult.Ok;
        }

        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(string user, string password, out SEID seid)
        {
            // Null or empty passwords are refused before any lookup.
            if (string.IsNullOrEmpty(password))
            {
                seid = null;
                return false;
            }

            // The token check runs only when both token objects are present. A password that
            // parses as a token either succeeds or fails here; only UnknownFormat falls through to
            // the users-file comparison.
            if (mJwtTokenValidator != null && mCreatePlasticToken != null)
            {
                TokenValidationResult result = AuthenticateFromToken.FromUserAndToken(
                    0, string.Empty, user, password, mJwtTokenValidator, null,
                    mCreatePlasticToken, mRenewPersonalAccessToken, null, IsValidRenewalProvider, out seid);

                if (result == TokenValidationResult.Ok)
                    return true;

                if (result != TokenValidationResult.UnknownFormat)
                {
                    seid = null;
                    return false;
                }
            }

            // bFillPassword is true, so the stored password value is returned in seid.Password.
            seid = GetSEIDFromName(user, false, true);
            if (seid == null)
                return false;

            mUserPasswordCache.ReloadIfUpdated(mUsersFile);
            // The supplied password goes through GetEncryptedPassword before it is compared with
            // the stored value.
            if (seid.Password.Equals(GetEncryptedPassword(password)))
                return true;

            seid = null;
            return false;
        }

        TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            // Tokens are validated first, and any result other than UnknownFormat is final.
            TokenValidationResult credentialsResult = ValidateTokenCredentials
                .FromSeid(seid, mJwtTokenValidator, null, null, IsValidRenewalProvider);
            if (credentialsResult != TokenValidationResult.UnknownFormat)
            {
                return credentialsResult;
            }

            SEID storedSeid = GetSEIDFromName(seid.Data, false, true);
            if (storedSeid == null)
                return TokenValidationResult.Invalid;

            mUserPasswordCache.ReloadIfUpdated(mUsersFile);
            // Here seid.Password is compared as is, without GetEncryptedPassword, so it must
            // already equal the stored form.
            if (!storedSeid.Password.Equals(seid.Password))
                return TokenValidationResult.Invalid;

            return TokenValidationResult.Ok;
        }

        void ISEIDProvider.Refresh()
        {
            // The forced reload ignores the file stamp; the group reload also clears the
            // nested-group cache.
            mUserPasswordCache.ReloadForced(mUsersFile);
            mGroupList.Reload(mGroupsFile);
        }

        SEID ISEIDProvider.GetSEIDForInternalCall(string name, TimeSpan expiration)
        {
            // Issues a token for name with the given lifetime and no password or provider name. It
            // uses mCreatePlasticToken, which only BuildAsMainProvider sets.
            return mCreatePlasticToken.CreateWithCustomExpiration(
                name, null, null, DateTimeOffset.UtcNow, expiration, false, false);
        }

        void ISEIDProvider.Stop()
        {
        }

        SEID ISEIDProvider.GetSEID(string user, string password, short clientBuildNumber)
        {
            // The password may carry a token. The user-id resolver, the user check and RenewToken
            // are passed in as callbacks.
            TokenValidationResult tokenResult = GetSeidFromToken.TryGet(
                0, user, password, mJwtTokenValidator, null, mCreatePlasticToken,
                ResolveUserIdFromCallingUser, null, ValidateUserId, mRenewPersonalAccessToken,
                RenewToken, null, out SEID tokenSeid);

            if (tokenResult == TokenValidationResult.Ok)
            {
                return tokenSeid;
            }

            if (tokenResult != TokenValidationResult.UnknownFormat)
            {
                throw new CmInvalidCredentialsException();
            }

            SEID storedSeid = GetSEIDFromName(user, false, true);
            if (storedSeid == null)
            {
                throw new CmException("UP_INVALID_CREDENTIALS");
            }

            // Unlike TryAuthenticateFromUserAndPassword, the password is not ciphered first; it
            // must equal the stored value exactly.
            if (!storedSeid.Password.Equals(password))
            {
                throw new CmException("UP_INVALID_CREDENTIALS");
            }

            // Success issues a default-expiry token that carries the stored password and provider
            // name "UP", which RenewToken later checks.
            return CreateTokenFromStoredPassword(user, storedSeid.Password);
        }

        /// <summary>
        /// Renewal callback. A null or empty provider, or one equal to PROVIDER_NAME ignoring case,
        /// is accepted. The user must still exist with the same stored password, or
        /// CmInvalidCredentialsException is thrown.
        /// </summary>
        SEID RenewToken(string userId, string storedPassword, string renewalProvider)
        {
            if (!string.IsNullOrEmpty(renewalProvider)
                && !IsUpAccessTokenProvider(renewalProvider))
                throw new CmInvalidCredentialsException();

            SEID seid = GetSEIDFromName(userId, false, true);
            if (seid == null || !seid.Password.Equals(storedPassword))
                throw new CmInvalidCredentialsException();

            return CreateTokenFromStoredPassword(userId, storedPassword);
        }

        SEID CreateTokenFromStoredPassword(string user, string storedPassword)
        {
            return mCreatePlasticToken.CreateWithDefaultExpiration(
                user, storedPassword, PROVIDER_NAME, DateTimeOffset.UtcNow, false, true);
        }

        bool ValidateUserId(string userId)
        {
            return GetSEIDFromName(userId, false, false) != null;
        }

        /// <summary>
        /// For groups only existence is checked. For users the cache is reloaded first; with
        /// bFillPassword the stored password is attached, otherwise a bare SEID is returned.
        /// Returns null when the name is not found.
        /// </summary>
        SEID GetSEIDFromName(string name, bool bIsGroup, bool bFillPassword)
        {
            if (bIsGroup)
            {
                if (!mGroupList.GroupExists(name, mGroupsFile))
                    return null;

                return new SEID(name, true);
            }

            mUserPasswordCache.ReloadIfUpdated(mUsersFile);

            if (!bFillPassword)
            {
                if (!mUserPasswordCache.ContainsUser(name))
                    return null;

                return new SEID(name, false);
            }

            if (!mUserPasswordCache.TryGetPassword(name, out var password))
                return null;

            return new SEID(name, false, password);
        }

        /// <summary>
        /// Returns the direct groups of a user or group. With mbIsRequiringExistingUserNames set, a
        /// user missing from the users file throws UP_USER_NOT_EXISTS even when groups list that
        /// user.
        /// </summary>
        List<string> GetMemberGroups(string name, bool bIsGroup)
        {
            List<string> groups = mGroupList.GetGroupsOf(name, bIsGroup, mGroupsFile);

            if (mbIsRequiringExistingUserNames && !bIsGroup)
            {
                mUserPasswordCache.ReloadIfUpdated(mUsersFile);
                if (!mUserPasswordCache.ContainsUser(name))
                    throw new CmException(@"UP_USER_NOT_EXISTS", new object[] { name });
            }

            return groups;
        }

        static string ResolveUserIdFromCallingUser(string callingUser)
        {
            return callingUser;
        }

        /// <summary>
        /// Renewal is accepted for this provider's own tokens and for personal access tokens.
        /// </summary>
        static bool IsValidRenewalProvider(string providerName)
        {
            return IsUpAccessTokenProvider(providerName)
                || IsPersonalAccessTokenProvider(providerName);
        }

        static bool IsUpAccessTokenProvider(string providerName)
        {
            return string.Equals(providerName, PROVIDER_NAME, StringComparison.InvariantCultureIgnoreCase);
        }

        static string GetEncryptedPassword(string password)
        {
            // A value starting with "|SoC|" is returned with that prefix removed and is not
            // ciphered. Any other value goes through the one-way cipher, with FIPS mode taken from
            // ServerConf.
            if (password.StartsWith("|SoC|")
                && password.Length >= "|SoC|".Length)
            {
                return password.Substring("|SoC|".Length);
            }

            return CryptoServices.GetOneWayCipherPassword(password, ServerConf.Get().IsFIPSCompliant());
        }

        /// <summary>
        /// Maps user names to the stored password values read from the users file; the whole map is
        /// replaced on each reload.
        /// </summary>
        class UserPasswordCache
        {
            internal bool ContainsUser(string name)
            {
                if (name == null)
                    return false;
                return mPasswordsByName.ContainsKey(name);
            }

            internal bool TryGetPassword(string name, out string password)
            {
                if (name == null)
                {
                    password = null;
                    return false;
                }

                return mPasswordsByName.TryGetValue(name, out password);
            }

            internal List<string> GetUsers(string pattern)
            {
                List<string> users = new List<string>();

                foreach (string user in mPasswordsByName.Keys)
                {
                    if (string.IsNullOrEmpty(user))
                        continue;

                    // A null or empty pattern lists every user, otherwise a substring match is
                    // used; empty names are always skipped.
                    if (string.IsNullOrEmpty(pattern) || user.IndexOf(pattern) != -1)
                        users.Add(user);
                }

                return users;
            }

            internal void ReloadForced(string usersFile)
            {
                Reload(usersFile, true);
            }

            internal void ReloadIfUpdated(string usersFile)
            {
                Reload(usersFile, false);
            }

            /// <summary>
            /// Under the lock, the file is re-read only when forced or when its FileStamp differs
            /// from the last loaded one. The dictionary and stamp are replaced only after a
            /// successful read, so on error the old data stays and the exception is logged, not
            /// thrown.
            /// </summary>
            void Reload(string usersFile, bool bForced)
            {
                try
                {
                    lock (mReloadLock)
                    {
                        FileStamp usersFileStamp = new FileStamp(usersFile);
                        if (!bForced && mUsersFileStamp.Equals(usersFileStamp))
                            return;

                        Dictionary<string, string> passwordsByName =
                            ManageUser.GetUsersWithPasswords(usersFile);

                        mPasswordsByName = passwordsByName;
                        mUsersFileStamp = usersFileStamp;
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Can't reload {0}. Errors {1}", new object[] { usersFile, ex.Message });
                }
            }

            /// <summary>
            /// volatile, so readers that don't take the lock see the latest reference; the
            /// dictionary is replaced on reload, not changed in place.
            /// </summary>
            volatile Dictionary<string, string> mPasswordsByName = new Dictionary<string, string>();
            FileStamp mUsersFileStamp = new FileStamp();
            readonly object mReloadLock = new object();
        }

        /// <summary>
        /// Holds the parsed groups file, loaded on first query under mUpGroupsLock and replaced by
        /// Reload.
        /// </summary>
        public class UpGroupList
        {
            internal List<string> GetGroups(string pattern, string groupsFile)
            {
                lock (mUpGroupsLock)
                {
                    if (mUpGroups == null)
                        mUpGroups = GroupConf.ReadUpGroups.Read(groupsFile);

                    List<string> groups = new List<string>();
                    foreach (GroupConf.UpGroup group in mUpGroups)
                    {
                        // Same rule as users: a null or empty pattern matches every group,
                        // otherwise a substring match is used.
                        if (string.IsNullOrEmpty(pattern) || group.Name.IndexOf(pattern) != -1)
                            groups.Add(group.Name);
                    }

                    return groups;
                }
            }

            internal void GetGroupMembers(
                string name,
                string groupsFile,
                out List<string> groupUsers,
                out List<string> groupGroups)
            {
                lock (mUpGroupsLock)
                {
                    if (mUpGroups == null)
                        mUpGroups = GroupConf.ReadUpGroups.Read(groupsFile);

                    groupUsers = new List<string>();
                    groupGroups = new List<string>();

                    // Takes the first group with exactly this name; an unknown name leaves both
                    // lists empty.
                    GroupConf.UpGroup group = mUpGroups.FirstOrDefault(g => g.Name == name);
                    if (group == null)
                        return;

                    if (group.Users != null)
                        groupUsers.AddRange(group.Users);

                    if (group.Groups != null)
                        groupGroups.AddRange(group.Groups);
                }
            }

            internal bool GroupExists(string groupName, string groupsFile)
            {
                lock (mUpGroupsLock)
                {
                    if (mUpGroups == null)
                        mUpGroups = GroupConf.ReadUpGroups.Read(groupsFile);

                    return mUpGroups.Find(delegate (GroupConf.UpGroup g)
                    { return g.Name == groupName; }) != null;
                }
            }

            public List<string> GetGroupsOf(string name, bool bIsGroup, string groupsFile)
            {
                lock (mUpGroupsLock)
                {
                    if (mUpGroups == null)
                        mUpGroups = GroupConf.ReadUpGroups.Read(groupsFile);

                    if (bIsGroup)
                    {
                        // The parents of a group are memoized per name until Reload, while the
                        // groups of a user are recomputed on every call.
                        if (mGroupsInGroupsCache.TryGetValue(name, out var cachedGroups))
                            return cachedGroups;

                        cachedGroups = mUpGroups.FindAll(delegate (GroupConf.UpGroup g)
                        { return g.Groups != null && g.Groups.Contains(name); }).Select(g=>g.Name).ToList();

                        mGroupsInGroupsCache.Add(name, cachedGroups);
                        return cachedGroups;
                    }

                    return mUpGroups.FindAll(delegate (GroupConf.UpGroup g)
                    { return g.Users != null && g.Users.Contains(name); }).Select(g=>g.Name).ToList();
                }
            }

            /// <summary>
            /// Parses outside the lock. On failure it logs and keeps the current groups and cache.
            /// </summary>
            internal void Reload(string groupsFile)
            {
                List<GroupConf.UpGroup> upGroups = null;

                try
                {
                    upGroups = GroupConf.ReadUpGroups.Read(groupsFile);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Can't reload {0}. Errors {1}", new object[] { groupsFile, ex.Message });
                    return;
                }

                lock (mUpGroupsLock)
                {
                    mUpGroups = upGroups;
                    // The cache is cleared together with the swap so no parent lists from the
                    // previous file remain.
                    mGroupsInGroupsCache.Clear();
                }
            }
            
            Dictionary<string, List<string>> mGroupsInGroupsCache = new Dictionary<string, List<string>>();
            readonly object mUpGroupsLock = new object();
            List<GroupConf.UpGroup> mUpGroups;
        }

        static readonly ILog mLog = LogManager.GetLogger(@"Security");
    }
}
