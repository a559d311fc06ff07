/*
 * Implements ISEIDProvider for one organization: it answers user, group and membership queries,
 * edits them, and turns passwords, JWTs or refresh tokens into SEID tokens. Every read or edit of
 * the organization model goes through RunOperationOnOrganizationInfo, which takes a
 * per-organization lock, reloads the cached OrganizationInfo from disk or the remote source when
 * needed, runs the callback and, for writes, saves the result. HandleOrganizationInfo holds the
 * list edits and lookups on that model, and StoreOrganizationInfo persists it as three line-based
 * files. Membership edits finish by asking IUpdateSecurityInfo to recompute security data, and
 * token renewal uses a concurrent cache of provider configurations kept in step with the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;

using Newtonsoft.Json.Linq;

using Codice.CM.Common;
using Codice.Utils;

using Codice.LogWrapper;
using System.IO;
using Codice.CM.Server.Cloud;
using Codice.Client.Common;

namespace Codice.CM.Server.CloudProvider
{
    /// <summary>
    /// Per-organization identity provider; all state about users and groups lives in the
    /// RunOperationOnOrganizationInfo instance, so every public query and edit is a callback handed
    /// to its Run method.
    /// </summary>
    internal class CloudProvider : ISEIDProvider
    {
        /// <summary>
        /// Factory that validates the organization name, picks the reset control file and a shared
        /// lock keyed by "organization_info", and then calls the private constructor; external code
        /// cannot construct the class directly.
        /// </summary>
        internal static CloudProvider Build(
            uint orgId,
            string organization,
            IGetOrganizationInfo getOrgInfo,
            IStoreOrganizationInfo storeOrgInfo,
            IUpdateSecurityInfo updateSecurityInfo,
            IAncientUnityIdApi ancientUnityIdApi,
            IRefreshTokenApi outhUnityIdApi,
            IRefreshTokenApi oktaApi,
            IRefreshTokenApi userApiKeysApi,
            IGetUnityUserInfo getUnityUserInfo,
            SecurityManager.Tokens.AuthTokenV4 authTokenV4,
            SecurityManager.Tokens.CreatePlasticToken createPlasticToken,
            SecurityManager.Tokens.JwtTokenValidator jwtTokenValidator,
            SecurityManager.Tokens.PersonalAccessToken.IRenew renewPersonalAccessToken,
            TimeSpan getOrganizationInfoMaxWait,
            bool isMultiInstanceServer)
        {
            // An empty or null name is rejected before anything is allocated, so no lock, control
            // file or cache exists for an unnamed organization.
            if (string.IsNullOrEmpty(organization))
                throw new CmException("MISSING_ORGANIZATION");

            // Stays null on a single-instance server; ReadFromDisk then skips disk reloads once
            // the in-memory copy exists, so that copy alone is authoritative.
            MultiInstanceResetControlFile resetControlFile = null;

            // On a multi-instance server the control file lets one process signal through the
            // shared folder that it rewrote the organization files, so the others reload from disk
            // on their next Run.
            if (isMultiInstanceServer)
                resetControlFile = new MultiInstanceResetControlFile(
                    ShareFolder.Get().GetControlPathForCache(orgId, "organization_info"));

            // The lock is built from the "organization_info" key and later acquired with the
            // organization id, so two providers for the same organization serialize their access
            // to the same files.
            CloudProvider result = new CloudProvider(
                orgId,
                organization,
                getOrgInfo,
                storeOrgInfo,
                updateSecurityInfo,
                LockPerOrganization.Build("organization_info"),
                resetControlFile,
                ancientUnityIdApi,
                outhUnityIdApi,
                oktaApi,
                userApiKeysApi,
                getUnityUserInfo,
                authTokenV4,
                createPlasticToken,
                jwtTokenValidator,
                renewPersonalAccessToken,
                getOrganizationInfoMaxWait);

            return result;
        }

        /// <summary>
        /// Nothing to release here: the lock and stores are handed in from outside and the provider
        /// starts no background work of its own.
        /// </summary>
        void ISEIDProvider.Stop()
        {
        }

        /// <summary>
        /// Returns the name of the first entry in the organization's auth provider list, or an
        /// empty string when the list is null or empty; it does not check the entry any further.
        /// </summary>
        internal string GetFirstValidAuthProviderName()
        {
            string result = string.Empty;

            // The lambda writes into the captured local; Run invokes it synchronously under the
            // lock, so result is set before the method returns.
            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetFirstValidAuthProviderName(info),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        /// <summary>
        /// The password given here is stored as is in HashedPassword; the Write operation persists
        /// the new user list to disk and notifies other instances.
        /// </summary>
        public void CreateUser(string user, string password)
        {
            mLog.DebugFormat("Creating user '{0}'", user);

            // Write operations save the whole model to disk after the callback, even when the
            // callback changed nothing.
            mRunOperationOnOrganizationInfo.Run(info =>
                    HandleOrganizationInfo.CreateUser(info, user, password),
                RunOperationOnOrganizationInfo.OperationType.Write);
        }

        /// <summary>
        /// A missing user only produces a warning; the Write operation still rewrites the files
        /// afterwards.
        /// </summary>
        public void UpdatePassword(string user, string password)
        {
            mLog.DebugFormat("Updating password for user '{0}'", user);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.UpdatePassword(info, user, password))
                        mLog.WarnFormat("Cannot update password for user '{0}'. User not found", user);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);
        }

        /// <summary>
        /// Removes the user from the user list and from one matching entry in each group, then
        /// recomputes that user's security info.
        /// </summary>
        public void DeleteUser(string user)
        {
            mLog.DebugFormat("Deleting user '{0}'", user, user);

            // The Write pass saves to disk whether or not the user was found.
            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.DeleteUser(info, user))
                        mLog.WarnFormat("Cannot delete user '{0}'. User not found", user);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);

            // Called after Run has released the lock; this provider is passed in, so any query the
            // updater makes goes back through Run and sees the saved change.
            mUpdateSecurityInfo.ForUser(user, this);
        }

        /// <summary>
        /// Creates the group with empty user and subgroup lists so later membership edits can add
        /// to them without null checks.
        /// </summary>
        public void CreateGroup(string group)
        {
            mLog.DebugFormat("Creating group '{0}'", group);

            mRunOperationOnOrganizationInfo.Run(
                info => HandleOrganizationInfo.CreateGroup(info, group),
                RunOperationOnOrganizationInfo.OperationType.Write);
        }

        /// <summary>
        /// Removing a group also strips it from other groups' subgroup lists, which changes
        /// inherited membership for potentially anyone, hence the recompute for all users.
        /// </summary>
        public void DeleteGroup(string group)
        {
            mLog.DebugFormat("Deleting group '{0}'", group);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.DeleteGroup(info, group))
                        mLog.WarnFormat("Cannot delete group '{0}'. Group not found", group);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);

            // Every user is recomputed because any user may have belonged to the deleted group
            // directly or through nesting.
            mUpdateSecurityInfo.ForAllUsers(this);
        }

        /// <summary>
        /// Renames the group and rewrites one matching reference in each other group's subgroup
        /// list so nesting survives the rename.
        /// </summary>
        public void RenameGroup(string oldName, string newName)
        {
            mLog.DebugFormat("Renaming group '{0}' to '{1}'", oldName, newName);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.RenameGroup(info, oldName, newName))
                        mLog.WarnFormat("Cannot rename group '{0}'. Group not found", oldName);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);

            // Group names appear in every affected user's computed groups, so all users are
            // recomputed.
            mUpdateSecurityInfo.ForAllUsers(this);
        }

        /// <summary>
        /// Appends groupToAdd to the subgroup list of group; nothing checks that groupToAdd exists
        /// or is already present.
        /// </summary>
        public void AddGroupToGroup(string group, string groupToAdd)
        {
            mLog.DebugFormat("Adding group '{0}' to group '{1}'", groupToAdd, group);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.AddGroupToGroup(info, group, groupToAdd))
                        mLog.WarnFormat("Cannot add group '{0}' to group '{1}'. Group '{1}' not found", groupToAdd, group);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);

            mUpdateSecurityInfo.ForAllUsers(this);
        }

        /// <summary>
        /// HandleOrganizationInfo supplies the message for both failure cases, a missing parent
        /// group or a missing child entry, and it is logged as a warning.
        /// </summary>
        public void RemoveGroupFromGroup(string group, string groupToRemove)
        {
            mLog.DebugFormat("Removing group '{0}' from group '{1}'", groupToRemove, group);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.RemoveGroupFromGroup(info, group, groupToRemove, out string error))
                        mLog.Warn(error);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);

            mUpdateSecurityInfo.ForAllUsers(this);
        }

        /// <summary>
        /// Adds the user name to the group's member list; only that user's security info is
        /// recomputed afterwards.
        /// </summary>
        public void AddUserToGroup(string group, string userToAdd)
        {
            mLog.DebugFormat("Adding user '{0}' to group '{1}'", userToAdd, group);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.AddUserToGroup(info, group, userToAdd))
                        mLog.WarnFormat("Cannot add user '{0}' to group '{1}'. Group '{1}' not found", userToAdd, group);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);

            // Only the added user changes, so ForUser is enough here, unlike the group edits
            // above.
            mUpdateSecurityInfo.ForUser(userToAdd, this);
        }

        public void RemoveUserFromGroup(string group, string userToRemove)
        {
            mLog.DebugFormat("Removing user '{0}' from group '{1}'", userToRemove, group);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.RemoveUserFromGroup(info, group, userToRemove, out string error))
                        mLog.Warn(error);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);

            mUpdateSecurityInfo.ForUser(userToRemove, this);
        }

        /// <summary>
        /// Forces a reload from the remote source through the ISEIDProvider Refresh implementation,
        /// then recomputes every user's security info.
        /// </summary>
        public void RefreshUsersAndGroups()
        {
            ((ISEIDProvider)this).Refresh();

            mUpdateSecurityInfo.ForAllUsers(this);
        }

        /// <summary>
        /// Replaces the cached model with the supplied one and saves it, then rebuilds the provider
        /// configuration cache from it; Initialize must run first so the cache is filled from the
        /// new data.
        /// </summary>
        public void UpdateUsersAndGroups(OrganizationInfo info)
        {
            // Initialize stores the caller's object as the cached model without copying it and
            // writes it to disk.
            mRunOperationOnOrganizationInfo.Initialize(() => info);

            // A Write operation here means the model is saved a second time after the
            // configuration cache is rebuilt.
            mRunOperationOnOrganizationInfo.Run(
                currentInfo => RefreshTokenConfigurations(currentInfo, mRefreshTokenConfigurations),
                RunOperationOnOrganizationInfo.OperationType.Write);

            mUpdateSecurityInfo.ForAllUsers(this);
        }

        /// <summary>
        /// Changes the configuration of an existing provider; the organization argument is only
        /// used in the log line, since this instance already belongs to one organization.
        /// </summary>
        public void UpdateAuthProvider(string organization, string providerName, string providerConfig)
        {
            mLog.DebugFormat("Updating auth provider for '{0}' for '{1}'", providerName, organization);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.UpdateAuthProvider(info, providerName, providerConfig, out string error))
                    {
                        mLog.Warn(error);
                        return;
                    }

                    // The cache entry is updated only when the model accepted the change, so a
                    // failed update leaves the previous configuration in use for token renewal.
                    mRefreshTokenConfigurations[providerName] = providerConfig;
                },
                RunOperationOnOrganizationInfo.OperationType.Write);
        }

        /// <summary>
        /// Adds a provider and, on success, caches its configuration so RefreshTokenFromProvider
        /// can use it without reading the model.
        /// </summary>
        public void CreateAuthProvider(string organization, string providerName, string providerConfig)
        {
            mLog.DebugFormat("Creating auth provider '{0}' for '{1}'", providerName, organization);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.CreateAuthProvider(info, providerName, providerConfig, out string error))
                    {
                        mLog.Warn(error);
                        return;
                    }

                    mRefreshTokenConfigurations[providerName] = providerConfig;
                },
                RunOperationOnOrganizationInfo.OperationType.Write);
        }

        /// <summary>
        /// Deletes a provider by exact name and drops its cached configuration; a missing provider
        /// is logged and the cache is left untouched.
        /// </summary>
        public void RemoveAuthProvider(string organization, string providerName)
        {
            mLog.DebugFormat("Removing auth provider '{0}' for org '{1}'", providerName, organization);

            mRunOperationOnOrganizationInfo.Run(info =>
                {
                    if (!HandleOrganizationInfo.DeleteAuthProvider(info, providerName, out string error))
                    {
                        mLog.Warn(error);
                        return;
                    }

                    // The removed value is not used; the call only evicts the entry so renewals
                    // cannot pick up a stale configuration.
                    mRefreshTokenConfigurations.Remove(providerName, out string removedProvider);
                },
                RunOperationOnOrganizationInfo.OperationType.Write);
        }

        /// <summary>
        /// Delegates JWT validation and SEID creation to AuthenticateFromToken, handing it this
        /// provider's callbacks for mapping an external genesis id to a member email and for
        /// deciding which renewal providers are allowed.
        /// </summary>
        bool ISEIDProvider.TryAuthenticateFromToken(
            string token, out SEID seid)
        {
            SecurityManager.Tokens.TokenValidationResult result =
                    SecurityManager.Tokens.AuthenticateFromToken.FromJwtToken(
                                        mOrganizationId, mOrganizationName, token,
                                        mJwtTokenValidator,
                                        mCreatePlasticToken,
                                        mRenewPersonalAccessToken,
                                        GetUserFromGenesisId,
                                        IsValidRenewalProvider,
                                        out seid);

            // Any result other than Ok, including an unknown token format, counts as failure; no
            // password fallback is tried here.
            return result == SecurityManager.Tokens.TokenValidationResult.Ok;
        }

        /// <summary>
        /// Validation of an existing SEID is delegated entirely to ValidateTokenCredentials, with
        /// IsValidRenewalProvider limiting which renewal providers are accepted for this
        /// organization.
        /// </summary>
        SecurityManager.Tokens.TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            return SecurityManager.Tokens.ValidateTokenCredentials.FromSeid(
                seid, mJwtTokenValidator, mAuthTokenV4, null, IsValidRenewalProvider);
        }

        /// <summary>
        /// Tries the password first as a token and, only when its format is not recognized, as a
        /// plain or prefixed password checked against the stored hash; it never throws.
        /// </summary>
        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(
            string user, string password, out SEID seid)
        {
            // An empty password is rejected up front, so neither the token parser nor the hash
            // check ever sees it.
            if (string.IsNullOrEmpty(password))
            {
                seid = null;
                return false;
            }

            // A recognized token that fails validation stops the attempt; only the UnknownFormat
            // result falls through to password checking.
            SecurityManager.Tokens.TokenValidationResult validationResult =
                SecurityManager.Tokens.AuthenticateFromToken.FromUserAndToken(
                        mOrganizationId, mOrganizationName, user, password,
                        mJwtTokenValidator,
                        mAuthTokenV4,
                        mCreatePlasticToken,
                        mRenewPersonalAccessToken,
                        GetUserFromGenesisId,
                        IsValidRenewalProvider,
                        out seid);

            if (validationResult == SecurityManager.Tokens.TokenValidationResult.Ok)
                return true;

            // Example: an expired JWT gives a result other than Ok or UnknownFormat, so it returns
            // false without trying the password path.
            if (validationResult != SecurityManager.Tokens.TokenValidationResult.UnknownFormat)
            {
                seid = null;
                return false;
            }

            // GetSeidFromUserAndPassword reports every failure by throwing CmException; this
            // wrapper turns any exception into a false result with a null seid.
            try
            {
                seid = GetSeidFromUserAndPassword(user, GetEncryptedPassword(password));
                return true;
            }
            catch
            {
                seid = null;
                return false;
            }
        }

        /// <summary>
        /// This provider takes no textual configuration; its settings all come through Build.
        /// </summary>
        void ISEIDProvider.ConfigureProvider(string parameters)
        {
        }

        /// <summary>
        /// Returns groups whose names contain the pattern, case-insensitively; a null or empty
        /// pattern returns every group.
        /// </summary>
        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            SecurityMember[] result = null;

            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetGroups(info, pattern),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        SecurityMember[] ISEIDProvider.GetGroupMembers(string name)
        {
            SecurityMember[] result = null;

            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetGroupMembers(info, name),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        /// <summary>
        /// A SEID is known only when a member with the same name and the same user or group kind
        /// exists in the current model.
        /// </summary>
        bool ISEIDProvider.IsKnownSeid(SEID seid)
        {
            if (seid == null)
                return false;

            return (((ISEIDProvider)this)).GetSEIDFromName(seid.Data, seid.IsGroup) != null;
        }

        /// <summary>
        /// SEIDs built by this provider carry the member email or group name in Data, so the name
        /// is read back directly; a null SEID gives null.
        /// </summary>
        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            return seid?.Data;
        }

        /// <summary>
        /// Users take precedence: when a user and a group share a name, the user is returned.
        /// </summary>
        SecurityMember ISEIDProvider.GetSecurityMemberFromName(
            string name)
        {
            SecurityMember result = null;

            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetSecurityMemberFromName(info, name),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            SecurityMember[] result = null;

            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetSecurityMembers(info, pattern),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        /// <summary>
        /// Like TryAuthenticateFromUserAndPassword but throwing CmException with
        /// UP_INVALID_CREDENTIALS on failure, and passing the password through without ciphering it
        /// first.
        /// </summary>
        SEID ISEIDProvider.GetSEID(
            string user, string password, short clientBuildNumber)
        {
            // Rejected before any token parsing so an empty secret never reaches the token or hash
            // checks.
            if (string.IsNullOrEmpty(password))
                throw new CmException(UP_INVALID_CREDENTIALS);

            // The callbacks let GetSeidFromToken resolve the calling user, confirm that the user
            // id belongs to this organization, and renew an expired token through
            // RefreshTokenFromProvider.
            SecurityManager.Tokens.TokenValidationResult tokenValidationResult =
                SecurityManager.Tokens.GetSeidFromToken.TryGet(
                mOrganizationId, user, password,
                mJwtTokenValidator,
                mAuthTokenV4,
                mCreatePlasticToken,
                ResolveUserIdFromCallingUser,
                GetUserFromGenesisId,
                ValidateUserId,
                mRenewPersonalAccessToken,
                RefreshTokenFromProvider,
                null,
                out SEID result);

            if (tokenValidationResult == SecurityManager.Tokens.TokenValidationResult.Ok)
                return result;

            // A token that was recognized but is invalid fails outright; falling back to the
            // password check would let a malformed token be tried as a password.
            if (tokenValidationResult != SecurityManager.Tokens.TokenValidationResult.UnknownFormat)
                throw new CmException(UP_INVALID_CREDENTIALS);

            // Only reached for UnknownFormat; the value is used as received, and
            // GetSeidFromUserAndPassword deciphers it with CryptoServices.GetClearPassword.
            return GetSeidFromUserAndPassword(
                user, password);
        }

        /// <summary>
        /// Looks up a member of the requested kind by case-insensitive name and returns a new SEID
        /// built from the stored spelling, or null when absent.
        /// </summary>
        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            SEID result = null;

            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetSEIDFromName(info, name, bIsGroup),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        /// <summary>
        /// Returns every group that contains the SEID directly or through nested groups; see
        /// HandleOrganizationInfo.GetSEIDGroups for the traversal.
        /// </summary>
        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            SEID[] result = null;

            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetSEIDGroups(info, seid),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            SecurityMember[] result = null;

            mRunOperationOnOrganizationInfo.Run(info =>
                result = HandleOrganizationInfo.GetUsers(info, pattern),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        /// <summary>
        /// Builds a token for server-internal calls with a caller-chosen lifetime; no password or
        /// renewal provider is attached, and the model is not consulted, so the name need not be a
        /// member.
        /// </summary>
        SEID ISEIDProvider.GetSEIDForInternalCall(string name, TimeSpan expiration)
        {
            return mCreatePlasticToken.CreateWithCustomExpiration(
                name,
                null,
                null,
                DateTimeOffset.UtcNow,
                expiration,
                false,
                false);
        }

        /// <summary>
        /// Discards whatever is cached and on disk in favour of a fresh download, saves it, then
        /// rebuilds the provider configuration cache from the new data.
        /// </summary>
        void ISEIDProvider.Refresh()
        {
            mLog.DebugFormat(
                "Reloading OrganizationInfo unconditionally from plasticscm.com (org '{0}')", mOrganizationName);

            // The download and save happen under the organization lock inside Initialize, so no
            // Run callback sees a half-replaced model.
            mRunOperationOnOrganizationInfo.InitializeUnconditionallyFromPlasticScmDotCom();

            // A Read operation is enough because only the in-memory configuration dictionary
            // changes; the model was already saved by Initialize.
            mRunOperationOnOrganizationInfo.Run(
                info => RefreshTokenConfigurations(info, mRefreshTokenConfigurations),
                RunOperationOnOrganizationInfo.OperationType.Read);
        }

        /// <summary>
        /// Maps an external genesis id to the email of an organization member; the fast path
        /// searches the stored UnityId values, and the slow path asks mGetUnityUserInfo and records
        /// the ids on the matching user.
        /// </summary>
        string GetUserFromGenesisId(string genesisId, string unityToken)
        {
            string user = null;

            // UnityId is compared with ==, so the genesis id must match exactly, unlike the
            // case-insensitive email lookups elsewhere.
            mRunOperationOnOrganizationInfo.Run(
                info => user = info.Users.FirstOrDefault(u => u.UnityId == genesisId)?.Email,
                RunOperationOnOrganizationInfo.OperationType.Read);

            if (user != null)
                return user;

            // Called outside the lock, so the remote lookup does not block other operations on
            // this organization.
            UnityUserInfoResult unityUser = mGetUnityUserInfo.Get(unityToken);

            if (unityUser == null || string.IsNullOrEmpty(unityUser.Email))
                return null;

            bool isOrganizationMember = false;

            // The Write pass stores the genesis id and guid on the matched user so the next call
            // takes the fast path; it saves to disk even when no member matches.
            mRunOperationOnOrganizationInfo.Run(info =>
            {
                OrganizationInfo.UserInfo userInfo = HandleOrganizationInfo.FindUser(info, unityUser.Email);

                if (userInfo == null)
                    return;

                isOrganizationMember = true;
                userInfo.UnityId = unityUser.GenesisId;
                userInfo.UnityGuid = unityUser.Id;
            },
                RunOperationOnOrganizationInfo.OperationType.Write);

            // Returns the email as the remote service spelled it; a caller matching by email still
            // finds the member because FindUser ignores case.
            if (isOrganizationMember)
                return unityUser.Email;

            return null;
        }

        /// <summary>
        /// Throws CLOUD_PROVIDER_PROVIDER_REQUIRED, with the organization name and provider as
        /// arguments, when IsValidRenewalProvider rejects the provider.
        /// </summary>
        void CheckRenewalProviderValid(string renewalProvider)
        {
            if (IsValidRenewalProvider(renewalProvider))
                return;

            throw new CmException(
                "CLOUD_PROVIDER_PROVIDER_REQUIRED",
                new object[] { mOrganizationName, renewalProvider });
        }

        /// <summary>
        /// Decides whether tokens may be issued or renewed through the given provider: personal
        /// access token providers always pass, an organization with no providers accepts anything,
        /// and otherwise the provider must be listed by exact name.
        /// </summary>
        bool IsValidRenewalProvider(string renewalProvider)
        {
            // A missing provider name is treated as "email", so legacy tokens without one are
            // judged as email and password logins.
            if (string.IsNullOrEmpty(renewalProvider))
                renewalProvider = "email";

            // Checked before the model so personal access tokens work regardless of which auth
            // providers the organization lists.
            if (SecurityManager.Tokens.PersonalAccessToken.IsPersonalAccessTokenProvider(renewalProvider))
                return true;

            bool result = false;

            // Example: with providers ["unityid"], "email" fails; with no providers at all,
            // "email" passes.
            mRunOperationOnOrganizationInfo.Run(info =>
            {
                if (HandleOrganizationInfo.NoAuthProvidersDefined(info))
                {
                    result = true;
                    return;
                }

                OrganizationInfo.AuthProvider provider = HandleOrganizationInfo.GetAuthProvider(info, renewalProvider);
                result = provider != null;
            },
                RunOperationOnOrganizationInfo.OperationType.Read);

            return result;
        }

        // for now all the organizations work on user ids
        // if an organization uses the username to login this needs to be extracted and converted to
        // user ids, the seids use usernames
        string ResolveUserIdFromCallingUser(
            string callingUser)
        {
            return callingUser;
        }

        /// <summary>
        /// Confirms that the user id names a member of this organization, matched
        /// case-insensitively against stored emails.
        /// </summary>
        bool ValidateUserId(string userId)
        {
            OrganizationInfo.UserInfo user = null;

            mRunOperationOnOrganizationInfo.Run(
                info => user = HandleOrganizationInfo.FindUser(info, userId),
                RunOperationOnOrganizationInfo.OperationType.Read);

            return user != null;
        }

        /// <summary>
        /// Checks a ciphered password against the stored hash and, failing that, against the
        /// AncientUnityId service, issuing a token that names the matching method as its renewal
        /// provider; every failure throws CmException.
        /// </summary>
        SEID GetSeidFromUserAndPassword(string user, string password)
        {
            OrganizationInfo.UserInfo userInfo = null;

            mRunOperationOnOrganizationInfo.Run(
                info => userInfo = HandleOrganizationInfo.FindUser(info, user),
                RunOperationOnOrganizationInfo.OperationType.Read);

            if (userInfo == null)
                throw new CmException(UP_INVALID_CREDENTIALS);

            // assuming that all pwds are ciphered...
            string clearPwd = CryptoServices.GetClearPassword(password);

            // A value that does not decipher to anything is rejected before any hash comparison or
            // remote login is attempted.
            if (string.IsNullOrEmpty(clearPwd))
                throw new CmException(UP_INVALID_CREDENTIALS);

            // Returns false for users whose stored hash is the AncientUnityId marker, so those
            // users always go on to the remote check below.
            if (PlasticScmDotComUser.AreValidCredentials(clearPwd, userInfo.HashedPassword))
            {
                CheckRenewalProviderValid("email");

                return mCreatePlasticToken.CreateWithDefaultExpiration(
                    userInfo.Email,
                    password,
                    "email",
                    DateTimeOffset.UtcNow,
                    true,
                    false);
            }

            // Reached when the local hash did not match or the user is marked for AncientUnityId;
            // the service is contacted only for marked users or bearer-token passwords.
            if (AncientUnityId.AreValidCredentials(
                    userInfo.Email, clearPwd, userInfo.HashedPassword,
                    mOrganizationName, mAncientUnityIdApi))
            {
                CheckRenewalProviderValid("ancientunityid");

                return mCreatePlasticToken.CreateWithDefaultExpiration(
                    userInfo.Email,
                    password,
                    "ancientunityid",
                    DateTimeOffset.UtcNow,
                    true,
                    false);
            }

            throw new CmException(UP_INVALID_CREDENTIALS);
        }

        /// <summary>
        /// Renews a token for a user: "email" or no provider re-checks the stored password hash,
        /// any other provider exchanges the refresh token through the matching IRefreshTokenApi and
        /// wraps the new JWT in an OAuth SEID.
        /// </summary>
        SEID RefreshTokenFromProvider(string user, string renewal, string renewalProvider)
        {
            CheckRenewalProviderValid(renewalProvider);

            // Runs after CheckRenewalProviderValid, so an organization that lists providers but
            // not "email" cannot renew through the password path.
            if (string.IsNullOrEmpty(renewalProvider) ||
                renewalProvider == "email")
                return RefreshTokenFromEmailAndPassword(user, renewal);

            // The configuration is cached on first use; a provider missing from the model caches a
            // null configuration until a refresh or provider edit replaces it.
            if (!mRefreshTokenConfigurations.TryGetValue(renewalProvider, out string refreshTokenConfigurationString))
            {
                refreshTokenConfigurationString = GetRefreshTokenProviderConfiguration(renewalProvider);
                mRefreshTokenConfigurations[renewalProvider] = refreshTokenConfigurationString;
            }

            // The first registered API that claims the provider name wins, in the constructor's
            // order.
            IRefreshTokenApi refreshTokenProviderApi = GetValidProvider(renewalProvider, mRefreshTokenApis);

            if (refreshTokenProviderApi == null)
                throw new CmException(
                    "CLOUD_PROVIDER_MISSING_PROVIDER",
                    new object[] { renewalProvider, mOrganizationName });

            bool isRefreshed = TryRefreshTokenFromExternalAuthProvider(
                user, renewal, renewalProvider,
                refreshTokenConfigurationString, refreshTokenProviderApi,
                mCreatePlasticToken, out SEID seid, out string error);

            // The provider's error text is logged with user and provider, but the caller only gets
            // a generic invalid-credentials exception.
            if (!isRefreshed)
            {
                mLog.ErrorFormat(
                    "Can't renew token from user '{0}' using provider '{1}': {2}",
                    user, renewalProvider, error);

                throw new CmInvalidCredentialsException();
            }

            return seid;
        }

        /// <summary>
        /// Validates the ciphered renewal value against the stored hash and issues a fresh
        /// default-lifetime token carrying the same renewal value, so the next renewal can repeat
        /// this check.
        /// </summary>
        SEID RefreshTokenFromEmailAndPassword(string user, string renewal)
        {
            OrganizationInfo.UserInfo userInfo = null;

            mRunOperationOnOrganizationInfo.Run(
                info => userInfo = HandleOrganizationInfo.FindUser(info, user),
                RunOperationOnOrganizationInfo.OperationType.Read);

            if (userInfo == null)
                throw new CmException(UP_INVALID_CREDENTIALS);

            // assuming that all pwds are ciphered...
            string clearPwd = CryptoServices.GetClearPassword(renewal);

            // Unlike GetSeidFromUserAndPassword, users marked for AncientUnityId get no remote
            // fallback here; their renewal succeeds only if the hash comparison matches.
            if (!PlasticScmDotComUser.IsValidPassword(clearPwd, userInfo.HashedPassword))
                throw new CmException(UP_INVALID_CREDENTIALS);

            return mCreatePlasticToken.CreateWithDefaultExpiration(
                userInfo.Email,
                renewal,
                "email",
                DateTimeOffset.UtcNow,
                true,
                false);
        }

        /// <summary>
        /// Reads one provider's configuration string from the model by exact name; returns null
        /// when the provider or the list is missing.
        /// </summary>
        string GetRefreshTokenProviderConfiguration(string providerName)
        {
            string refreshTokenProviderConfigurationString = null;

            mRunOperationOnOrganizationInfo.Run(
                info =>
                {
                    OrganizationInfo.AuthProvider refreshTokenProvider =
                            HandleOrganizationInfo.GetAuthProvider(info, providerName);

                    if (refreshTokenProvider != null)
                        refreshTokenProviderConfigurationString = refreshTokenProvider.Configuration;
                },
                RunOperationOnOrganizationInfo.OperationType.Read);

            return refreshTokenProviderConfigurationString;
        }

        /// <summary>
        /// Exchanges a refresh token with the external provider and, on success, builds an OAuth
        /// SEID holding the new JWT and the expiration the provider returned.
        /// </summary>
        static bool TryRefreshTokenFromExternalAuthProvider(
            string user, string refreshToken, string refreshTokenProviderName, string refreshTokenConfigurationString,
            IRefreshTokenApi providerApi, SecurityManager.Tokens.CreatePlasticToken createPlasticToken,
            out SEID seid, out string error)
        {
            // Guards against an API that does not serve this provider name; the exception message
            // names the API's own provider.
            if (!providerApi.IsProviderApplicable(refreshTokenProviderName))
                throw new Exception(
                    string.Format("Your organization is not configured to use the authentication of type: {0}",
                                  providerApi.GetProviderName()));

            // A false result is passed back through error and seid is set to null, so the caller
            // decides how to report the failure.
            bool isRefreshed = providerApi.RefreshToken(
                refreshTokenConfigurationString, refreshToken,
                out string newJwtToken, out TimeSpan expiration, out error);

            if (!isRefreshed)
            {
                seid = null;
                return false;
            }

            // The SEID lifetime comes from the provider's answer rather than a default, so it
            // expires together with the provider token.
            seid = createPlasticToken.CreateForOauth(
                user,
                newJwtToken,
                refreshTokenProviderName,
                DateTimeOffset.UtcNow,
                expiration,
                true,
                false);
            return true;
        }

        /// <summary>
        /// Linear search in registration order; null entries are skipped so an API not supplied to
        /// Build simply never matches.
        /// </summary>
        static IRefreshTokenApi GetValidProvider(
            string providerName,
            List<IRefreshTokenApi> ssoProviders)
        {
            foreach (IRefreshTokenApi ssoProvider in ssoProviders)
            {
                if (ssoProvider == null)
                    continue;

                if (ssoProvider.IsProviderApplicable(providerName))
                    return ssoProvider;
            }

            return null;
        }

        /// <summary>
        /// Copies provider configurations from the model into the cache: the one named "unityid"
        /// and every provider whose name starts with "sso-okta". Entries are only added or
        /// overwritten, never removed here.
        /// </summary>
        static void RefreshTokenConfigurations(
            OrganizationInfo info,
            System.Collections.Concurrent.ConcurrentDictionary<string, string> refreshTokenConfigurations)
        {
            // An empty configuration is not cached, so a lookup for that provider later falls back
            // to reading the model.
            OrganizationInfo.AuthProvider refreshTokenProvider =
                HandleOrganizationInfo.GetAuthProvider(info, "unityid");

            if (refreshTokenProvider != null) 
                if (!string.IsNullOrEmpty(refreshTokenProvider.Configuration))
                    refreshTokenConfigurations["unityid"] = refreshTokenProvider.Configuration;

            // Prefix match, so "sso-okta" and a name such as "sso-okta-2" are both picked up and
            // cached under their full names.
            OrganizationInfo.AuthProvider[] oktaProviders =
                HandleOrganizationInfo.GetAuthProviders(info, "sso-okta");

            if (oktaProviders == null)
                return;

            foreach (OrganizationInfo.AuthProvider oktaProvider in oktaProviders)
            {
                if (oktaProvider == null)
                    continue;

                if (!string.IsNullOrEmpty(oktaProvider.Configuration))
                    refreshTokenConfigurations[oktaProvider.Name] = oktaProvider.Configuration;
            }
        }

        /// <summary>
        /// Normalizes the value for GetSeidFromUserAndPassword: a value starting with the "|SoC|"
        /// prefix has the prefix removed and the rest is used as is; any other value is passed
        /// through CryptoServices.GetCipherPassword.
        /// </summary>
        static string GetEncryptedPassword(string password)
        {
            if (password.StartsWith("|SoC|")
                    && password.Length >= "|SoC|".Length)
                return password.Substring("|SoC|".Length);

            return CryptoServices.GetCipherPassword(password);
        }

        /// <summary>
        /// Stores the collaborators and wraps the store, fetcher, lock and control file in one
        /// RunOperationOnOrganizationInfo; the maximum wait is converted to whole milliseconds, for
        /// example 30 seconds becomes 30000.
        /// </summary>
        CloudProvider(
            uint orgId,
            string organization,
            IGetOrganizationInfo getOrgInfo,
            IStoreOrganizationInfo storeOrgInfo,
            IUpdateSecurityInfo updateSecurityInfo,
            ILockPerOrganization lockPerOrganization,
            MultiInstanceResetControlFile controlFile,
            IAncientUnityIdApi ancientUnityIdApi,
            IRefreshTokenApi outhUnityIdApi,
            IRefreshTokenApi oktaApi,
            IRefreshTokenApi userApiKeysApi,
            IGetUnityUserInfo getUnityUserInfo,
            SecurityManager.Tokens.AuthTokenV4 authTokenV4,
            SecurityManager.Tokens.CreatePlasticToken createPlasticToken,
            SecurityManager.Tokens.JwtTokenValidator jwtTokenValidator,
            SecurityManager.Tokens.PersonalAccessToken.IRenew renewPersonalAccessToken,
            TimeSpan getOrganizationInfoMaxWait)
        {
            mOrganizationId = orgId;
            mOrganizationName = organization;
            mUpdateSecurityInfo = updateSecurityInfo;
            mAncientUnityIdApi = ancientUnityIdApi;
            mGetUnityUserInfo = getUnityUserInfo;
            // Registration order sets lookup priority in GetValidProvider: the first API, then the
            // second, then the third.
            mRefreshTokenApis.Add(outhUnityIdApi);
            mRefreshTokenApis.Add(oktaApi);
            mRefreshTokenApis.Add(userApiKeysApi);
            mAuthTokenV4 = authTokenV4;
            mCreatePlasticToken = createPlasticToken;
            mJwtTokenValidator = jwtTokenValidator;
            mRenewPersonalAccessToken = renewPersonalAccessToken;

            // Nothing is loaded here; the first Run call triggers the initial load from disk or
            // the remote source.
            mRunOperationOnOrganizationInfo = new RunOperationOnOrganizationInfo(
                orgId,
                organization,
                storeOrgInfo,
                getOrgInfo,
                lockPerOrganization,
                controlFile,
                (int)getOrganizationInfoMaxWait.TotalMilliseconds);
        }

        uint mOrganizationId;
        string mOrganizationName;
        /// <summary>
        /// Provider name to configuration string; written both inside Run callbacks and outside the
        /// lock in RefreshTokenFromProvider, hence a concurrent dictionary.
        /// </summary>
        System.Collections.Concurrent.ConcurrentDictionary<string, string> mRefreshTokenConfigurations =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds exactly the three APIs passed to the constructor, some possibly null; it is never
        /// modified after construction.
        /// </summary>
        readonly List<IRefreshTokenApi> mRefreshTokenApis = new List<IRefreshTokenApi>();

        readonly RunOperationOnOrganizationInfo mRunOperationOnOrganizationInfo;
        readonly IUpdateSecurityInfo mUpdateSecurityInfo;
        readonly SecurityManager.Tokens.AuthTokenV4 mAuthTokenV4;
        readonly SecurityManager.Tokens.CreatePlasticToken mCreatePlasticToken;
        readonly SecurityManager.Tokens.JwtTokenValidator mJwtTokenValidator;
        readonly SecurityManager.Tokens.PersonalAccessToken.IRenew mRenewPersonalAccessToken;
        readonly IAncientUnityIdApi mAncientUnityIdApi;
        readonly IGetUnityUserInfo mGetUnityUserInfo;

        /// <summary>
        /// Shape of the user record returned by IGetUnityUserInfo; the attributes map the JSON
        /// properties "id", "genesisId" and "email" for System.Text.Json.
        /// </summary>
        public class UnityUserInfoResult
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }
            [JsonPropertyName("genesisId")]
            public string GenesisId { get; set; }
            [JsonPropertyName("email")]
            public string Email { get; set; }
        }

        static readonly ILog mLog = LogManager.GetLogger("CloudProvider");

        /// <summary>
        /// Error key used in every CmException this provider throws for bad credentials.
        /// </summary>
        public const string UP_INVALID_CREDENTIALS = "UP_INVALID_CREDENTIALS";

        /// <summary>
        /// Owns the single cached OrganizationInfo for the organization and serializes every access
        /// to it with the per-organization lock, reloading from disk when another instance signals
        /// a change and fetching remotely when nothing is available.
        /// </summary>
        private class RunOperationOnOrganizationInfo
        {
            /// <summary>
            /// Write makes Run save the model to disk and signal other instances after the
            /// callback; Read skips both.
            /// </summary>
            internal enum OperationType { Read, Write }

            internal RunOperationOnOrganizationInfo(
                uint organizationId,
                string organizationName,
                IStoreOrganizationInfo storeOrganizationInfo,
                IGetOrganizationInfo getOrganizationInfo,
                ILockPerOrganization lockPerOrganization,
                MultiInstanceResetControlFile controlFile,
                int maxWaitTimeMillisGetOrgInfoFromPlasticScmDotCom)
            {
                mOrganizationId = organizationId;
                mOrganizationName = organizationName;
                mStoreOrganizationInfo = storeOrganizationInfo;
                mGetOrganizationInfo = getOrganizationInfo;
                mLockPerOrganization = lockPerOrganization;
                mControlFile = controlFile;
                mMaxWaitTimeMillisGetOrgInfoFromPlasticScmDotCom = maxWaitTimeMillisGetOrgInfoFromPlasticScmDotCom;
            }

            /// <summary>
            /// Sequence under the lock: reload if out of date, run the callback on the cached
            /// model, then save for writes. The callback receives the live object, so its edits
            /// change the cache directly.
            /// </summary>
            internal void Run(Action<OrganizationInfo> action, OperationType operationType)
            {
                // Released in the finally block, so an exception in loading, the callback or the
                // save never leaves the organization locked.
                mLockPerOrganization.Acquire(mOrganizationId);

                try
                {
                    // The last argument tells the loader whether a cached copy exists; without one
                    // it must produce a model from disk or the remote source.
                    OrganizationInfo newOrganizationInfo = LoadOrganizationInfoIfOutOfDate(
                        mOrganizationName,
                        mStoreOrganizationInfo,
                        mGetOrganizationInfo,
                        mControlFile,
                        mMaxWaitTimeMillisGetOrgInfoFromPlasticScmDotCom,
                        mOrganizationInfo != null);

                    if (newOrganizationInfo != null)
                        mOrganizationInfo = newOrganizationInfo;

                    // If the callback throws, the save below is skipped but any edits it made
                    // before throwing remain in the in-memory copy.
                    action(mOrganizationInfo);

                    if (operationType == OperationType.Write)
                        WriteToDisk(
                            mOrganizationName, mStoreOrganizationInfo, mControlFile, mOrganizationInfo);
                }
                finally
                {
                    mLockPerOrganization.Release(mOrganizationId);
                }
            }

            /// <summary>
            /// Replaces the cache with a fresh remote download, subject to the same retry timeout
            /// as the first load.
            /// </summary>
            internal void InitializeUnconditionallyFromPlasticScmDotCom()
            {
                Initialize(() => GetFromPlasticScmDotCom(
                    mOrganizationName, mGetOrganizationInfo, mMaxWaitTimeMillisGetOrgInfoFromPlasticScmDotCom));
            }

            /// <summary>
            /// Runs the supplier under the lock, caches its result and writes it to disk
            /// unconditionally, notifying other instances.
            /// </summary>
            internal void Initialize(Func<OrganizationInfo> getOrganizationInfo)
            {
                mLockPerOrganization.Acquire(mOrganizationId);

                try
                {
                    // The supplier runs while the lock is held, so a slow remote download blocks
                    // all other operations on this organization.
                    mOrganizationInfo = getOrganizationInfo();

                    WriteToDisk(
                        mOrganizationName, mStoreOrganizationInfo, mControlFile, mOrganizationInfo);
                }
                finally
                {
                    mLockPerOrganization.Release(mOrganizationId);
                }
            }

            /// <summary>
            /// Returns a model to replace the cache, or null to keep the current one.
            /// Uninitialized: disk first, then the remote source with a save. Initialized: disk
            /// only when the control file asks for it.
            /// </summary>
            static OrganizationInfo LoadOrganizationInfoIfOutOfDate(
                string organizationName,
                IStoreOrganizationInfo storeOrganizationInfo,
                IGetOrganizationInfo getOrganizationInfo,
                MultiInstanceResetControlFile controlFile,
                int maxWaitTimeWebRequestMillis,
                bool isInitialized)
            {
                // Forced when no cached copy exists, so a fresh process trusts the files already
                // on disk before downloading.
                OrganizationInfo result = ReadFromDisk(
                    organizationName, storeOrganizationInfo, controlFile, force: !isInitialized);

                if (result != null)
                    return result;

                // An initialized cache is kept when disk gave nothing, including when the files
                // failed to parse.
                if (isInitialized)
                    return null;

                // First load with no usable files: download and save immediately so the next
                // process can start from disk.
                result = GetFromPlasticScmDotCom(
                    organizationName, getOrganizationInfo, maxWaitTimeWebRequestMillis);

                WriteToDisk(organizationName, storeOrganizationInfo, controlFile, result);

                return result;
            }

            /// <summary>
            /// Reads the stored model if forced or if the control file reports that another
            /// instance wrote newer files; on success it records the local reset time so the same
            /// change is not reloaded twice.
            /// </summary>
            static OrganizationInfo ReadFromDisk(
                string organizationName,
                IStoreOrganizationInfo storeOrganizationInfo,
                MultiInstanceResetControlFile controlFile,
                bool force)
            {
                // Without a control file, only a forced read happens; unforced calls on a
                // single-instance server always return null.
                if (!force && controlFile == null)
                    return null;

                if (!force && !controlFile.IsResetNeeded())
                    return null;

                mLog.DebugFormat("Load OrganizationInfo from disk: starting (org '{0}')", organizationName);

                if (!storeOrganizationInfo.TryRead(out OrganizationInfo result))
                {
                    mLog.DebugFormat("Load OrganizationInfo from disk: failed (org '{0}')", organizationName);
                    return null;
                }

                mLog.DebugFormat(
                    "Load OrganizationInfo from disk: success (org '{0}') ({1} users and {2} groups)",
                    organizationName, result.Users.Count, result.Groups.Count);

                // Marks this instance as up to date with the last reset notified through the
                // shared control file.
                if (controlFile != null)
                    controlFile.UpdateLocalResetTime();

                return result;
            }

            /// <summary>
            /// Saves the model through the store and, on multi-instance servers, notifies the
            /// control file so the other instances reload on their next Run.
            /// </summary>
            static void WriteToDisk(
                string organizationName,
                IStoreOrganizationInfo storeOrganizationInfo,
                MultiInstanceResetControlFile controlFile,
                OrganizationInfo orgInfo)
            {
                mLog.DebugFormat("Write OrganizationInfo to disk (org '{0}')", organizationName);

                // Runs before the notification, so other instances are told only after the files
                // have been replaced.
                storeOrganizationInfo.Write(orgInfo);

                if (controlFile != null)
                    controlFile.NotifyReset();
            }

            /// <summary>
            /// Downloads the model with retries, logs the elapsed time and replaces null lists with
            /// empty ones so callers can enumerate Users, Groups and group members without null
            /// checks.
            /// </summary>
            static OrganizationInfo GetFromPlasticScmDotCom(
                string organizationName,
                IGetOrganizationInfo getOrganizationInfo,
                int maxWaitTimeMillis)
            {
                mLog.DebugFormat("Load OrganizationInfo from plasticscm.com: starting (org '{0}')", organizationName);

                Stopwatch timming = Stopwatch.StartNew();

                OrganizationInfo result = GetFromPlasticScmDotComWithRetries(
                    getOrganizationInfo,
                    organizationName,
                    maxWaitTimeMillis);

                timming.Stop();

                // AuthProviders is left as received; HandleOrganizationInfo helpers that read it
                // check for null themselves.
                result.Users = result.Users ?? new List<OrganizationInfo.UserInfo>();
                result.Groups = result.Groups ?? new List<OrganizationInfo.GroupInfo>();

                foreach (OrganizationInfo.GroupInfo group in result.Groups)
                {
                    group.Users = group.Users ?? new List<string>();
                    group.Groups = group.Groups ?? new List<string>();
                }

                mLog.DebugFormat(
                    "Load OrganizationInfo from plasticscm.com: success (org '{0}') ({1}, {2} users and {3} groups)",
                    organizationName, timming.Elapsed, result.Users.Count, result.Groups.Count);

                return result;
            }

            /// <summary>
            /// Polls the source until it returns real data or the time budget is spent, doubling
            /// the sleep after each empty answer; on timeout it throws ORGANIZATION_MEMBERS_EMPTY.
            /// </summary>
            static OrganizationInfo GetFromPlasticScmDotComWithRetries(
                IGetOrganizationInfo getOrganizationInfo,
                string organization,
                int maxWaitingTimeMillis)
            {
                // TickCount differences are computed in int arithmetic, so elapsed time stays
                // correct across the counter's wraparound for waits shorter than about 24 days.
                int startTime = Environment.TickCount;

                // Example with a 20000 ms budget and empty answers: try at 0 s, sleep 3 s, try,
                // sleep 6 s, try, sleep 12 s; at about 21 s the budget is gone and it throws.
                int sleepTimeMillis = 3 * 1000;

                while (Environment.TickCount - startTime < maxWaitingTimeMillis)
                {
                    OrganizationInfo orgInfo = getOrganizationInfo.Get(organization);

                    // A result with at least one user is accepted at once.
                    if (orgInfo.Users != null && orgInfo.Users.Count != 0)
                        return orgInfo;

                    // Reference comparison with the shared Empty instance: any other object, even
                    // one without users, is accepted; only the Empty instance triggers another
                    // attempt.
                    if (orgInfo != OrganizationInfo.Empty)
                        return orgInfo;

                    Thread.Sleep(sleepTimeMillis);
                    sleepTimeMillis *= 2;
                }

                throw new CmException("ORGANIZATION_MEMBERS_EMPTY");
            }

            readonly ILockPerOrganization mLockPerOrganization;
            readonly IGetOrganizationInfo mGetOrganizationInfo;
            readonly MultiInstanceResetControlFile mControlFile;
            readonly int mMaxWaitTimeMillisGetOrgInfoFromPlasticScmDotCom;
            readonly uint mOrganizationId;
            readonly IStoreOrganizationInfo mStoreOrganizationInfo;
            readonly string mOrganizationName;
            /// <summary>
            /// Null until the first successful load; Run uses its nullness to decide whether a load
            /// is forced.
            /// </summary>
            OrganizationInfo mOrganizationInfo;
        }

        /// <summary>
        /// Stateless lookups and edits on an OrganizationInfo; always called from Run or Initialize
        /// callbacks, so they assume the caller holds the organization lock. User and group names
        /// compare case-insensitively; provider names compare case-sensitively.
        /// </summary>
        private static class HandleOrganizationInfo
        {
            /// <summary>
            /// Exact, case-sensitive match on the provider name; returns the first match or null.
            /// </summary>
            internal static OrganizationInfo.AuthProvider GetAuthProvider(
                OrganizationInfo orgInfo,
                string providerName)
            {
                if (orgInfo.AuthProviders == null)
                    return null;

                return orgInfo.AuthProviders.FirstOrDefault(p => p.Name == providerName);
            }

            /// <summary>
            /// Prefix match, also case-sensitive; returns an empty array when nothing matches and
            /// null only when the provider list itself is null.
            /// </summary>
            internal static OrganizationInfo.AuthProvider[] GetAuthProviders(
                OrganizationInfo orgInfo,
                string providerName)
            {
                if (orgInfo.AuthProviders == null)
                    return null;

                return orgInfo.AuthProviders.Where(p => p.Name.StartsWith(providerName)).ToArray();
            }

            /// <summary>
            /// True for both a null and an empty provider list, which IsValidRenewalProvider treats
            /// as "accept any provider".
            /// </summary>
            internal static bool NoAuthProvidersDefined(OrganizationInfo orgInfo)
            {
                return orgInfo.AuthProviders == null || orgInfo.AuthProviders.Count == 0;
            }

            /// <summary>
            /// Returns the first provider in stored order, which is file order after a load from
            /// disk.
            /// </summary>
            internal static string GetFirstValidAuthProviderName(OrganizationInfo orgInfo)
            {
                if (orgInfo.AuthProviders == null
                    || orgInfo.AuthProviders.Count == 0)
                    return string.Empty;

                return orgInfo.AuthProviders[0].Name;
            }

            /// <summary>
            /// Appends the entry as given, with the supplied value stored directly as
            /// HashedPassword.
            /// </summary>
            internal static void CreateUser(
                OrganizationInfo orgInfo, string user, string password)
            {
                orgInfo.Users.Add(new OrganizationInfo.UserInfo() {
                    Email = user, HashedPassword = password});
            }

            /// <summary>
            /// Returns false when no user matches case-insensitively; otherwise replaces the stored
            /// value on the first match.
            /// </summary>
            internal static bool UpdatePassword(
                OrganizationInfo orgInfo, string user, string password)
            {
                OrganizationInfo.UserInfo userInfo = orgInfo.Users.FirstOrDefault(
                    u => AreNamesEqual(u.Email, user));

                if (userInfo == null)
                    return false;

                userInfo.HashedPassword = password;
                return true;
            }

            /// <summary>
            /// Removes the first matching user and, in each group, one matching member entry;
            /// returns false and changes nothing when the user is missing.
            /// </summary>
            internal static bool DeleteUser(
                OrganizationInfo orgInfo, string user)
            {
                OrganizationInfo.UserInfo userToRemove = orgInfo.Users.FirstOrDefault(
                    u => AreNamesEqual(u.Email, user));

                if (userToRemove == null)
                    return false;

                orgInfo.Users.Remove(userToRemove);

                // Example: deleting "Dev1" removes the entry "dev1" from every group where it
                // appears, because DeleteMember ignores case.
                foreach (OrganizationInfo.GroupInfo group in orgInfo.Groups)
                    DeleteMember(group.Users, user);

                return true;
            }

            /// <summary>
            /// The new group gets empty lists, matching the shape GetFromPlasticScmDotCom
            /// guarantees for downloaded groups.
            /// </summary>
            internal static void CreateGroup(
                OrganizationInfo orgInfo, string group)
            {
                orgInfo.Groups.Add(new OrganizationInfo.GroupInfo() {
                    Name = group, Users = new List<string>(), Groups = new List<string>()});
            }

            /// <summary>
            /// Removes the first matching group and one reference to it from each remaining group's
            /// subgroup list.
            /// </summary>
            internal static bool DeleteGroup(
                OrganizationInfo orgInfo, string group)
            {
                OrganizationInfo.GroupInfo groupToRemove = orgInfo.Groups.FirstOrDefault(
                    g => AreNamesEqual(g.Name, group));

                if (groupToRemove == null)
                    return false;

                orgInfo.Groups.Remove(groupToRemove);

                // Runs after the removal, so the deleted group's own subgroup list is no longer
                // visited.
                foreach (OrganizationInfo.GroupInfo groupFromOrg in orgInfo.Groups)
                    DeleteMember(groupFromOrg.Groups, group);

                return true;
            }

            /// <summary>
            /// Renames the first matching group and updates the first matching reference in each
            /// group's subgroup list; user lists never hold group names, so they are left alone.
            /// </summary>
            internal static bool RenameGroup(
                OrganizationInfo orgInfo, string oldName, string newName)
            {
                OrganizationInfo.GroupInfo group = orgInfo.Groups.FirstOrDefault(
                    g => AreNamesEqual(g.Name, oldName));

                if (group == null)
                    return false;

                group.Name = newName;

                // Example: renaming "qa" to "testers" turns a subgroup entry "QA" in "all" into
                // "testers".
                foreach (OrganizationInfo.GroupInfo groupFromOrg in orgInfo.Groups)
                    UpdateMembers(groupFromOrg.Groups, oldName, newName);

                return true;
            }

            /// <summary>
            /// Returns false only when the parent group is missing; the child name is appended as
            /// given.
            /// </summary>
            internal static bool AddGroupToGroup(
                OrganizationInfo orgInfo, string group, string groupToAdd)
            {
                OrganizationInfo.GroupInfo groupToUpdate = orgInfo.Groups.FirstOrDefault(
                    g => AreNamesEqual(g.Name, group));

                if (groupToUpdate == null)
                    return false;

                groupToUpdate.Groups.Add(groupToAdd);
                return true;
            }

            /// <summary>
            /// Fails with a message when the parent group is missing or does not list the child;
            /// otherwise removes the first case-insensitive match.
            /// </summary>
            internal static bool RemoveGroupFromGroup(
                OrganizationInfo orgInfo, string group, string groupToRemove, out string error)
            {
                OrganizationInfo.GroupInfo groupToUpdate = orgInfo.Groups.FirstOrDefault(
                    g => AreNamesEqual(g.Name, group));

                if (groupToUpdate == null)
                {
                    error = string.Format(
                        "Cannot remove group {0} from group {1}. Group {1} not found",
                        groupToRemove, group);
                    return false;
                }

                // The membership check comes first so FindIndex below always finds an index and
                // RemoveAt never receives -1.
                if (!IsNameInList(groupToUpdate.Groups, groupToRemove))
                {
                    error = string.Format(
                        "Cannot remove group {0} from group {1}. Group {0} not found on {1}",
                        groupToRemove, group);
                    return false;
                }

                // Only the first matching entry is removed; if the same name was added twice, one
                // copy remains.
                groupToUpdate.Groups.RemoveAt(groupToUpdate.Groups.FindIndex(g => AreNamesEqual(g, groupToRemove)));
                error = string.Empty;
                return true;
            }

            /// <summary>
            /// Returns false only when the group is missing; the user name is appended as given.
            /// </summary>
            internal static bool AddUserToGroup(
                OrganizationInfo orgInfo, string group, string userToAdd)
            {
                OrganizationInfo.GroupInfo groupToUpdate = orgInfo.Groups.FirstOrDefault(
                    g => AreNamesEqual(g.Name, group));

                if (groupToUpdate == null)
                    return false;

                groupToUpdate.Users.Add(userToAdd);
                return true;
            }

            /// <summary>
            /// Same two-step check as RemoveGroupFromGroup but on the group's user list; the error
            /// string names the step that failed.
            /// </summary>
            internal static bool RemoveUserFromGroup(
                OrganizationInfo orgInfo, string group, string userToRemove, out string error)
            {
                OrganizationInfo.GroupInfo groupToUpdate = orgInfo.Groups.FirstOrDefault(
                    g => AreNamesEqual(g.Name, group));

                if (groupToUpdate == null)
                {
                    error = string.Format(
                        "Cannot remove user '{0}' from group '{1}'. Group '{1}' not found",
                        userToRemove, group);
                    return false;
                }

                if (!IsNameInList(groupToUpdate.Users, userToRemove))
                {
                    error = string.Format(
                        "Cannot remove user '{0}' from group '{1}'. User '{0}' not found on '{1}'",
                        userToRemove, group);
                    return false;
                }

                groupToUpdate.Users.RemoveAt(
                    groupToUpdate.Users.FindIndex(user => AreNamesEqual(user, userToRemove)));

                error = string.Empty;
                return true;
            }

            /// <summary>
            /// Builds group SecurityMembers for names containing the pattern, in stored order.
            /// </summary>
            internal static SecurityMember[] GetGroups(
                OrganizationInfo orgInfo, string pattern)
            {
                return orgInfo.Groups
                    .Where(group => NameContainsPattern(group.Name, pattern))
                    .Select(group => new SecurityMember(group.Name, true))
                    .ToArray();
            }

            /// <summary>
            /// Lists direct members only, users first and then subgroups; an unknown group yields
            /// an empty array rather than null.
            /// </summary>
            internal static SecurityMember[] GetGroupMembers(
                OrganizationInfo orgInfo, string name)
            {
                OrganizationInfo.GroupInfo groupToUpdate = orgInfo.Groups.FirstOrDefault(
                    group => AreNamesEqual(group.Name, name));

                if (groupToUpdate == null)
                    return Array.Empty<SecurityMember>();

                List<SecurityMember> result = new List<SecurityMember>();
                result.AddRange(groupToUpdate.Users.Select(user => new SecurityMember(user, false)));
                result.AddRange(groupToUpdate.Groups.Select(group => new SecurityMember(group, true)));
                return result.ToArray();
            }

            /// <summary>
            /// Searches users before groups and returns the stored spelling of the name.
            /// </summary>
            internal static SecurityMember GetSecurityMemberFromName(
                OrganizationInfo orgInfo, string name)
            {
                OrganizationInfo.UserInfo user = orgInfo.Users.FirstOrDefault(user => AreNamesEqual(user.Email, name));

                if (user != null)
                    return new SecurityMember(user.Email, false);

                OrganizationInfo.GroupInfo group = orgInfo.Groups.FirstOrDefault(group => AreNamesEqual(group.Name, name));

                if (group != null)
                    return new SecurityMember(group.Name, true);

                return null;
            }

            /// <summary>
            /// Users matching the pattern come first, then matching groups, each in stored order.
            /// </summary>
            internal static SecurityMember[] GetSecurityMembers(
                OrganizationInfo orgInfo, string pattern)
            {
                SecurityMember[] users = orgInfo.Users
                    .Where(user => NameContainsPattern(user.Email, pattern))
                    .Select(user => new SecurityMember(user.Email, false))
                    .ToArray();

                SecurityMember[] groups = orgInfo.Groups
                    .Where(group => NameContainsPattern(group.Name, pattern))
                    .Select(group => new SecurityMember(group.Name, true))
                    .ToArray();

                return users.Concat(groups).ToArray();
            }

            /// <summary>
            /// First user whose email equals the given name ignoring case, or null.
            /// </summary>
            internal static OrganizationInfo.UserInfo FindUser(
                OrganizationInfo orgInfo, string user)
            {
                return orgInfo.Users.FirstOrDefault(
                    theUser => AreNamesEqual(theUser.Email, user));
            }

            /// <summary>
            /// The flag selects which list is searched, so a name that is only a group is not found
            /// when a user is requested.
            /// </summary>
            internal static SEID GetSEIDFromName(OrganizationInfo orgInfo,
                string name, bool bIsGroup)
            {
                if (bIsGroup)
                {
                    OrganizationInfo.GroupInfo group = orgInfo.Groups.FirstOrDefault(
                        group => AreNamesEqual(group.Name, name));

                    if (group != null)
                        return new SEID(group.Name, true);

                    return null;
                }

                OrganizationInfo.UserInfo user = orgInfo.Users.FirstOrDefault(
                    user => AreNamesEqual(user.Email, name));

                if (user != null)
                    return new SEID (user.Email, false);

                return null;
            }

            /// <summary>
            /// Breadth-first walk up the nesting: start with groups that list the SEID directly,
            /// then repeatedly add groups whose subgroup lists contain any group found in the
            /// previous round.
            /// </summary>
            internal static SEID[] GetSEIDGroups(
                OrganizationInfo orgInfo, SEID seid)
            {
                HashSet<string> resultHS = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // For a group SEID the subgroup lists are searched, for a user SEID the user
                // lists, so one routine serves both kinds.
                List<string> groups = orgInfo.Groups
                    .Where(group => IsNameInList(seid.IsGroup ? group.Groups : group.Users, seid.Data))
                    .Select(group => group.Name).ToList();

                while (groups.Any())
                {
                    foreach (string group in groups)
                    {
                        resultHS.Add(group);
                    }

                    // Groups already collected are excluded, so each group is added once and the
                    // loop ends even if groups contain each other in a cycle.
                    groups = orgInfo.Groups
                        .Where(group => !resultHS.Contains(group.Name)
                                   && GroupContainsAnyGroup(group, groups))
                        .Select(group => group.Name).ToList();
                }

                return resultHS
                    .Select(group => new SEID(group, true))
                    .ToArray();
            }

            /// <summary>
            /// Builds user SecurityMembers for emails containing the pattern; the lambda parameter
            /// named group is a user record.
            /// </summary>
            internal static SecurityMember[] GetUsers(OrganizationInfo orgInfo, string pattern)
            {
                return orgInfo.Users
                    .Where(user => NameContainsPattern(user.Email, pattern))
                    .Select(group => new SecurityMember(group.Email, false))
                    .ToArray();
            }

            /// <summary>
            /// Replaces only the first matching entry, scanning from the start.
            /// </summary>
            static void UpdateMembers(List<string> members, string oldName, string newName)
            {
                for (int i = 0; i < members.Count; i++)
                {
                    if (!AreNamesEqual(members[i], oldName))
                        continue;

                    members[i] = newName;
                    return;
                }
            }

            /// <summary>
            /// Scans from the end and removes only the last matching entry.
            /// </summary>
            static void DeleteMember(List<string> members, string name)
            {
                for (int i = members.Count - 1; i >= 0; i--)
                {
                    if (!AreNamesEqual(members[i], name))
                        continue;

                    members.RemoveAt(i);
                    return;
                }
            }

            /// <summary>
            /// True when any subgroup of the group matches a name in the list, ignoring case.
            /// </summary>
            static bool GroupContainsAnyGroup(OrganizationInfo.GroupInfo group, List<string> groupsList)
            {
                return group.Groups.Any(innerGroup => IsNameInList(groupsList, innerGroup));
            }

            /// <summary>
            /// Ordinal case-insensitive equality; x must not be null because Equals is called on
            /// it.
            /// </summary>
            static bool AreNamesEqual(string x, string y)
            {
                return x.Equals(y, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Case-insensitive substring test; a null or empty pattern matches everything, so
            /// GetUsers(null) lists all users.
            /// </summary>
            static bool NameContainsPattern(string name, string pattern)
            {
                if (string.IsNullOrEmpty(pattern))
                    return true;

                return name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Case-insensitive membership test used for user and subgroup lists.
            /// </summary>
            static bool IsNameInList(List<string> list, string name)
            {
                return list.Contains(name, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Rejects a duplicate name with an error message and otherwise appends the provider;
            /// the name comparison is case-sensitive, so "Okta" and "okta" are distinct.
            /// </summary>
            internal static bool CreateAuthProvider(OrganizationInfo info, string providerName, string providerConfig, out string error)
            {
                error = string.Empty;

                // Provider lookups here call Equals on each stored name, which is ordinal and
                // case-sensitive.
                OrganizationInfo.AuthProvider authProvider = info.AuthProviders.FirstOrDefault(p => p.Name.Equals(providerName));

                if (authProvider != null)
                {
                    error = string.Format("The provider already exists {0}", providerName);
                    return false;
                }

                info.AuthProviders.Add(new OrganizationInfo.AuthProvider()
                {
                    Name = providerName,
                    Configuration = providerConfig
                });

                return true;
            }

            /// <summary>
            /// Replaces the configuration string of an existing provider in place; a missing
            /// provider gives an error and no change.
            /// </summary>
            internal static bool UpdateAuthProvider(OrganizationInfo info, string providerName, string providerConfig, out string error)
            {
                error = string.Empty;

                OrganizationInfo.AuthProvider authProvider = info.AuthProviders.FirstOrDefault(p => p.Name.Equals(providerName));

                if (authProvider == null)
                {
                    error = string.Format("The provider doesn't exist {0}", providerName);
                    return false;
                }

                authProvider.Configuration = providerConfig;
                return true;
            }

            /// <summary>
            /// Removes the first provider with exactly this name, or reports that it does not
            /// exist.
            /// </summary>
            internal static bool DeleteAuthProvider(OrganizationInfo info, string providerName, out string error)
            {
                error = string.Empty;

                OrganizationInfo.AuthProvider authProvider = info.AuthProviders.FirstOrDefault(p => p.Name.Equals(providerName));

                if (authProvider == null)
                {
                    error = string.Format("The provider doesn't exist {0}", providerName);
                    return false;
                }

                info.AuthProviders.Remove(authProvider);
                return true;
            }
        }

        /// <summary>
        /// Local password check against the stored one-way hash, for users not marked for
        /// AncientUnityId.
        /// </summary>
        private static class PlasticScmDotComUser
        {
            /// <summary>
            /// Returns false for marked users so the caller moves on to AncientUnityId; an empty
            /// stored hash throws invalid credentials instead of comparing.
            /// </summary>
            internal static bool AreValidCredentials(
                string clearPassword,
                string storedPassword)
            {
                // Checked before the empty test; IsCustomer calls Equals on the stored value, so
                // it must not be null here.
                if (AncientUnityId.IsCustomer(storedPassword))
                    return false;

                if (string.IsNullOrEmpty(storedPassword))
                    throw new CmException(UP_INVALID_CREDENTIALS);

                return IsValidPassword(
                    clearPassword,
                    storedPassword);
            }

            /// <summary>
            /// Hashes the clear password with the one-way cipher and compares it to the stored hash
            /// ignoring case.
            /// </summary>
            internal static bool IsValidPassword(string clearPassword, string storedPassword)
            {
                // The FIPS setting is read from the server configuration on every call, so the
                // hash mode follows the current configuration.
                string oneWayStoredPassword = CryptoServices.GetOneWayCipherPassword(clearPassword, ServerConf.Get().IsFIPSCompliant());

                return storedPassword.Equals(oneWayStoredPassword, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Fetches an organization's users, groups and auth providers by name; may return the
        /// shared OrganizationInfo.Empty instance, which the retry loop treats as not ready.
        /// </summary>
        public interface IGetOrganizationInfo
        {
            OrganizationInfo Get(string organization);
        }

        /// <summary>
        /// Persistence for the model; TryRead reports false when nothing usable is stored so the
        /// caller can fall back to a download.
        /// </summary>
        public interface IStoreOrganizationInfo
        {
            bool TryRead(out OrganizationInfo orgInfo);
            void Write(OrganizationInfo orgInfo);
        }

        /// <summary>
        /// Recomputes derived security data after membership changes, for one user or for all;
        /// receives this provider so it can query current memberships.
        /// </summary>
        public interface IUpdateSecurityInfo
        {
            void ForAllUsers(ISEIDProvider seidProvider);
            void ForUser(string user, ISEIDProvider seidProvider);
        }

        /// <summary>
        /// Remote checks used for users marked for AncientUnityId: a login with email and password,
        /// or validation of a bearer header.
        /// </summary>
        public interface IAncientUnityIdApi
        {
            bool Login(string email, string passwd, out string error);
            bool ValidateToken(string authHeaderValue, out string error);
        }

        /// <summary>
        /// One external token provider; IsProviderApplicable selects it by provider name and
        /// RefreshToken exchanges a refresh token for a new token and its lifetime.
        /// </summary>
        public interface IRefreshTokenApi
        {
            bool IsProviderApplicable(string ssoProvider);
            string GetProviderName();
            bool RefreshToken(
                string ssConfiguration,
                string refreshToken,
                out string newToken,
                out TimeSpan expiration,
                out string error);
        }

        /// <summary>
        /// Resolves a token to the remote user record; a null result or empty email means the user
        /// cannot be mapped.
        /// </summary>
        public interface IGetUnityUserInfo
        {
            UnityUserInfoResult Get(string unityToken);
        }

        /// <summary>
        /// Persists the model as three text files in the organization's config folder, one record
        /// per line, with ':' between fields and '%'-prefixed metadata fields.
        /// </summary>
        public class StoreOrganizationInfo : IStoreOrganizationInfo
        {
            /// <summary>
            /// File names combined with the organization id by
            /// CloudConfigFolder.GetOrganizationFilePath.
            /// </summary>
            public const string USERS_CONF = "users.conf";
            public const string GROUPS_CONF = "groups.conf";
            public const string AUTH_PROVIDERS_CONF = "authproviders.conf";
            const string GROUP_NAME_TOKEN = "@";
            const string UID_TOKEN = "%uid=";
            const string UGUID_TOKEN = "%uguid=";
            const char METADATA_PREFIX = '%';
            const char SEPARATOR = ':';

            /// <summary>
            /// Only computes the paths; no file is touched until TryRead or Write runs.
            /// </summary>
            public StoreOrganizationInfo(uint orgId)
            {
                mUsersConfFilePath = CloudConfigFolder.GetOrganizationFilePath(orgId, USERS_CONF);
                mGroupsConfFilePath = CloudConfigFolder.GetOrganizationFilePath(orgId, GROUPS_CONF);
                mAuthProvidersConfFilePath = CloudConfigFolder.GetOrganizationFilePath(orgId, AUTH_PROVIDERS_CONF);
            }

            /// <summary>
            /// Reads all three files; if any file is missing or holds a line that fails to parse,
            /// the whole read fails.
            /// </summary>
            bool IStoreOrganizationInfo.TryRead(out OrganizationInfo orgInfo)
            {
                List<OrganizationInfo.UserInfo> usersInfo = Read(
                        mUsersConfFilePath, UserInfoFromString);

                List<OrganizationInfo.GroupInfo> groupsInfo = Read(
                        mGroupsConfFilePath, GroupInfoFromString);

                List<OrganizationInfo.AuthProvider> authProvidersInfo = Read(
                        mAuthProvidersConfFilePath, AuthProviderFromString);

                // A partial model is never returned, so the caller either has all three lists or
                // falls back to a download.
                if (usersInfo == null
                    || groupsInfo == null
                    || authProvidersInfo == null)
                {
                    orgInfo = null;
                    return false;
                }

                orgInfo = new OrganizationInfo()
                {
                    Users = usersInfo,
                    Groups = groupsInfo,
                    AuthProviders = authProvidersInfo
                };

                return true;
            }

            /// <summary>
            /// Writes the three files one after another, each replaced as a whole; a failure
            /// partway can leave earlier files updated and later ones old.
            /// </summary>
            void IStoreOrganizationInfo.Write(OrganizationInfo orgInfo)
            {
                Write(
                    mUsersConfFilePath,
                    orgInfo.Users,
                    UserInfoToString);

                Write(
                    mGroupsConfFilePath,
                    orgInfo.Groups,
                    GroupInfoToString);

                // A null provider list is saved as an empty file, so the next TryRead still
                // succeeds with an empty list.
                Write(
                    mAuthProvidersConfFilePath,
                    orgInfo.AuthProviders ?? new List<OrganizationInfo.AuthProvider>(),
                    AuthProviderToString);
            }

            /// <summary>
            /// Parses every line with the supplied function; a missing file returns null, and the
            /// first line that parses to null is logged and makes the whole result null.
            /// </summary>
            static List<T> Read<T>(string path, Func<string, T> parseLine) where T : class
            {
                if (!File.Exists(path))
                    return null;

                List<T> result = new List<T>();

                using (FileStream stream = File.OpenRead(path))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    // Empty lines also go through the parser, which rejects them for every record
                    // type here, so a blank line makes the file unreadable.
                    while ((line = reader.ReadLine()) != null)
                    {
                        T lineAsT = parseLine(line);
                        if (lineAsT != null)
                        {
                            result.Add(lineAsT);
                            continue;
                        }

                        mLog.WarnFormat("Wrong line in '{0}': '{1}'", path, line);
                        return null;
                    }
                }

                return result;
            }

            /// <summary>
            /// Writes to a sibling ".tmp" file and then moves it over the target, so the target
            /// holds either the old or the complete new contents.
            /// </summary>
            static void Write<T>(string path, List<T> values, Func<T, string> serialize)
            {
                string tempPath = path + ".tmp";

                try
                {
                    using (FileStream stream = File.Create(tempPath))
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        foreach (T orgInfoData in values)
                            writer.WriteLine(serialize(orgInfoData));
                    }

                    // Overwriting move so an existing file is replaced in one step.
                    File.Move(tempPath, path, overwrite: true);
                }
                catch
                {
                    // Removes the partial temp file on any failure and rethrows, so a failed save
                    // leaves the previous file in place.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);

                    throw;
                }
            }

            /// <summary>
            /// Format is email:hash followed by optional metadata fields; for example email
            /// "user1", hash "H", UnityId "42" gives "user1:H:%uid=42".
            /// </summary>
            static string UserInfoToString(OrganizationInfo.UserInfo userInfo)
            {
                StringBuilder result = new StringBuilder();
                result.Append(userInfo.Email);
                result.Append(SEPARATOR);
                result.Append(userInfo.HashedPassword);

                // Empty ids are omitted entirely, so a user without them round-trips to null
                // fields.
                if (!string.IsNullOrEmpty(userInfo.UnityId))
                {
                    result.Append(SEPARATOR);
                    result.Append(UID_TOKEN);
                    result.Append(userInfo.UnityId);
                }

                if (!string.IsNullOrEmpty(userInfo.UnityGuid))
                {
                    result.Append(SEPARATOR);
                    result.Append(UGUID_TOKEN);
                    result.Append(userInfo.UnityGuid);
                }

                return result.ToString();
            }

            /// <summary>
            /// Parses email and hash from the first two fields; every further field must start with
            /// '%', and unrecognized '%' fields are ignored.
            /// </summary>
            static OrganizationInfo.UserInfo UserInfoFromString(string str)
            {
                string[] components = str.Split(SEPARATOR);

                // At least username and password are required
                if (components.Length < 2)
                    return null;

                string username = components[0];
                string password = components[1];

                if (string.IsNullOrEmpty(username))
                    return null;

                string unityId = null;
                string unityGuid = null;

                // Example: "user1:H:%uid=42:%uguid=g" gives UnityId "42" and UnityGuid "g";
                // "user1:H:extra" is rejected because "extra" lacks the '%' prefix.
                for (int i = 2; i < components.Length; i++)
                {
                    string field = components[i];

                    // An empty extra field, as produced by a trailing ':', also fails this test,
                    // so such a line is rejected.
                    if (field.Length == 0 || field[0] != METADATA_PREFIX)
                        return null;

                    string value;
                    if (TryParseKey(field, UID_TOKEN, out value))
                        unityId = value;
                    else if (TryParseKey(field, UGUID_TOKEN, out value))
                        unityGuid = value;
                }

                return new OrganizationInfo.UserInfo()
                {
                    Email = username,
                    HashedPassword = password,
                    UnityId = unityId,
                    UnityGuid = unityGuid,
                };
            }

            static string GroupInfoToString(OrganizationInfo.GroupInfo groupInfo)
            {
                StringBuilder result = new StringBuilder();
                result.Append(groupInfo.Name);
                result.Append(SEPARATOR);

                if (groupInfo.Users != null)
                {
                    foreach (string user in groupInfo.Users)
                    {
                        if (string.IsNullOrWhiteSpace(user))
                            continue;

                        result.Append(user);
                        result.Append(SEPARATOR);
                    }
                }

                if (groupInfo.Groups != null)
                {
                    foreach (string grp in groupInfo.Groups)
                    {
                        if (string.IsNullOrWhiteSpace(grp))
                            continue;

                        result.Append(GROUP_NAME_TOKEN);
                        result.Append(grp);
                        result.Append(SEPARATOR);
                    }
                }

                // Metadata fields are written after all members so the parser can tell them apart
                // by their '%' prefix.
                if (!string.IsNullOrEmpty(groupInfo.UnityId))
                {
                    result.Append(UID_TOKEN);
                    result.Append(groupInfo.UnityId);
                    result.Append(SEPARATOR);
                }

                if (!string.IsNullOrEmpty(groupInfo.UnityGuid))
                {
                    result.Append(UGUID_TOKEN);
                    result.Append(groupInfo.UnityGuid);
                    result.Append(SEPARATOR);
                }

                return result.ToString();
            }

            /// <summary>
            /// Splits on ':' dropping empty fields, so the trailing separator from
            /// GroupInfoToString disappears; the first field is the group name.
            /// </summary>
            static OrganizationInfo.GroupInfo GroupInfoFromString(string str)
            {
                string[] components = str.Split(
                    new char[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);

                // A leading ':' means an empty name; with empty fields dropped, the next field
                // would otherwise be taken as the name.
                if (components.Length == 0 || str[0] == SEPARATOR)
                    return null;

                List<string> users = new List<string>();
                List<string> groups = new List<string>();

                string unityId = null;
                string unityGuid = null;

                // Fields are classified in order: '%' metadata first, then plain user names, then
                // '@'-prefixed subgroup names with the prefix removed.
                for (int i = 1; i < components.Length; i++)
                {
                    string field = components[i];

                    if (field.Length > 0 && field[0] == METADATA_PREFIX)
                    {
                        string value;
                        if (TryParseKey(field, UID_TOKEN, out value))
                            unityId = value;
                        else if (TryParseKey(field, UGUID_TOKEN, out value))
                            unityGuid = value;

                        continue;
                    }

                    // Example: for "devs:user1:@qa:%uid=7:", "user1" becomes a user, "@qa" becomes
                    // subgroup "qa" and "%uid=7" sets UnityId to "7".
                    if (!field.StartsWith(GROUP_NAME_TOKEN))
                    {
                        users.Add(field);
                        continue;
                    }

                    groups.Add(field.Substring(1));
                }

                return new OrganizationInfo.GroupInfo()
                {
                    Name = components[0],
                    Users = users,
                    Groups = groups,
                    UnityId = unityId,
                    UnityGuid = unityGuid
                };
            }

            /// <summary>
            /// The configuration is stored as UTF-8 Base64, which contains no ':', so it always
            /// fits in the single field after the name; an empty configuration gives "name:".
            /// </summary>
            static string AuthProviderToString(OrganizationInfo.AuthProvider authProvider)
            {
                if (string.IsNullOrEmpty(authProvider.Configuration))
                    return authProvider.Name + SEPARATOR;

                return authProvider.Name +
                    SEPARATOR + Convert.ToBase64String(Encoding.UTF8.GetBytes(authProvider.Configuration));
            }

            /// <summary>
            /// Accepts "name", "name:" or "name:base64"; any line with more than two fields is
            /// rejected, which fails the whole file.
            /// </summary>
            static OrganizationInfo.AuthProvider AuthProviderFromString(string str)
            {
                string[] components = str.Split(SEPARATOR);

                if (components.Length < 1)
                    return null;

                string authProviderName = components[0];

                if (string.IsNullOrEmpty(authProviderName))
                    return null;

                // Reached for a bare name with no separator; the configuration becomes an empty
                // string.
                if (components.Length < 2)
                    return new OrganizationInfo.AuthProvider()
                    {
                        Name = components[0],
                        Configuration = string.Empty
                    };

                // For "name:" the second field is empty, and decoding empty Base64 yields no
                // bytes, so the configuration is again an empty string.
                if (components.Length == 2)
                    return new OrganizationInfo.AuthProvider()
                    {
                        Name = components[0],
                        Configuration = Encoding.UTF8.GetString(Convert.FromBase64String(components[1]))
                    };

                // Three or more fields cannot come from AuthProviderToString, so the line is
                // treated as corrupt.
                return null;
            }

            /// <summary>
            /// Succeeds only when the field starts with the key and something follows it; "%uid="
            /// alone returns false with value set to an empty string.
            /// </summary>
            static bool TryParseKey(string field, string key, out string value)
            {
                value = null;

                if (!field.StartsWith(key))
                    return false;

                value = field.Substring(key.Length);

                return !string.IsNullOrEmpty(value);
            }

            readonly string mUsersConfFilePath;
            readonly string mGroupsConfFilePath;
            readonly string mAuthProvidersConfFilePath;
        }

        /// <summary>
        /// Credential checks for users whose stored hash equals the marker derived from
        /// UNITY_PASSWORD_ID, and for passwords that are bearer headers; the decision is made by
        /// the remote IAncientUnityIdApi.
        /// </summary>
        static class AncientUnityId
        {
            /// <summary>
            /// Marked users always go to the remote check; other users are checked remotely only
            /// when the clear password starts with "Bearer ".
            /// </summary>
            internal static bool AreValidCredentials(
                string user,
                string clearPassword,
                string storedPassword,
                string organizationName,
                IAncientUnityIdApi ancientUnityIdApi)
            {
                // For marked users the stored hash carries no secret, so the remote service is the
                // only authority.
                if (IsCustomer(storedPassword))
                    return CheckLogin(
                        organizationName,
                        user,
                        clearPassword,
                        ancientUnityIdApi);

                // Unmarked users reach here after the local hash failed; a bearer-prefixed
                // password gets one more chance through CheckLogin.
                return IsToken(clearPassword)
                       && CheckLogin(
                           organizationName,
                           user,
                           clearPassword,
                           ancientUnityIdApi);
            }

            /// <summary>
            /// Compares the stored hash, ignoring case, with the precomputed one-way hash of
            /// UNITY_PASSWORD_ID.
            /// </summary>
            internal static bool IsCustomer(string password)
            {
                return password.Equals(
                    mUnityPaswordIdHash,
                    StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Tries bearer validation first when the password looks like a header, and falls back
            /// to a login with the email and the same string if that fails.
            /// </summary>
            static bool CheckLogin(
                string organization,
                string user,
                string clearPassword,
                IAncientUnityIdApi ancientUnityIdApi)
            {
                if (IsToken(clearPassword)
                    && ValidateToken(organization, clearPassword, ancientUnityIdApi))
                    return true;

                return Login(organization, user, clearPassword, ancientUnityIdApi);
            }

            /// <summary>
            /// Case-sensitive prefix test on "Bearer " including the trailing space.
            /// </summary>
            static bool IsToken(string password)
            {
                return password.StartsWith(BEARER_PREFIX);
            }

            /// <summary>
            /// Validates the whole header string remotely and logs the outcome, elapsed
            /// milliseconds and any error message.
            /// </summary>
            static bool ValidateToken(
                string organization,
                string bearerHeader,
                IAncientUnityIdApi ancientUnityIdApi)
            {
                int startTs = Environment.TickCount;

                bool result = ancientUnityIdApi.ValidateToken(
                    bearerHeader, out string error);

                mLog.DebugFormat(
                    "Org:{0}. Validate unity bearer token: {1}. {2} ms. {3}",
                    organization, result, Environment.TickCount - startTs, error);

                return result;
            }

            /// <summary>
            /// Remote login with email and clear password, logging the result, elapsed milliseconds
            /// and any error message.
            /// </summary>
            static bool Login(
                string organization,
                string user,
                string clearPassword,
                IAncientUnityIdApi ancientUnityIdApi)
            {
                int startTs = Environment.TickCount;

                bool result = ancientUnityIdApi.Login(user, clearPassword, out string error);

                mLog.DebugFormat(
                    "Org:{0}. User:{1}. Login to unity: {2}. {3} ms. {4}",
                    organization, user, result, Environment.TickCount - startTs, error);

                return result;
            }

            const string UNITY_PASSWORD_ID = "::unity::";
            const string BEARER_PREFIX = "Bearer ";

            /// <summary>
            /// Computed once when the class is first used, always with the FIPS flag false, so the
            /// marker does not change with the server's FIPS setting.
            /// </summary>
            static readonly string mUnityPaswordIdHash = CryptoServices.GetOneWayCipherPassword(
                UNITY_PASSWORD_ID, false);
        }
    }
}
