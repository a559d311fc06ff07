/*
 * Declares access control, users and groups, sign-in, secured paths and access tokens for the
 * server, as an interface that inherits Codice.CM.Server.ICmService. Every method takes the
 * organization id first, plus the caller's SEID and the client machine name. ACL, owner and
 * secured path operations also take a transaction Guid. User, group, token, sign-in and tree-time
 * calls do not.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerSecurityHandler : Codice.CM.Server.ICmService
    {
        /// <summary>
        /// Sets four Permissions values for one SEID on one object: a granted and denied pair, and
        /// a second granted and denied pair for override.
        /// </summary>
        void SetPermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            Guid trId,
            SEID user,
            string clientMachine);

        void RemovePermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns its results through three out parameters placed after clientMachine: the
        /// AclInfo, the calculated entries as an array, and a bIsOwner flag.
        /// </summary>
        void CalculateAcl(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            string clientMachine,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner);

        /// <summary>
        /// Removing inheritance takes a bCopy flag. AddInheritance instead takes bClearPermissions
        /// and names the parent ACL owner object.
        /// </summary>
        void RemoveInheritance(
            uint orgId,
            ObjectInfo obj,
            bool bCopy,
            Guid trId,
            SEID user,
            string clientMachine);

        void AddInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes three objects: the target, and a src and dst pair.
        /// </summary>
        void ReplaceInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo src,
            ObjectInfo dst,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a long, unlike the permission setters, which return nothing.
        /// </summary>
        long SetOwner(
            uint orgId,
            ObjectInfo obj,
            SEID owner,
            Guid trId,
            SEID user,
            string clientMachine);

        SEID GetOwner(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            string clientMachine);

        bool CheckPermission(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions permissions,
            Guid trId,
            SEID user,
            string clientMachine);

        SecurityMember[] GetUsers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine);

        SecurityMember[] GetGroups(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Unlike GetUsers and GetGroups, this takes an exact group name rather than a pattern,
        /// plus a flag for recursive resolution.
        /// </summary>
        SecurityMember[] GetGroupMembers(
            uint orgId,
            string name,
            bool solveGroupMembersRecursively,
            SEID user,
            string clientMachine);

        SecurityMember[] GetSecurityMembers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine);

        SecurityMember GetSecurityMemberFromName(
            uint orgId,
            string name,
            SEID user,
            string clientMachine);

        SEID[] GetActiveUsers(
            uint orgId,
            SEID user,
            string clientMachine);

        SEID[] GetInactiveUsers(
            uint orgId,
            SEID user,
            string clientMachine);

        void ActivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        bool IsAdministrator(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        void DeactivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        void ChangeUserPassword(
            uint orgId,
            string oldPassword,
            string newPassword,
            SEID user,
            string clientMachine);

        OidcSignInInfo GetOidcSignInUrl(
            uint orgId,
            Guid state,
            SEID user,
            string clientMachine);

        SamlSignOnInfo GetSamlSignOnInfo(
            uint orgId,
            Guid id,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a user name and password alongside the caller's SEID. Its short fullVersion comes
        /// after clientMachine.
        /// </summary>
        SEID GetSEID(
            uint orgId,
            string userName,
            string password,
            SEID user,
            string clientMachine,
            short fullVersion);

        string GetNameFromSEID(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Batch form of GetNameFromSEID: an array of SEIDs goes in and an array of names comes
        /// out.
        /// </summary>
        string[] GetNamesFromSEIDs(
            uint orgId,
            SEID[] seids,
            SEID user,
            string clientMachine);

        SEID GetSEIDFromName(
            uint orgId,
            string name,
            bool bIsGroup,
            SEID user,
            string clientMachine);

        int GetMaxUserNumber(
            uint orgId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the path and tag as strings and the brIds as an array of longs. The result is the
        /// created SecuredPathInfo.
        /// </summary>
        SecuredPathInfo CreateSecuredPath(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// An update names the secured path by its long id and passes a new brIds array. It carries
        /// no path or tag.
        /// </summary>
        SecuredPathInfo UpdateSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Filters by path, tag and brIds and returns a list. GetAllSecuredPaths takes only the
        /// repository.
        /// </summary>
        IList<SecuredPathInfo> GetSecuredPaths(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine);

        SecuredPathInfo GetSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId,
            SEID user,
            string clientMachine);

        IList<SecuredPathInfo> GetAllSecuredPaths(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The lifetime is a nullable TimeSpan, so a caller can pass none.
        /// </summary>
        AccessTokenInfo CreateAccessToken(
            uint orgId,
            string description,
            TimeSpan? lifetime,
            SEID user,
            string clientMachine);

        List<AccessTokenInfo> ListAccessTokens(
            uint orgId,
            ListAccessTokensOptions options,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a token's Guid and returns a SEID.
        /// </summary>
        SEID RevealAccessToken(
            uint orgId,
            Guid accessTokenId,
            SEID user,
            string clientMachine);

        void RevokeAccessToken(
            uint orgId,
            Guid accessTokenId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Adding to and removing from the allowlist both take a List&lt;SEID&gt;, so changes come
        /// in batches.
        /// </summary>
        void AddSeidsToAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine);

        void RemoveSeidsFromAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine);

        List<SEID> GetAccessTokenAllowlist(
            uint orgId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a long time value for one repository and takes no transaction Guid.
        /// </summary>
        long GetLastTreesSecurityModifiedTime(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);
    }
}
