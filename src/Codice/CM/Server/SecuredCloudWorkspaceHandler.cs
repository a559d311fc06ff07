/*
 * Enforces permission checks on cloud workspace operations and then forwards each call to the next
 * handler of the same interface, held in mChained and set through IChain.Chain. Write and
 * connection calls check the caller's rights on the workspace repository and throw an ACL
 * exception on denial before forwarding. List and get calls forward first, then drop or hide
 * entries the caller may not view, and still run the login check when nothing comes back. When no
 * handler is chained, most methods return an empty or default value, and some do so only after
 * their checks have run. InitService and ShutdownService cast mChained, so Chain must run before
 * either of them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;
using Codice.CM.Data;

using SecurityManager;
using static Codice.CM.Server.DefaultGroups;

namespace Codice.CM.Server
{
    /// <summary>
    /// Implements the handler interface itself, so it can sit in front of another handler of that
    /// interface and pass through the lifecycle calls that reach it as a service.
    /// </summary>
    internal class SecuredCloudWorkspaceHandler : IServerCloudWorkspaceHandler, IChain, ICmService
    {
        void IChain.Chain(object dst, string interfaceName)
        {
            // Only the first handler offered under the "IServerCloudWorkspaceHandler" name is
            // kept; later Chain calls and any other interface name leave mChained unchanged.
            if (interfaceName == "IServerCloudWorkspaceHandler" && mChained == null)
            {
                mChained = (IServerCloudWorkspaceHandler)dst;
            }
        }

        /// <summary>
        /// Requires Chain to have stored a handler that also implements ICmService; a null mChained
        /// ends in a NullReferenceException and any other type in an InvalidCastException.
        /// </summary>
        void ICmService.InitService()
        {
            ((ICmService)mChained).InitService();
        }

        void ICmService.ShutdownService()
        {
            ((ICmService)mChained).ShutdownService();
        }

        RepId IServerCloudWorkspaceHandler.CreateWorkspace(
            uint orgId,
            string name,
            SEID author,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // Creation rights are checked before the null-handler test, so a refused user gets the
            // mkrepository exception on the repository server object even when nothing is chained.
            if (!IsWorkspaceCreationAllowed(orgId, name, user, clientMachine))
                throw SecurityHandler.NewSecurityAclException(
                    new SOTRepositoryServer(), Permissions.mkrepository.ToString());

            if (mChained == null)
                return RepId.Invalid;

            return mChained.CreateWorkspace(
                orgId, name, author, trId, user, clientMachine);
        }

        void IServerCloudWorkspaceHandler.DeleteWorkspace(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            // The project-repository check runs before the rmrepository check, so it decides first
            // for project repositories.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                orgId, repId, Permissions.rmrepository, user, clientMachine))
                throw BuildWorspaceSecurityException(repId, Permissions.rmrepository);

            if (mChained == null)
                return;

            mChained.DeleteWorkspace(orgId, repId, user, clientMachine);
        }

        /// <summary>
        /// Pages, filters and decorates the chained handler's list: administrators get the list
        /// unfiltered, and other users see only visible, non-deleted workspaces with their
        /// connections filtered.
        /// </summary>
        CloudWorkspaceList IServerCloudWorkspaceHandler.ListWorkspaces(
            uint orgId,
            ListCloudWorkspacesOptions options,
            int offset,
            int count,
            SEID user,
            string clientMachine)
        {
            // With no chained handler this returns an empty list without running the login check
            // that the other empty paths run.
            if (mChained == null)
                return CloudWorkspaceList.BuildEmpty();

            // A negative count means no limit; for example -1 becomes int.MaxValue, which
            // GetPageWorkspaces then treats as take everything.
            if (count < 0)
                count = int.MaxValue;

            if (offset < 0)
                offset = 0;

            // Read once, so that both empty-result paths below pass the same registered call to
            // the login check.
            PlasticMethodCall plasticCall = CallLog.GetMethodCallRegisteredOnCurrentThread();

            // A zero count skips the chained handler, but the user still goes through
            // CheckUserCanLogin before the empty list is returned.
            if (count == 0)
            {
                SecurityFactory.CheckUserCanLogin(orgId, user, plasticCall);
                return CloudWorkspaceList.BuildEmpty();
            }

            // Offset and count are passed down, and the returned list is also paged below through
            // GetPageWorkspaces.
            CloudWorkspaceList result = mChained.ListWorkspaces(
                orgId, options, offset, count, user, clientMachine);

            // An empty result skips all permission work, while the login check still runs for the
            // caller.
            if (result.Workspaces.Count == 0)
            {
                SecurityFactory.CheckUserCanLogin(orgId, user, plasticCall);
                return result;
            }

            // Administrators skip view filtering: Total keeps the chained handler's value and
            // every listed workspace is marked as share-administrable.
            if (SecurityFactory.IsAdministrator(orgId, user))
            {
                result.Workspaces = GetPageWorkspaces(result.Workspaces, offset, count);

                IWorkspaceQuery workspaceQuery = WorkspaceQueryFactory.Get();
                foreach (CloudWorkspaceInfo wkInfo in result.Workspaces)
                {
                    wkInfo.IsUserAllowedToAdminShares = true;
                    // A deleted workspace repository gets an empty connection list instead of a
                    // query; administrators' connections are not passed through
                    // FilterWorkspaceUvcsConnections.
                    wkInfo.UvcsConnections = RepositoryInfo.IsDeleted(wkInfo.WorkspaceRepository) ?
                        new List<UvcsConnectionInfo>(0) :
                        workspaceQuery.GetUvcsConnections(orgId, wkInfo.WorkspaceRepository.Id);
                }

                return result;
            }

            ICheckPermission checkPerm = SecurityFactory.GetCheckPermission(orgId);

            // Walks backwards so RemoveAt(i) only shifts entries that were already visited;
            // removing index 3 of 5 leaves indices 0 to 2 still to be checked in place.
            for (int i = result.Workspaces.Count - 1; i >= 0; i--)
            {
                CloudWorkspaceInfo wkInfo = result.Workspaces[i];

                if (!IsWorkspaceRepositoryVisible(
                        orgId, wkInfo.WorkspaceRepository, checkPerm, user, clientMachine))
                {
                    result.Workspaces.RemoveAt(i);
                    continue;
                }

                // Share administration is the chgperm permission, checked with the repository's
                // owner passed in, for each workspace that stays visible.
                wkInfo.IsUserAllowedToAdminShares = checkPerm.CheckRepositoryPermission(
                    orgId, wkInfo.WorkspaceRepository.Id, wkInfo.WorkspaceRepository.Owner,
                    Permissions.chgperm, user, clientMachine);
            }

            // Total counts the visible workspaces before paging; for example, 10 returned with 3
            // hidden gives Total 7, and offset 5 with count 2 then keeps the 6th and 7th visible
            // entries.
            result.Total = result.Workspaces.Count;
            result.Workspaces = GetPageWorkspaces(result.Workspaces, offset, count);

            // Connections are loaded only for the page's workspaces and are then filtered for the
            // user, so the fill must run before the filter.
            FillUvcsConnectionsForWorkspaces(orgId, result.Workspaces);
            FilterUvcsConnectionsForWorkspaces(orgId, result.Workspaces, user);

            return result;
        }

        void IServerCloudWorkspaceHandler.ShareWorkspace(
            uint orgId,
            RepId repId,
            string name,
            List<SEID> users,
            List<long> sharedItemIds,
            System.Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            // An empty user list returns before any check, so it never throws, even for a caller
            // without rights.
            if (users.Count == 0)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ICheckPermission checkPerm = SecurityFactory.GetCheckPermission(orgId);

            // View is checked before chgperm, so a caller who cannot see the workspace gets the
            // view exception rather than the chgperm one.
            if (!checkPerm.CheckRepositoryPermission(orgId, repId, Permissions.view, callingUser, clientMachine))
                throw BuildWorspaceSecurityException(repId, Permissions.view);

            if (!checkPerm.CheckRepositoryPermission(orgId, repId, Permissions.chgperm, callingUser, clientMachine))
                throw BuildWorspaceSecurityException(repId, Permissions.chgperm);

            // Both permission checks still throw when nothing is chained; only the forwarding is
            // skipped.
            if (mChained == null)
                return;

            // Every target user goes through CheckIsKnownSeid before the share is forwarded.
            foreach (SEID user in users)
                SecurityFactory.GetUser(orgId).CheckIsKnownSeid(user);

            mChained.ShareWorkspace(
                orgId, repId, name, users, sharedItemIds, trId, callingUser, clientMachine);
        }

        void IServerCloudWorkspaceHandler.DeleteWorkspaceShare(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            System.Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            // Unlike ShareWorkspace, the project-repository check here runs before the empty-users
            // return.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (users.Count == 0)
                return;

            ICheckPermission checkPerm = SecurityFactory.GetCheckPermission(orgId);

            if (!checkPerm.CheckRepositoryPermission(orgId, repId, Permissions.view, callingUser, clientMachine))
                throw BuildWorspaceSecurityException(repId, Permissions.view);

            // A user can always unshare a workspace sent to him
            if (users.Count != 1 || !users[0].Equals(callingUser))
            {
                // Skipped only when the list is exactly the caller: users [caller] needs just
                // view, while [caller, other] also needs chgperm.
                if (!checkPerm.CheckRepositoryPermission(orgId, repId, Permissions.chgperm, callingUser, clientMachine))
                    throw BuildWorspaceSecurityException(repId, Permissions.chgperm);
            }

            if (mChained == null)
                return;

            // Each listed user is checked with CheckIsKnownSeid before the removal is forwarded.
            foreach (SEID user in users)
                SecurityFactory.GetUser(orgId).CheckIsKnownSeid(user);

            mChained.DeleteWorkspaceShare(
                orgId, repId, users, sharedItemIds, trId, callingUser, clientMachine);
        }

        List<WorkspaceShareInfo> IServerCloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(
            uint orgId, SEID user, string clientMachine)
        {
            // With no chained handler this returns a new empty list without the login check.
            if (mChained == null)
                return new List<WorkspaceShareInfo>(0);

            List<WorkspaceShareInfo> result = mChained.GetWorkspaceSharesForCallingUser(
                orgId, user, clientMachine);

            // With no shares the login check still runs for the caller before the empty list is
            // returned.
            if (result.Count == 0)
            {
                SecurityFactory.CheckUserCanLogin(orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());
                return result;
            }

            ICheckPermission checkPerm = SecurityFactory.GetCheckPermission(orgId);

            // Iterates backwards so that removing shares the caller cannot view does not skip the
            // next entry.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                if (!checkPerm.CheckRepositoryPermission(
                        orgId, result[i].RepositoryId, Permissions.view, user, clientMachine))
                    result.RemoveAt(i);
            }

            return result;
        }

        WorkspaceShareInfo IServerCloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            // With nothing chained this returns null before the project-repository check runs.
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            WorkspaceShareInfo result = mChained.GetWorkspaceShareForCallingUser(
                orgId, repId, user, clientMachine);

            // A missing share and a share the caller cannot view both end in null, but only the
            // missing case runs the login check.
            if (result == null)
            {
                SecurityFactory.CheckUserCanLogin(orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());
                return null;
            }

            // The view check uses the repository id carried by the returned share, not the repId
            // argument.
            if (SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, result.RepositoryId, Permissions.view, user, clientMachine))
                return result;

            return null;
        }

        System.Guid IServerCloudWorkspaceHandler.CreateUvcsConnection(
            uint orgId,
            RepId repId,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            UvcsConnectionTargetType targetType,
            SEID author,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // A missing repository is reported as REP_DOESNT_EXIST only to workspace
            // administrators; other users get the same change-permission exception they would get
            // on a denial.
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            // Guid.Empty is returned only after all checks pass with nothing chained.
            if (mChained == null)
                return System.Guid.Empty;

            return mChained.CreateUvcsConnection(
                orgId, repId, name, path, targetServer, targetRepId, targetId,
                targetType, author, trId, user, clientMachine);
        }

        void IServerCloudWorkspaceHandler.CreateGitConnection(
            uint orgId,
            RepId repId,
            string gitServerUrl,
            string gitBranchName,
            string gitToken,
            string gitTokenUser,
            System.Guid gitAccessId,
            SEID author,
            SEID user,
            string clientMachine)
        {
            // With nothing chained this returns before any check, unlike CreateUvcsConnection,
            // which checks first.
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            // Naming another user as author also requires chgowner; a null author, or the caller
            // as author, needs only change.
            if (author != null && !author.Equals(user) &&
                !SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.chgowner, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.chgowner);
            }

            mChained.CreateGitConnection(
                orgId, repId, gitServerUrl, gitBranchName,
                gitToken, gitTokenUser, gitAccessId, author, user, clientMachine);
        }

        PublishResult IServerCloudWorkspaceHandler.PublishGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // With nothing chained this returns PublishResult.Empty before any check; otherwise it
            // runs the same project, existence and change checks as the connection methods.
            if (mChained == null)
                return PublishResult.Empty;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            return mChained.PublishGitChanges(
                orgId, repId, gitToken, gitTokenUser, comment,
                bPublishOnSubbranch, subbranchName,
                user, clientMachine, ct);
        }

        PublishResult IServerCloudWorkspaceHandler.PublishUvcsChanges(
            uint orgId,
            RepId repId,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // Same check order as PublishGitChanges: a null handler first, then the
            // project-repository, existence and change checks.
            if (mChained == null)
                return PublishResult.Empty;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            return mChained.PublishUvcsChanges(
                orgId, repId, comment, bPublishOnSubbranch, subbranchName,
                user, clientMachine, ct);
        }

        PullResult IServerCloudWorkspaceHandler.PullGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // PullResult.Empty comes back without checks when nothing is chained; all other calls
            // pass the existence and change checks first.
            if (mChained == null)
                return PullResult.Empty;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            return mChained.PullGitChanges(
                orgId, repId, gitToken, gitTokenUser, resolution, bDiscardPendingPublish,
                user, clientMachine, ct);
        }

        PullResult IServerCloudWorkspaceHandler.PullUvcsChanges(
            uint orgId,
            RepId repId,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // Mirrors PullGitChanges: the empty result comes back first, then the same three
            // checks run before forwarding.
            if (mChained == null)
                return PullResult.Empty;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            return mChained.PullUvcsChanges(
                orgId, repId, resolution, bDiscardPendingPublish, user, clientMachine, ct);
        }

        void IServerCloudWorkspaceHandler.DeleteUvcsConnection(
            uint orgId, RepId repId, System.Guid id, SEID user, string clientMachine)
        {
            // Here existence is checked before the project-repository check, the reverse of the
            // create, publish and pull methods.
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                orgId, repId, Permissions.change, user, clientMachine))
                throw BuildWorspaceSecurityException(repId, Permissions.change);

            if (mChained == null)
                return;

            mChained.DeleteUvcsConnection(orgId, repId, id, user, clientMachine);
        }

        void IServerCloudWorkspaceHandler.UpdateUvcsConnectionLocation(
            uint orgId, RepId repId, System.Guid id, string name, string path,
            SEID user, string clientMachine)
        {
            // Same order as DeleteUvcsConnection: existence, project repository, then the change
            // permission.
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
            {
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            if (mChained == null)
                return;

            mChained.UpdateUvcsConnectionLocation(
                orgId, repId, id, name, path, user, clientMachine);
        }

        List<UvcsConnectionInfo> IServerCloudWorkspaceHandler.GetUvcsConnections(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            // Non-administrators asking about a missing repository get an empty list rather than
            // an exception.
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                return new List<UvcsConnectionInfo>(0);
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // Missing read permission also yields an empty list instead of an exception, so a
            // caller cannot tell denial from having no connections.
            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, Permissions.read, user, clientMachine))
            {
                return new List<UvcsConnectionInfo>(0);
            }

            if (mChained == null)
                return new List<UvcsConnectionInfo>(0);

            List<UvcsConnectionInfo> result = mChained.GetUvcsConnections(
                orgId, repId, user, clientMachine);

            if (result.Count == 0)
                return result;

            // A non-empty result is filtered per user by the permission checker before it is
            // returned.
            return SecurityFactory.GetCheckPermission(orgId).FilterWorkspaceUvcsConnections(
                orgId, repId, result, user);
        }

        UvcsConnectionMetadata IServerCloudWorkspaceHandler.GetUvcsConnectionMetadata(
            uint orgId, RepId repId, System.Guid connectionId, SEID user, string clientMachine)
        {
            // Unlike GetUvcsConnections, this read path throws the read-permission exception for
            // non-administrators when the repository is missing.
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.read);
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ICheckPermission checkPermission = SecurityFactory.GetCheckPermission(orgId);

            // Read permission is enough for metadata; a denial throws rather than returning null.
            if (!checkPermission.CheckRepositoryPermission(
                    orgId, repId, Permissions.read, user, clientMachine))
                throw BuildWorspaceSecurityException(repId, Permissions.read);

            if (mChained == null)
                return null;

            return mChained.GetUvcsConnectionMetadata(
                orgId, repId, connectionId, user, clientMachine);
        }

        int IServerCloudWorkspaceHandler.UpdateUvcsConnectionMetadata(
            uint orgId, RepId repId, System.Guid connectionId,
            UvcsConnectionMetadata metadata, System.Guid trId,
            SEID user, string clientMachine)
        {
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
            {
                if (IsWorkspacesAdministrator(orgId, user))
                    throw new CmException("REP_DOESNT_EXIST", repId);

                // Security/legacy workaround
                throw BuildWorspaceSecurityException(repId, Permissions.change);
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ICheckPermission checkPermission = SecurityFactory.GetCheckPermission(orgId);

            if (!checkPermission.CheckRepositoryPermission(
                    orgId, repId, Permissions.change, user, clientMachine))
                throw BuildWorspaceSecurityException(repId, Permissions.change);

            // -1 is returned only after the checks pass with nothing chained.
            if (mChained == null)
                return -1;

            return mChained.UpdateUvcsConnectionMetadata(
                orgId, repId, connectionId, metadata, trId, user, clientMachine);
        }

        static List<CloudWorkspaceInfo> GetPageWorkspaces(
            List<CloudWorkspaceInfo> workspaces, int offset, int count)
        {
            // Returns the same list, with no copy, when nothing is skipped and count exceeds the
            // size; for example 5 items with count int.MaxValue. Count equal to the size still
            // goes through Skip and Take.
            if (offset == 0 && count > workspaces.Count)
                return workspaces;

            // An offset past the end yields an empty list.
            return workspaces.Skip(offset).Take(count).ToList();
        }

        static void FillUvcsConnectionsForWorkspaces(
            uint orgId, List<CloudWorkspaceInfo> workspaces)
        {
            IWorkspaceQuery workspaceQuery = WorkspaceQueryFactory.Get();

            foreach (CloudWorkspaceInfo wkInfo in workspaces)
            {
                // Queries connections for every workspace given, so callers pass only the page
                // and, on the non-administrator path, only visible workspaces.
                wkInfo.UvcsConnections = workspaceQuery.GetUvcsConnections(
                    orgId, wkInfo.WorkspaceRepository.Id);
            }
        }

        static void FilterUvcsConnectionsForWorkspaces(
            uint orgId, List<CloudWorkspaceInfo> workspaces, SEID user)
        {
            foreach (CloudWorkspaceInfo wkInfo in workspaces)
            {
                // Null or empty connection lists are left as they are and not sent to the filter.
                if (wkInfo.UvcsConnections == null || wkInfo.UvcsConnections.Count == 0)
                    continue;

                wkInfo.UvcsConnections = SecurityFactory.GetCheckPermission(
                    orgId).FilterWorkspaceUvcsConnections(
                        orgId, wkInfo.WorkspaceRepository.Id,
                        wkInfo.UvcsConnections, user);
            }
        }

        static bool IsWorkspaceRepositoryVisible(
            uint orgId, RepositoryInfo wkRep, ICheckPermission checkPermissions,
            SEID user, string clientMachine)
        {
            // A deleted repository is never visible, whatever the user's permissions.
            if (RepositoryInfo.IsDeleted(wkRep))
                return false;

            return checkPermissions.CheckRepositoryPermission(
                orgId, wkRep.Id, wkRep.Owner, Permissions.view, user, clientMachine);
        }

        static CmSecurityAclException BuildWorspaceSecurityException(
            RepId repId, Permissions permision)
        {
            // Builds the exception from the message key, the permission name, a "workspace:"
            // prefix plus the repository id text, and the id itself.
            return new CmSecurityAclException(
                "SECURITY_NO_PERM_FOR_OPERATION", permision.ToString(),
                "workspace:" + repId.ToString(), repId);
        }

        /// <summary>
        /// Holds for organization administrators everywhere, and for members of the cloud
        /// Administrators group only when the server configuration reports IsCloud2.
        /// </summary>
        static bool IsWorkspacesAdministrator(uint orgId, SEID user)
        {
            if (SecurityFactory.IsAdministrator(orgId, user))
                return true;

            if (!ServerConf.Get().IsCloud2())
                return false;

            return SecurityFactory.IsUserContainedOn(orgId, user, DefaultGroups.Cloud.Seids.Administrators);
        }

        static bool IsWorkspaceCreationAllowed(
            uint orgId,
            string name,
            SEID user,
            string clientMachine)
        {
            // Decides creation rights in order: administrator, then the server-wide mkrepository
            // permission for non-module names, then mkrepository on the parent repository, then,
            // for Unity organizations only, membership in the root repository's owner group.
            if (SecurityFactory.IsAdministrator(orgId, user))
                return true;

            // old behaviour: check for permissions on the RepServer
            if (!Module.IsModule(name))
                return SecurityFactory.GetCheckPermission(orgId).CheckRepServerPermission(
                    orgId, Permissions.mkrepository, user, clientMachine);

            // The parent is looked up by the name derived from the module name; RepId.Invalid
            // marks a missing parent.
            RepId parentRepId = RepositoryQueryFactory.Get().GetRepositoryId(
                orgId, Module.GetParentName(name));

            // the parent repository doesn't exist => the child cannot be created
            if (Codice.CM.Common.RepId.Invalid.Equals(parentRepId))
                return false;

            // new behaviour: check for permission on the parent repository
            if (SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, parentRepId, Permissions.mkrepository, user, clientMachine))
                return true;

            // The root-owner-group fallback applies only to Unity organizations; elsewhere a
            // parent-permission denial is final.
            if (!Organizations.IsUnity(orgId))
                return false;

            // extract the root repository
            RepositoryInfo rootRepository = RepositoryQueryFactory.Get().GetRepositoryInfoByName(
                orgId, Module.GetRootRepositoryName(name));

            if (rootRepository == null)
                return false;

            SEID rootRepositoryOwnerGroup;
            try
            {
                // The owner group is looked up by name, the root repository GUID followed by
                // "-ro"; any exception from the lookup counts as not allowed.
                rootRepositoryOwnerGroup = SecurityFactory.GetSeidFromName(
                    orgId, rootRepository.GUID.ToString() + "-ro", true);
            }
            catch
            {
                // can happen when the repository object has been deleted
                return false;
            }

            // A missing group also refuses creation rather than throwing.
            if (rootRepositoryOwnerGroup == null)
                return false;

            return SecurityFactory.IsUserContainedOn(
                orgId, user, rootRepositoryOwnerGroup);
        }

        /// <summary>
        /// Next handler in the chain; null until IChain.Chain sets it, and every forwarding method
        /// tests it before use.
        /// </summary>
        IServerCloudWorkspaceHandler mChained;
    }
}
