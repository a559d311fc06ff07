/*
 * Wraps the server's security, secured-path, access-token, tree-security and replication entry
 * points. Each call goes to mSecurityHandler or mReplicationHandler; when that throws
 * CmSecurityException, the wrapper reports it through a notification hook and then rethrows the
 * same exception. The hook depends on the call's scope: OnSecurityException for calls on an
 * ObjectInfo, OnRepositorySecurityException for calls tied to a RepId, and
 * OnServerSecurityException for organization-wide calls. StartGetPackage also runs the replication
 * read-before triggers for the target branch before starting the transfer, and skips them on a
 * retried call whose operation is already running. On a multi-instance server, replication calls
 * whose transaction id is not known locally are first offered to the other instances through
 * IForwardHandler, and the start methods register every transaction id they return so those offers
 * can be answered.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.CM.Server.Replication;
using PlasticPipe.Server;

namespace Codice.CM.Server
{
    public partial class TriggerInterceptor
        : BaseInterceptor,
        IServerItemHandler, IServerRepositoryHandler, IServerBranchHandler,
        IServerMarkerHandler, IServerLinkHandler, IServerSecurityHandler, IServerInfoHandler,
        IServerReplicationHandler, IServerAttributeHandler, IServerTriggerHandler,
        IServerLockHandler, IServerReviewHandler, IInternalServerHandler, IForwardHandler,
        IServerCloudWorkspaceHandler, IServerSubscriptionHandler
    {
        //SECURITY MANAGEMENT...////////////////////////////////////////////////////
        public void AddInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Only CmSecurityException is intercepted. Any other exception reaches the caller
            // without passing through the notification hook.
            try
            {
                // All of the work is done by mSecurityHandler. This wrapper adds no checks of its
                // own on obj, parentAclOwnerObj or bClearPermissions.
                mSecurityHandler.AddInheritance(orgId, obj, parentAclOwnerObj, bClearPermissions,
                        trId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                // The repository id and repository type are both derived from obj, so the failure
                // is reported against the repository that owns the object rather than server-wide.
                OnSecurityException(orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    e1, user, clientMachine);
                // A bare throw rethrows the original exception with its stack trace intact. The
                // hook only observes the failure; it never replaces or swallows it.
                throw;
            }
        }

        /// <summary>
        /// obj, src and dst are passed unchanged to mSecurityHandler. A security failure is
        /// reported using obj alone, so the repositories of src and dst never appear in the
        /// notification.
        /// </summary>
        public void ReplaceInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo src,
            ObjectInfo dst,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mSecurityHandler.ReplaceInheritance(orgId, obj, src, dst, trId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnSecurityException(orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The long result is whatever mSecurityHandler.SetOwner returns. The wrapper only reports
        /// security failures against obj's repository.
        /// </summary>
        public long SetOwner(
            uint orgId,
            ObjectInfo obj,
            SEID owner,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.SetOwner(orgId, obj, owner, trId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnSecurityException(orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The owner SEID comes straight from mSecurityHandler. A CmSecurityException is reported
        /// against obj's repository and then rethrown.
        /// </summary>
        public SEID GetOwner(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetOwner(orgId, obj, trId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnSecurityException(orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// seid is passed separately from user, but the notification always receives user and never
        /// seid. A false result is an ordinary return and triggers no notification; only a thrown
        /// CmSecurityException does.
        /// </summary>
        public bool CheckPermission(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions permissions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.CheckPermission(orgId,
                    obj, seid, permissions, trId,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnSecurityException(orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Member lookups carry no repository. Failures therefore go through
        /// OnServerSecurityException with only the organization id, the caller and the machine.
        /// </summary>
        public SecurityMember[] GetSecurityMembers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetSecurityMembers(orgId, pattern, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// pattern is handed to mSecurityHandler unchanged, so any matching against it happens
        /// there. This wrapper neither validates it nor treats null or empty specially.
        /// </summary>
        public SecurityMember[] GetUsers(uint orgId, string pattern, SEID user, string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetUsers(orgId, pattern, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Works the same way as GetUsers: pattern is forwarded as is, and security failures are
        /// reported server-wide.
        /// </summary>
        public SecurityMember[] GetGroups(uint orgId, string pattern, SEID user, string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetGroups(orgId, pattern, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The solveGroupMembersRecursively flag is forwarded untouched, so mSecurityHandler alone
        /// decides how group membership is expanded.
        /// </summary>
        public SecurityMember[] GetGroupMembers(
            uint orgId,
            string name,
            bool solveGroupMembersRecursively,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetGroupMembers(orgId, name, solveGroupMembersRecursively, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The wrapper neither checks nor replaces the returned member. Whatever mSecurityHandler
        /// returns for a name it cannot resolve reaches the caller as is.
        /// </summary>
        public SecurityMember GetSecurityMemberFromName(
            uint orgId,
            string name,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetSecurityMemberFromName(orgId, name, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// In cloud mode (IsCloud2) the call is refused before it reaches mSecurityHandler. The
        /// NotSupportedException is thrown outside the try block, so it never goes through the
        /// notification hook.
        /// </summary>
        public SEID[] GetActiveUsers(uint orgId, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("The active user list is not available in Plastic Cloud");

            try
            {
                return mSecurityHandler.GetActiveUsers(orgId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Unlike GetActiveUsers, cloud mode gets an empty array here rather than an exception.
        /// Callers receive zero entries from this branch, never null, and can keep going.
        /// </summary>
        public SEID[] GetInactiveUsers(uint orgId, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                return new SEID[0];

            try
            {
                return mSecurityHandler.GetInactiveUsers(orgId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Refused in cloud mode with NotSupportedException. The exception is raised before the
        /// try, so it is not reported as a security failure.
        /// </summary>
        public void ActivateUser(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("Users cannot be activated in Plastic Cloud");

            try
            {
                mSecurityHandler.ActivateUser(orgId, seid, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// This call has no cloud check, unlike the user activation calls next to it, and always
        /// reaches mSecurityHandler.
        /// </summary>
        public bool IsAdministrator(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            try
            {
                return mSecurityHandler.IsAdministrator(orgId, seid, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Mirrors ActivateUser: it is refused in cloud mode before the try, and otherwise
        /// delegated with server-wide failure reporting.
        /// </summary>
        public void DeactivateUser(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("Users cannot be deactivated in Plastic Cloud");

            try
            {
                mSecurityHandler.DeactivateUser(orgId, seid, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Both passwords go to mSecurityHandler untouched. They are not given to the notification
        /// hook, which receives only the organization, the exception, the caller and the machine.
        /// </summary>
        public void ChangeUserPassword(
            uint orgId,
            string oldPassword,
            string newPassword,
            SEID user,
            string clientMachine)
        {
            try
            {
                mSecurityHandler.ChangeUserPassword(orgId,
                    oldPassword, newPassword, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The state Guid is passed through unchanged. The returned sign-in info is produced
        /// entirely by mSecurityHandler.
        /// </summary>
        public OidcSignInInfo GetOidcSignInUrl(
            uint orgId,
            Guid state,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetOidcSignInUrl(orgId, state,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The id Guid is forwarded as is. The returned sign-on info comes straight from
        /// mSecurityHandler, and failures are reported server-wide.
        /// </summary>
        public SamlSignOnInfo GetSamlSignOnInfo(
            uint orgId,
            Guid id,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetSamlSignOnInfo(orgId, id,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// userName, password and clientBuildNumber are forwarded together. If this fails, the hook
        /// receives the caller's SEID in user, never userName or password.
        /// </summary>
        public SEID GetSEID(
            uint orgId,
            string userName,
            string password,
            SEID user,
            string clientMachine,
            short clientBuildNumber)
        {
            try
            {
                return mSecurityHandler.GetSEID(orgId, userName,
                    password, user, clientMachine, clientBuildNumber);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// bIsGroup is forwarded without interpretation. name and bIsGroup together form the lookup
        /// that mSecurityHandler resolves.
        /// </summary>
        public SEID GetSEIDFromName(
            uint orgId,
            string name,
            bool bIsGroup,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetSEIDFromName(orgId, name, bIsGroup, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Resolves a single SEID through mSecurityHandler. The returned string is passed back
        /// without any check for null or empty.
        /// </summary>
        public string GetNameFromSEID(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetNameFromSEID(orgId, seid, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The whole array is resolved in one delegated call. A single CmSecurityException fails
        /// the entire batch, and no partial name list is returned.
        /// </summary>
        public string[] GetNamesFromSEIDs(
            uint orgId,
            SEID[] seids,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetNamesFromSEIDs(orgId, seids, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns mSecurityHandler's number as is. The wrapper applies no cloud-mode special case
        /// here.
        /// </summary>
        public int GetMaxUserNumber(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetMaxUserNumber(orgId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        //Secured paths
        public SecuredPathInfo CreateSecuredPath(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // A secured path belongs to one repository. Every call in this group therefore reports
            // failures through OnRepositorySecurityException using the repId it was given.
            try
            {
                // path, tag and the brIds array go to mSecurityHandler unchanged; this layer
                // validates none of them.
                return mSecurityHandler.CreateSecuredPath(
                    orgId,
                    repId,
                    path,
                    tag,
                    brIds,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                // The repId argument is reported directly, unlike the ObjectInfo-based calls above
                // that have to derive it.
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The secured path is identified by secPathId, and only brIds is forwarded as new data.
        /// Path and tag cannot be changed through this entry point.
        /// </summary>
        public SecuredPathInfo UpdateSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Works the same as creation: the call is delegated, and a security failure is
            // reported against repId before being rethrown.
            try
            {
                return mSecurityHandler.UpdateSecuredPath(
                    orgId,
                    repId,
                    secPathId,
                    brIds,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Takes the same path, tag and brIds arguments as creation. The returned list is produced
        /// by mSecurityHandler without any filtering here.
        /// </summary>
        public IList<SecuredPathInfo> GetSecuredPaths(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetSecuredPaths(
                    orgId,
                    repId,
                    path,
                    tag,
                    brIds,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Looks up a single secured path by secPathId. The wrapper does not check the result for
        /// null.
        /// </summary>
        public SecuredPathInfo GetSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetSecuredPath(
                    orgId,
                    repId,
                    secPathId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Has no path, tag or branch filter. Whatever mSecurityHandler returns for the whole
        /// repository is passed back unchanged.
        /// </summary>
        public IList<SecuredPathInfo> GetAllSecuredPaths(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetAllSecuredPaths(
                    orgId,
                    repId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Deletes by secPathId. If the delete fails with a security error, the failure is reported
        /// against repId and then rethrown.
        /// </summary>
        public void DeleteSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mSecurityHandler.DeleteSecuredPath(
                    orgId,
                    repId,
                    secPathId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        //access tokens

        public AccessTokenInfo CreateAccessToken(
            uint orgId,
            string description,
            TimeSpan? lifetime,
            SEID user,
            string clientMachine)
        {
            // Access tokens are organization-wide. This group therefore reports failures through
            // OnServerSecurityException, with no repository attached.
            try
            {
                // A null lifetime is passed on as null, so its meaning is decided by
                // mSecurityHandler.
                return mSecurityHandler.CreateAccessToken(orgId, description, lifetime,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// options is forwarded unchanged, and the returned list comes straight from
        /// mSecurityHandler.
        /// </summary>
        public List<AccessTokenInfo> ListAccessTokens(
            uint orgId,
            ListAccessTokensOptions options,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.ListAccessTokens(orgId, options,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns the SEID that mSecurityHandler associates with accessTokenId. Security failures
        /// are reported server-wide before being rethrown.
        /// </summary>
        public SEID RevealAccessToken(
            uint orgId,
            Guid accessTokenId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.RevealAccessToken(orgId, accessTokenId,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Revokes by token id. This layer does not look the token up first.
        /// </summary>
        public void RevokeAccessToken(
            uint orgId,
            Guid accessTokenId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mSecurityHandler.RevokeAccessToken(orgId, accessTokenId,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The seids list is forwarded whole in one call. Duplicate or empty lists are not screened
        /// here.
        /// </summary>
        public void AddSeidsToAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine)
        {
            try
            {
                mSecurityHandler.AddSeidsToAccessTokenAllowlist(orgId, seids,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Counterpart of the add call: the whole list goes to mSecurityHandler, and a security
        /// failure aborts it with no partial handling here.
        /// </summary>
        public void RemoveSeidsFromAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine)
        {
            try
            {
                mSecurityHandler.RemoveSeidsFromAccessTokenAllowlist(orgId, seids,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The allowlist is returned exactly as mSecurityHandler builds it.
        /// </summary>
        public List<SEID> GetAccessTokenAllowlist(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mSecurityHandler.GetAccessTokenAllowlist(orgId,
                    user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        // TREESECURITY

        public long GetLastTreesSecurityModifiedTime(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            // The long result is passed back unchanged. Failures are reported against repId, since
            // the value is per repository.
            try
            {
                return mSecurityHandler.GetLastTreesSecurityModifiedTime(
                    orgId, repId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(orgId, repId, e1, user, clientMachine);
                throw;
            }
        }

        //REPLICATION...////////////////////////////////////////////////////////////////////

        public Guid StartGetPackage(
            uint orgId,
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParams,
            int maxPackageVersionSupported,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // Credentials may be null. seid then stays null, and null is what the branch lookup,
            // the triggers and the notification hooks receive as the user.
            SEID seid = credentials != null ? credentials.User : null;

            try
            {
                PlasticMethodCall callMethod;
                // The returned bool is ignored. The retry check and the triggers both receive
                // whatever value this call leaves in callMethod.
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out callMethod);

                // A retried call for a transaction whose FetchPackageOperation is already running
                // returns the same trId. It runs no triggers and starts no second transfer, so the
                // retry attaches to the existing operation.
                if (IsRetryCallAndOperationAlreadyLaunched(
                    trId, typeof(FetchPackageOperation), "FetchPackageOperation", callMethod))
                {
                    // The id is registered again on the retry path. This instance then treats the
                    // trId as known, and later status, chunk and cancel calls for it are handled
                    // locally instead of being forwarded.
                    if (ServerConf.Get().IsMultiInstanceServer())
                        MultiIntanceRunningOperation.RegisterMainOrSubOperation(trId);

                    return trId;
                }

                // The branch handler is resolved by the service name "BranchHandler" and used
                // through IServerBranchHandler to turn the branch Guid into branch info for the
                // triggers.
                var branchHandler = (IServerBranchHandler)
                    ServiceGarage.Get().FindExternalService("BranchHandler");

                // The read-before triggers run before the package is started. If the branch lookup
                // or a trigger throws, mReplicationHandler.StartGetPackage is never reached and no
                // operation is registered.
                TriggerManager.RunReplicationReadBeforeTriggers(
                    orgId,
                    branchHandler.GetBranchInfo(orgId, repInfo.Id, branch, trId, seid, clientMachine),
                    repInfo,
                    trId,
                    seid,
                    clientMachine,
                    callMethod);

                // trId is replaced by the handler's return value. That value, not the incoming
                // one, is what gets registered and returned to the client.
                trId = mReplicationHandler.StartGetPackage(
                    orgId,
                    repInfo,
                    branch,
                    replicationParams,
                    maxPackageVersionSupported,
                    trId,
                    credentials,
                    clientMachine,
                    clientVersion);

                // On a multi-instance server the id is registered here. Follow-up calls landing on
                // this instance then recognise it, and forwarded calls from other instances are
                // accepted by the IForwardHandler methods.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterMainOrSubOperation(trId);

                return trId;
            }
            catch (CmSecurityAclException e1)
            {
                // An ACL failure carries its own RepId, which is reported instead of repInfo.Id.
                // This clause comes first, so such failures never reach the general clause below.
                OnRepositorySecurityException(
                    orgId,
                    e1.RepId,
                    e1,
                    seid,
                    clientMachine);
                throw;
            }
            catch (CmSecurityException e1)
            {
                // Any other CmSecurityException raised in the try, including one from the branch
                // lookup or the triggers, is reported against the repository being replicated.
                OnRepositorySecurityException(
                    orgId,
                    repInfo.Id,
                    e1,
                    seid,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// An explicit interface implementation, reachable only through IServerReplicationHandler.
        /// Unlike the package transfer calls, it is never forwarded to other instances, and it
        /// reports failures server-wide.
        /// </summary>
        int IServerReplicationHandler.GetMaxPackageVersionSupported(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetMaxPackageVersionSupported(orgId, trId, user, clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnServerSecurityException(orgId, e1, user, clientMachine);
                throw;
            }
        }

        ReplicationStatus IServerReplicationHandler.GetStatus(
            uint orgId,
            ReplicationStatus.RequestSource source,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Forwarding happens only on a multi-instance server, and only when trId is not
            // registered here. Otherwise the local handler answers directly.
            if (ServerConf.Get().IsMultiInstanceServer() 
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                //Find if the trId operation is running in other instance of the server.
                //That operation will be returned
                foreach(IForwardHandler forwardClient in ServiceGarage.Get().GetForwardServiceFromOtherInstances())
                {
                    // Instances are asked in the order the service list returns them. The first
                    // non-null status wins, and the remaining instances are not queried.
                    var forwardStatus = forwardClient.TryGetStatus(trId, source);
                    if (forwardStatus != null)
                        return forwardStatus;
                }
            }

            // Reached when the operation is local or when no instance claimed it. An id unknown
            // everywhere is therefore handed to the local DoGetStatus.
            return DoGetStatus(orgId, source, trId, user, clientMachine, mReplicationHandler);
        }

        /// <summary>
        /// The forwarded-call side. It answers only for operations registered on this instance, and
        /// returns null so the asking instance moves on to the next one.
        /// </summary>
        ReplicationStatus IForwardHandler.TryGetStatus(
            Guid trId,
            ReplicationStatus.RequestSource source)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return null;

            // Organization, user and machine are read from the current call context, because the
            // forwarded signature carries only trId and source.
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            // Calls DoGetStatus directly rather than GetStatus. A forwarded request is therefore
            // never forwarded again and cannot bounce between instances.
            return DoGetStatus(orgId, source, trId, user, clientMachine, mReplicationHandler);
        }

        void IServerReplicationHandler.Cancel(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                //Find if the trId operation is running in other instance of the server:
                //that operation will be cancelled.
                foreach (IForwardHandler forwardClient in ServiceGarage.Get().GetForwardServiceFromOtherInstances())
                {
                    // True means the owning instance has already cancelled the operation.
                    // Returning here keeps the local DoCancel from running as well.
                    if (forwardClient.TryCancel(trId))
                        return;
                }
            }

            // Runs locally when the operation is known here, when the server is single-instance,
            // or when no other instance claimed the trId.
            DoCancel(orgId, trId, user, clientMachine, mReplicationHandler);
        }

        bool IForwardHandler.TryCancel(Guid trId)
        {
            // Returns false for unknown ids so the asking instance keeps searching. It returns
            // true only after the local DoCancel has completed; if DoCancel throws, the exception
            // propagates instead.
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            // Caller details come from the call context, since TryCancel receives only the
            // transaction id.
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            DoCancel(orgId, trId, user, clientMachine, mReplicationHandler);

            return true;
        }

        /// <summary>
        /// Returns the chunk described by offset and size. If another instance owns trId, the chunk
        /// is fetched from that instance.
        /// </summary>
        byte[] IServerReplicationHandler.GetBigPackage(
            uint orgId,
            long offset,
            int size,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                //Find if the trId operation is running in other instance of the server.
                //That operation will be returned
                foreach (IForwardHandler forwardClient in ServiceGarage.Get().GetForwardServiceFromOtherInstances())
                {
                    // A null array means that instance does not own trId. The first non-null array
                    // is returned unchanged.
                    byte[] forwardBytes = forwardClient.TryGetBigPackage(trId, offset, size);
                    if (forwardBytes != null)
                        return forwardBytes;
                }
            }

            // The local path also covers an id that no instance claimed. In that case
            // DoGetBigPackage decides the outcome.
            return DoGetBigPackage(orgId, offset, size, trId, user, clientMachine, mReplicationHandler);
        }

        byte[] IForwardHandler.TryGetBigPackage(
            Guid trId,
            long offset,
            int size)
        {
            // Here the call context is read before the known-operation check. A null return
            // ignores those values, so the order has no effect on the result.
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            // Null tells the asking instance that the operation is not here, and it then tries the
            // next instance.
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return null;

            // Served by the local DoGetBigPackage, never by GetBigPackage, so there is no further
            // forwarding.
            return DoGetBigPackage(orgId, offset, size, trId, user, clientMachine, mReplicationHandler);
        }

        /// <summary>
        /// Delivers a data chunk at offset to the instance that owns trId. The first instance that
        /// accepts it handles it; if none does, it is handled locally.
        /// </summary>
        void IServerReplicationHandler.SendBigPackage(
            uint orgId,
            long offset,
            byte[] data,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                //Find if the trId operation is running in other instance of the server.
                foreach (IForwardHandler forwardClient in ServiceGarage.Get().GetForwardServiceFromOtherInstances())
                {
                    // true means the chunk was taken by that instance, so it is not also processed
                    // here.
                    if (forwardClient.TrySendBigPackage(trId, offset, data))
                        return;
                }
            }

            DoSendBigPackage(orgId, offset, data, trId, user, clientMachine, mReplicationHandler);
        }

        bool IForwardHandler.TrySendBigPackage(
            Guid trId,
            long offset,
            byte[] data)
        {
            // Only operations registered on this instance are accepted. An unknown trId returns
            // false without touching data.
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            // Caller details come from the call context. The chunk is processed through the local
            // DoSendBigPackage only.
            DoSendBigPackage(orgId, offset, data, trId, user, clientMachine, mReplicationHandler);

            return true;
        }

        /// <summary>
        /// Starts an import and registers the returned trId on a multi-instance server. Chunk and
        /// import calls for it that land on other instances can then be forwarded here.
        /// </summary>
        public Guid StartImportPackage(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // The handler's returned id replaces the incoming trId. If starting throws,
                // nothing is registered.
                trId = mReplicationHandler.StartImportPackage(orgId, repId, trId, user, clientMachine);

                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterMainOrSubOperation(trId);

                return trId;
            }
            catch (CmSecurityException e1)
            {
                // Unlike StartGetPackage, no triggers run here, and every security failure is
                // reported against the given repId.
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        void IServerReplicationHandler.ImportPackage(
            uint orgId,
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // As with the chunk calls, forwarding is attempted only on a multi-instance server and
            // only for a trId this instance does not know.
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                //Find if the trId operation is running in other instance of the server:
                //that operation will be called if set-package was in other instance
                foreach (IForwardHandler forwardClient in ServiceGarage.Get().GetForwardServiceFromOtherInstances())
                {
                    // The forwarded call passes neither trId nor credentials. TryImportPackage on
                    // the receiving instance reads both from its call context.
                    if (forwardClient.TryImportPackage(
                        repId, 
                        translationMode, 
                        translationTable, 
                        timespan))
                        return;
                }
            }

            PlasticMethodCall callMethod;
            CallLog.TryGetMethodCallRegisteredOnCurrentThread(out callMethod);

            // The local import runs with the caller's credentials, the client version and the
            // method call registered on this thread.
            DoImportPackage(
                orgId,
                repId,
                translationMode,
                translationTable,
                timespan,
                trId,
                credentials,
                clientMachine,
                clientVersion,
                mReplicationHandler,
                callMethod);
        }

        bool IForwardHandler.TryImportPackage(
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan)
        {
            // Organization, credentials, machine, transaction and client version all come from the
            // call context, because the forwarded signature carries only the import arguments.
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            Credentials credentials = CmCallContext.Current.GetCredentials();
            string clientMachine = CmCallContext.Current.GetMachineName();
            Guid trId = CmCallContext.Current.GetCurrentTransaction();
            short clientVersion = CmCallContext.Current.GetFullVersion();

            // The known-operation check uses the transaction id taken from the call context. If
            // that id is not registered here, false is returned and the import does not run on
            // this instance.
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            PlasticMethodCall callMethod;
            CallLog.TryGetMethodCallRegisteredOnCurrentThread(out callMethod);

            DoImportPackage(
                orgId,
                repId,
                translationMode,
                translationTable,
                timespan,
                trId,
                credentials,
                clientMachine,
                clientVersion,
                mReplicationHandler,
                callMethod);

            // true is returned only after DoImportPackage completes. If it throws, the exception
            // reaches the forwarding instance instead.
            return true;
        }

        public Guid GetObjectGuid(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // Returns the Guid that mReplicationHandler reports for objId in repId. Security
                // failures are reported against that repository.
                return mReplicationHandler.GetObjectGuid(
                    orgId,
                    repId,
                    objId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        public List<long> GetObjectIdsFromGuids(
            uint orgId,
            RepId repId,
            List<Guid> guids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // The whole guids list is resolved in one call. A security failure aborts it
                // entirely, with no partial id list.
                return mReplicationHandler.GetObjectIdsFromGuids(
                    orgId,
                    repId,
                    guids,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        public ReplicatedBranchChangesets GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // Returns the branch changesets exactly as mReplicationHandler builds them for
                // brId. This wrapper only reports security failures against repId.
                return mReplicationHandler.GetChangesetsOnBranch(
                    orgId,
                    repId,
                    brId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }

        public ReplicatedChangesetInfo ResolveChangeset(
            uint orgId,
            RepId repId,
            Guid csId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // Resolves csId through mReplicationHandler and passes the result back unchanged.
                // A CmSecurityException is reported against repId and then rethrown.
                return mReplicationHandler.ResolveChangeset(
                    orgId,
                    repId,
                    csId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e1)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    e1,
                    user,
                    clientMachine);
                throw;
            }
        }
    }
}
