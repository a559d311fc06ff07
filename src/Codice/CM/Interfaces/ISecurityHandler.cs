/*
 * Declares the security operations. Permissions on an ObjectInfo are set per SEID with separate
 * granted, denied and override sets. Alongside them sit ACL inheritance, ownership and permission
 * checks, lookup of users and groups, user activation and passwords, and sign-in entry points.
 * Secured paths are scoped by RepId and branch ids, and access tokens have an allowlist of SEIDs.
 * Members are named by SEID, and GetSEID, GetNameFromSEID, GetNamesFromSEIDs and GetSEIDFromName
 * map between names and SEIDs.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ISecurityHandler
    {
        void SetPermissions(
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied);

        void RemovePermissions(
            ObjectInfo obj,
            SEID seid);

        /// <summary>
        /// Three results come back through out parameters: the ACL, the calculated entries and the
        /// bIsOwner flag.
        /// </summary>
        void CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner);

        void RemoveInheritance(
            ObjectInfo obj,
            bool bCopy);

        void AddInheritance(
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions);

        void ReplaceInheritance(
            ObjectInfo obj,
            ObjectInfo srcObj,
            ObjectInfo dstObj);

        long SetOwner(
            ObjectInfo obj,
            SEID owner);

        SEID GetOwner(
            ObjectInfo obj);

        bool CheckPermission(
            ObjectInfo obj,
            SEID seid,
            Permissions permissions);

        SecurityMember[] GetSecurityMembers(
            string pattern);

        SecurityMember[] GetUsers(
            string pattern);

        SecurityMember[] GetGroups(
            string pattern);

        /// <summary>
        /// solveGroupMembersRecursively chooses whether members of nested groups are resolved too.
        /// </summary>
        SecurityMember[] GetGroupMembers(
            string name,
            bool solveGroupMembersRecursively);

        SecurityMember GetSecurityMemberFromName(
            string name);

        SEID[] GetActiveUsers();

        SEID[] GetInactiveUsers();

        int GetMaxUserNumber();

        void ActivateUser(
            SEID seid);

        bool IsAdministrator(
            SEID seid);

        void DeactivateUser(
            SEID seid);

        void ChangeUserPassword(
            string oldPassword,
            string newPassword);

        OidcSignInInfo GetOidcSignInUrl(
            Guid state);

        SamlSignOnInfo GetSamlSignOnInfo(
            Guid id);

        SEID GetSEID(
            string user,
            string password);

        string GetNameFromSEID(
            SEID seid);

        string[] GetNamesFromSEIDs(
            SEID[] seids);

        /// <summary>
        /// A name may denote either a user or a group, so bIsGroup says which kind to look up.
        /// </summary>
        SEID GetSEIDFromName(
            string name,
            bool bIsGroup);

        /// <summary>
        /// Creation and search take path, tag and branch ids, while UpdateSecuredPath takes only
        /// the branch ids beside the secPathId.
        /// </summary>
        SecuredPathInfo CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            long[] brIds);

        SecuredPathInfo UpdateSecuredPath(
            RepId repId,
            long secPathId,
            long[] brIds);

        IList<SecuredPathInfo> GetSecuredPaths(
            RepId repId,
            string path,
            string tag,
            long[] brIds);

        SecuredPathInfo GetSecuredPath(
            RepId repId,
            long secPathId);

        void DeleteSecuredPath(
            RepId repId,
            long secPathId);

        IList<SecuredPathInfo> GetAllSecuredPaths(
            RepId repId);

        /// <summary>
        /// lifetime is a nullable TimeSpan, so callers may pass null.
        /// </summary>
        AccessTokenInfo CreateAccessToken(
            string description,
            TimeSpan? lifetime);

        List<AccessTokenInfo> ListAccessTokens(
            ListAccessTokensOptions options);

        /// <summary>
        /// Maps a token id back to a SEID.
        /// </summary>
        SEID RevealAccessToken(
            Guid accessTokenId);

        void RevokeAccessToken(
            Guid accessTokenId);

        void AddSeidsToAccessTokenAllowlist(
            List<SEID> seid);

        void RemoveSeidsFromAccessTokenAllowlist(
            List<SEID> seid);

        List<SEID> GetAccessTokenAllowlist();

        long GetLastTreesSecurityModifiedTime(
            RepId repId);
    }
}
