/*
 * Exposes an IServerSecurityHandler through the ISecurityHandler interface by filling in, on each
 * call, the values the server handler needs that ISecurityHandler callers do not supply. Every
 * member reads CmCallContext.Current for the organization name, user and machine name. It turns
 * the organization name into an id through Organizations.GetOrganizationIdFromName with
 * Organizations.GetIfConfigured(), then forwards that id with the caller's arguments to the
 * wrapped handler. Members that read or change ACLs, owners, permissions or secured paths also
 * pass the context's current transaction; the rest do not. Results and out values come back
 * unchanged.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.ExternalHandlerAdapters
{
    /// <summary>
    /// Adapter class to be able to use an instance of IServerSecurityHandler as
    /// an instance of ISecurityHandler.
    /// </summary>
    internal class SecurityHandlerServerAdapter : ISecurityHandler
    {
        /// <summary>
        /// Creates an instance of SecurityHandlerServerAdapter.
        /// </summary>
        /// <param name="serverSecurityHandler">
        /// The instance of IServerSecurityHandler.
        /// </param>
        internal SecurityHandlerServerAdapter(
            IServerSecurityHandler serverSecurityHandler)
        {
            // This handler is the only state the adapter keeps. Organization, user, machine and
            // transaction are read from the call context on each call rather than stored, so one
            // instance follows whatever context is current when a member runs.
            mServerSecurityHandler = serverSecurityHandler;
        }

        #region ISecurityHandler members

        /// <summary>
        /// Members are explicit interface implementations, so they can be reached only through an
        /// ISecurityHandler reference, not through a variable typed as
        /// SecurityHandlerServerAdapter.
        /// </summary>
        void ISecurityHandler.SetPermissions(
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            // The server handler takes the organization id first, then the caller's arguments in
            // their own order, then transaction, user and machine name. Keep this order: the four
            // Permissions arguments share one type, so a swap would still compile.
            mServerSecurityHandler.SetPermissions(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                seid,
                granted,
                denied,
                overrideGranted,
                overrideDenied,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.RemovePermissions(
            ObjectInfo obj,
            SEID seid)
        {
            // Same shape as SetPermissions without the permission masks. The organization id is
            // looked up again here rather than reused, so each call sees the organization of its
            // own context.
            mServerSecurityHandler.RemovePermissions(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                seid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The three out parameters go straight to the server handler, which C# requires to assign
        /// them; the adapter adds no defaults of its own.
        /// </summary>
        void ISecurityHandler.CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            // In the server call the out arguments come after transaction, user and machine name,
            // while in the interface they come right after obj.
            mServerSecurityHandler.CalculateAcl(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName(),
                out aclInfo,
                out calculatedPermissions,
                out bIsOwner);
        }

        void ISecurityHandler.RemoveInheritance(
            ObjectInfo obj,
            bool bCopy)
        {
            // The current transaction is passed along with the object and the bCopy flag, as for
            // every ACL-changing member here.
            mServerSecurityHandler.RemoveInheritance(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                bCopy,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.AddInheritance(
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions)
        {
            // Two ObjectInfo arguments of the same type, obj then parentAclOwnerObj, are kept in
            // the order received, so a swap at a call site would not be caught here.
            mServerSecurityHandler.AddInheritance(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                parentAclOwnerObj,
                bClearPermissions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.ReplaceInheritance(
            ObjectInfo obj,
            ObjectInfo srcObj,
            ObjectInfo dstObj)
        {
            // Three ObjectInfo arguments pass through in order obj, srcObj, dstObj; as with
            // AddInheritance, the compiler cannot tell them apart if they are swapped.
            mServerSecurityHandler.ReplaceInheritance(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                srcObj,
                dstObj,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        long ISecurityHandler.SetOwner(
            ObjectInfo obj,
            SEID owner)
        {
            // The long result comes back from the server handler as is; the adapter does not
            // interpret it.
            return mServerSecurityHandler.SetOwner(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                owner,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SEID ISecurityHandler.GetOwner(
          ObjectInfo obj)
        {
            // Although it is read-only, this call still passes the current transaction, like
            // CheckPermission and the secured-path getters; the user and group lookups further
            // down do not.
            return mServerSecurityHandler.GetOwner(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        bool ISecurityHandler.CheckPermission(
            ObjectInfo obj,
            SEID seid,
            Permissions permissions)
        {
            // The permission answer comes only from the server handler; the adapter adds no check
            // of its own, such as an administrator shortcut.
            return mServerSecurityHandler.CheckPermission(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                obj,
                seid,
                permissions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecurityMember[] ISecurityHandler.GetSecurityMembers(string pattern)
        {
            // From here through GetAccessTokenAllowlist, and again for
            // GetLastTreesSecurityModifiedTime, no transaction is passed. Only the organization
            // id, the caller's arguments, user and machine name are sent.
            return mServerSecurityHandler.GetSecurityMembers(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                pattern,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecurityMember[] ISecurityHandler.GetUsers(string pattern)
        {
            // pattern is forwarded untouched, including null or empty; any matching rules belong
            // to the server handler.
            return mServerSecurityHandler.GetUsers(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                pattern,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecurityMember[] ISecurityHandler.GetGroups(string pattern)
        {
            // Built exactly like GetUsers; only the server method called differs.
            return mServerSecurityHandler.GetGroups(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                pattern,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecurityMember[] ISecurityHandler.GetGroupMembers(
            string name, bool solveGroupMembersRecursively)
        {
            // solveGroupMembersRecursively is passed straight through; any recursion over nested
            // groups happens inside the server handler.
            return mServerSecurityHandler.GetGroupMembers(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                name,
                solveGroupMembersRecursively,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecurityMember ISecurityHandler.GetSecurityMemberFromName(string name)
        {
            // Single-name counterpart of GetSecurityMembers, built from the same organization,
            // user and machine values.
            return mServerSecurityHandler.GetSecurityMemberFromName(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                name,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SEID[] ISecurityHandler.GetActiveUsers()
        {
            // With no caller arguments, the call context alone decides which organization's active
            // users are returned.
            return mServerSecurityHandler.GetActiveUsers(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SEID[] ISecurityHandler.GetInactiveUsers()
        {
            // Mirrors GetActiveUsers with the same inputs; only the server method differs.
            return mServerSecurityHandler.GetInactiveUsers(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        int ISecurityHandler.GetMaxUserNumber()
        {
            // The int comes from the server handler for the resolved organization; the adapter
            // does no counting of its own.
            return mServerSecurityHandler.GetMaxUserNumber(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.ActivateUser(SEID seid)
        {
            // ActivateUser, IsAdministrator and DeactivateUser send the target seid plus the
            // calling user from the context, so the server handler receives both who acts and whom
            // the action concerns.
            mServerSecurityHandler.ActivateUser(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                seid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        bool ISecurityHandler.IsAdministrator(SEID seid)
        {
            return mServerSecurityHandler.IsAdministrator(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                seid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.DeactivateUser(SEID seid)
        {
            mServerSecurityHandler.DeactivateUser(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
               seid,
               CmCallContext.Current.GetUser(),
               CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.ChangeUserPassword(
            string oldPassword,
            string newPassword)
        {
            // Only the old and new passwords are forwarded and the account is not an argument, so
            // the only identity the server handler receives is the user taken from the call
            // context.
            mServerSecurityHandler.ChangeUserPassword(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
               oldPassword,
               newPassword,
               CmCallContext.Current.GetUser(),
               CmCallContext.Current.GetMachineName());
        }

        OidcSignInInfo ISecurityHandler.GetOidcSignInUrl(Guid state)
        {
            // The state Guid is forwarded unchanged, and the OidcSignInInfo returned is whatever
            // the server handler builds for the resolved organization.
            return mServerSecurityHandler.GetOidcSignInUrl(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                state,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SamlSignOnInfo ISecurityHandler.GetSamlSignOnInfo(Guid id)
        {
            // The id Guid is forwarded unchanged, like the state in GetOidcSignInUrl.
            return mServerSecurityHandler.GetSamlSignOnInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                id,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SEID ISecurityHandler.GetSEID(string user, string password)
        {
            // The only member that also sends CmCallContext.Current.GetFullVersion(), placed after
            // the machine name. Here user and password are the credentials to resolve, separate
            // from the context user passed beside them.
            return mServerSecurityHandler.GetSEID(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                user,
                password,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());
        }

        string ISecurityHandler.GetNameFromSEID(SEID seid)
        {
            // The seid is translated by the server handler within the organization resolved from
            // the context.
            return mServerSecurityHandler.GetNameFromSEID(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                seid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        string[] ISecurityHandler.GetNamesFromSEIDs(SEID[] seids)
        {
            // The array goes in and an array comes out with no per-element work in the adapter, so
            // null or empty arrays reach the server handler as they are.
            return mServerSecurityHandler.GetNamesFromSEIDs(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                seids,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SEID ISecurityHandler.GetSEIDFromName(
            string name, bool bIsGroup)
        {
            // name and bIsGroup are forwarded as a pair; the adapter does no lookup of its own.
            return mServerSecurityHandler.GetSEIDFromName(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                name,
                bIsGroup,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecuredPathInfo ISecurityHandler.CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            long[] brIds)
        {
            // Secured-path members pass the RepId, path data and branch id arrays together with
            // the current transaction, so create, update, lookup and delete of secured paths all
            // go through the context's transaction.
            return mServerSecurityHandler.CreateSecuredPath(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                path,
                tag,
                brIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecuredPathInfo ISecurityHandler.UpdateSecuredPath(
            RepId repId,
            long secPathId,
            long[] brIds)
        {
            // secPathId selects the secured path within repId; brIds is forwarded as given,
            // including null or empty.
            return mServerSecurityHandler.UpdateSecuredPath(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                secPathId,
                brIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        IList<SecuredPathInfo> ISecurityHandler.GetSecuredPaths(
            RepId repId,
            string path,
            string tag,
            long[] brIds)
        {
            // Takes the same arguments as CreateSecuredPath but returns a list, handed back from
            // the server handler without filtering.
            return mServerSecurityHandler.GetSecuredPaths(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                path,
                tag,
                brIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SecuredPathInfo ISecurityHandler.GetSecuredPath(RepId repId,
            long secPathId)
        {
            // A single secured path is looked up by repId and secPathId, under the current
            // transaction.
            return mServerSecurityHandler.GetSecuredPath(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                secPathId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.DeleteSecuredPath(RepId repId,
            long secPathId)
        {
            // Deletion goes through the current transaction like the other secured-path changes,
            // and nothing is returned.
            mServerSecurityHandler.DeleteSecuredPath(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                secPathId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        IList<SecuredPathInfo> ISecurityHandler.GetAllSecuredPaths(
            RepId repId)
        {
            // Whole-repository variant: only repId is given, with no path, tag or branch filter.
            return mServerSecurityHandler.GetAllSecuredPaths(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        AccessTokenInfo ISecurityHandler.CreateAccessToken(string description, TimeSpan? lifetime)
        {
            // A null lifetime is passed on as null; if a default lifetime applies, the server
            // handler chooses it.
            return mServerSecurityHandler.CreateAccessToken(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                description,
                lifetime,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        List<AccessTokenInfo> ISecurityHandler.ListAccessTokens(ListAccessTokensOptions options)
        {
            // The options object is forwarded as is, and the List returned is the server handler's
            // own.
            return mServerSecurityHandler.ListAccessTokens(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                options,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SEID ISecurityHandler.RevealAccessToken(Guid accessTokenId)
        {
            // The SEID for the given token id is returned directly from the server handler.
            return mServerSecurityHandler.RevealAccessToken(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                accessTokenId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.RevokeAccessToken(Guid accessTokenId)
        {
            // Revocation takes only the token id plus context values and returns nothing.
            mServerSecurityHandler.RevokeAccessToken(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                accessTokenId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.AddSeidsToAccessTokenAllowlist(List<SEID> seid)
        {
            // The list named seid carries several SEIDs and is passed whole, not element by
            // element.
            mServerSecurityHandler.AddSeidsToAccessTokenAllowlist(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                seid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void ISecurityHandler.RemoveSeidsFromAccessTokenAllowlist(List<SEID> seid)
        {
            // Counterpart of AddSeidsToAccessTokenAllowlist with the same inputs.
            mServerSecurityHandler.RemoveSeidsFromAccessTokenAllowlist(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                seid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        List<SEID> ISecurityHandler.GetAccessTokenAllowlist()
        {
            // With no caller arguments, the context's organization decides which allowlist is
            // returned.
            return mServerSecurityHandler.GetAccessTokenAllowlist(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        long ISecurityHandler.GetLastTreesSecurityModifiedTime(RepId repId)
        {
            // This call is scoped to a repository, yet it is sent without the current transaction,
            // unlike the secured-path members above.
            return mServerSecurityHandler.GetLastTreesSecurityModifiedTime(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        #endregion ISecurityHandler members

        /// <summary>
        /// Set once in the constructor and never reassigned here; every interface member delegates
        /// to it.
        /// </summary>
        private IServerSecurityHandler mServerSecurityHandler;
    }
}
