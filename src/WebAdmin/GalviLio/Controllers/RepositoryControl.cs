/*
 * Implements IRepositoryControl on the server's repository and security handlers, which it looks
 * up in ServiceGarage by name. Every change goes through RunWrite: it resolves the organization id
 * from the name, enters RunForOrganization as the caller, runs the read-only check, and only then
 * calls the change with that id. Reads call RunForOrganization directly. Project creation and
 * permission reset share SetProjectGroups, which sets the owner and the per-group permissions, and
 * the reset also uses RemoveAllPermissions, which clears the ACL one entry at a time. Responses
 * come from BuildResponse or BuildProjectRepositoryResponse, which cut the short name after the
 * first '/' and look up the owner's name.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

using PlasticPipe.Server;

using SecurityManager;

using WebAdmin.GalviLio.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.GalviLio.Controllers
{
    /// <summary>
    /// Projects and repositories of a Unity organization, run as the given caller inside the
    /// organization's call context. Repositories of a project are named "project/repository".
    /// Every change is refused while the server or the organization is read-only.
    /// </summary>
    public class RepositoryControl : IRepositoryControl
    {
        /// <summary>
        /// The project takes the Unity project id as its GUID and is owned by the admin group when
        /// one is given. Each given group gets its standard project permissions.
        /// </summary>
        public RepositoryResponse CreateProject(
            PlasticMethodCall methodCall,
            string genesisOrgId,
            string projectName,
            Guid unityProjectGuid,
            SEID callerUser,
            SEID? adminGroup, SEID? readWriteGroup, SEID? readonlyGroup)
        {
            // When adminGroup is null, callerUser takes its place in the creation call, so the
            // caller owns the project. The caller is also passed as the second user.
            return RunWrite(genesisOrgId, callerUser, methodCall, orgId =>
            {
                RepositoryInfo projectRepo = GetRepositoryHandler().CreateRepositoryWithGuid(
                    orgId, projectName, unityProjectGuid, RepositoryType.Project,
                    adminGroup ?? callerUser, callerUser, CmEnvironment.MachineName);

                mLog.InfoFormat("Project '{0}' created with GUID {1} in organization '{2}'",
                    projectName, unityProjectGuid, genesisOrgId);

                // Permissions are applied after creation because they act on the RepositoryInfo
                // that creation returns.
                SetProjectGroups(orgId, projectRepo, callerUser,
                    adminGroup, readWriteGroup, readonlyGroup);

                return BuildResponse(orgId, projectRepo);
            });
        }

        /// <summary>
        /// Every entry of the project's ACL is removed, then the project is set up as on creation.
        /// </summary>
        public RepositoryResponse ResetProjectPermissions(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetProject,
            SEID callerUser,
            SEID? adminGroup, SEID? readWriteGroup, SEID? readOnlyGroup)
        {
            return RunWrite(genesisOrganizationId, callerUser, methodCall, orgId =>
            {
                // Clearing first means that groups given as null end up with no entry at all,
                // instead of keeping their old permissions.
                RemoveAllPermissions(orgId, targetProject, callerUser);

                SetProjectGroups(orgId, targetProject, callerUser,
                    adminGroup, readWriteGroup, readOnlyGroup);

                return BuildResponse(orgId, targetProject);
            });
        }

        /// <summary>
        /// Null when no repository has that GUID.
        /// </summary>
        public RepositoryInfo? GetRepositoryByGuid(
            PlasticMethodCall methodCall,
            string genesisOrgId,
            Guid repositoryGuid,
            SEID user)
        {
            // The org id is resolved outside the call context, and the query itself runs inside it
            // as the given user.
            uint orgId = GetOrganizationId(genesisOrgId);

            return AuthenticatedCall.RunForOrganization(genesisOrgId, user, methodCall,
                () => RepositoryQueryFactory.Get().GetRepositoryInfoByGuid(orgId, repositoryGuid));
        }

        public RepositoryResponse CreateRepository(
            PlasticMethodCall methodCall,
            string genesisOrgId,
            string projectName,
            string repositoryName,
            RepositoryType repositoryType,
            SEID owner)
        {
            return RunWrite(genesisOrgId, owner, methodCall, orgId =>
            {
                // The stored name joins project and repository with '/', so "Game" and "art" give
                // "Game/art", and GetShortName later cuts at that first '/'. The owner is passed
                // for both user arguments.
                RepositoryInfo repository = GetRepositoryHandler().CreateRepository(
                    orgId, projectName + "/" + repositoryName, repositoryType,
                    owner, owner, CmEnvironment.MachineName);

                return BuildResponse(orgId, repository);
            });
        }

        /// <summary>
        /// Null when the repository is gone after the rename.
        /// </summary>
        public RepositoryResponse? RenameRepository(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetRepository,
            string newName,
            SEID callerUser)
        {
            return RunWrite(genesisOrganizationId, callerUser, methodCall, orgId =>
            {
                // The rename is followed by a fresh read by id, so the response carries the name
                // as stored rather than newName as passed.
                GetRepositoryHandler().RenameRepository(
                    orgId, targetRepository.Id, newName, callerUser, CmEnvironment.MachineName);

                RepositoryInfo? renamed =
                    RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, targetRepository.Id);

                return renamed == null ? null : BuildResponse(orgId, renamed);
            });
        }

        /// <summary>
        /// Restores a deleted repository of the given type, under newName when one is given.
        /// </summary>
        public RepositoryResponse ReactivateRepository(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            Guid targetRepoGuid,
            RepositoryType targetRepositoryType,
            string newName,
            SEID callerUser)
        {
            return RunWrite(genesisOrganizationId, callerUser, methodCall, orgId =>
            {
                RepositoryInfo? deleted =
                    RepositoryQueryFactory.Get().GetDeletedRepositoryInfoByGuid(orgId, targetRepoGuid);

                // A GUID with no deleted repository, or a deleted repository of another type, is
                // reported as REP_NOT_FOUND with the GUID as its argument.
                if (deleted == null || deleted.Type != targetRepositoryType)
                    throw new CmException("REP_NOT_FOUND", targetRepoGuid.ToString());

                RepositoryInfo restored = GetRepositoryHandler().UndeleteRepository(
                    orgId, targetRepoGuid, newName, callerUser, callerUser, CmEnvironment.MachineName);

                return BuildResponse(orgId, restored);
            });
        }

        /// <summary>
        /// Returns the repository as it was before the deletion.
        /// </summary>
        public RepositoryResponse DeleteRepository(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo repository,
            SEID callerUser)
        {
            return RunWrite(genesisOrganizationId, callerUser, methodCall, orgId =>
            {
                // The response is built before the delete call, while the repository and its owner
                // can still be read.
                RepositoryResponse response = BuildResponse(orgId, repository);

                GetRepositoryHandler().DeleteRepository(
                    orgId, repository.Id, callerUser, CmEnvironment.MachineName);

                return response;
            });
        }

        /// <summary>
        /// The VCS repositories of an organization that are not deleted, sorted by name.
        /// </summary>
        public List<RepositoryResponse> GetRepositories(
            PlasticMethodCall methodCall,
            string cloudOrganizationName,
            SEID callerUser)
        {
            uint orgId = GetOrganizationId(cloudOrganizationName);

            // Deleted entries are filtered out, and the rest are sorted by ordinal comparison, so
            // case and culture play no part; for example, "B" sorts before "a".
            return AuthenticatedCall.RunForOrganization(cloudOrganizationName, callerUser, methodCall, () =>
                GetRepositoryHandler()
                    .GetRepositoryList(orgId, RepositoryType.VCS, callerUser, CmEnvironment.MachineName)
                    .Where(repository => !RepositoryInfo.IsDeleted(repository))
                    .OrderBy(repository => repository.Name, StringComparer.Ordinal)
                    .Select(repository => BuildResponse(orgId, repository))
                    .ToList());
        }

        public List<ProjectRepositoryResponse> GetProjectRepositories(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo projectRepo,
            bool includeDeleted,
            SEID callerUser)
        {
            uint orgId = GetOrganizationId(genesisOrganizationId);

            return AuthenticatedCall.RunForOrganization(genesisOrganizationId, callerUser, methodCall, () =>
            {
                IRepositoryQuery query = RepositoryQueryFactory.Get();

                List<ProjectRepositoryResponse> result = new List<ProjectRepositoryResponse>();
                List<RepositoryInfo> deletedRepositories = new List<RepositoryInfo>();

                // Each child id is read as a live repository first. It is read again as a deleted
                // repository only when that first result is null or marked deleted and deleted
                // repositories were requested.
                foreach (RepId repId in query.GetRepositoryIdListInsideRepository(
                             orgId, projectRepo.Id, includeDeleted))
                {
                    RepositoryInfo? repository = query.GetRepositoryInfo(orgId, repId);

                    if (repository != null && !RepositoryInfo.IsDeleted(repository))
                    {
                        result.Add(BuildProjectRepositoryResponse(orgId, repository, false, null));
                        continue;
                    }

                    if (!includeDeleted)
                        continue;

                    // ??= keeps an info that was already found and marked deleted, and only falls
                    // back to the deleted-repository lookup when the live lookup gave null. Ids
                    // that neither lookup finds are dropped.
                    repository ??= query.GetDeletedRepositoryInfoById(orgId, repId);

                    if (repository != null)
                        deletedRepositories.Add(repository);
                }

                // Deletion times for all deleted ids are fetched in one call, and an id missing
                // from the result gets a null DeletedAt.
                Dictionary<RepId, DateTime> deletedAt = query.GetDeletedRepositoryTimestamps(
                    orgId, new HashSet<RepId>(deletedRepositories.Select(r => r.Id)));

                // Deleted repositories are added after all live ones, in the order the query
                // returned them.
                foreach (RepositoryInfo repository in deletedRepositories)
                {
                    result.Add(BuildProjectRepositoryResponse(orgId, repository, true,
                        deletedAt.TryGetValue(repository.Id, out DateTime at) ? at : null));
                }

                return result;
            });
        }

        /// <summary>
        /// Removes the repository's own ACL entries, so it takes its permissions from its parents
        /// again.
        /// </summary>
        public void ResetPermissionOverride(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetRepo,
            SEID callerUser)
        {
            // RunWrite needs a result type, so the lambda returns true only to meet that need, and
            // the value is discarded.
            RunWrite(genesisOrganizationId, callerUser, methodCall, orgId =>
            {
                RemoveAllPermissions(orgId, targetRepo, callerUser);
                return true;
            });
        }

        public PlasticPermissionResponse SetRepositoryPermissions(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetRepo,
            SEID targetSeid,
            Permissions allowPermissions,
            Permissions denyPermissions,
            SEID callerUser)
        {
            return RunWrite(genesisOrganizationId, callerUser, methodCall, orgId =>
            {
                // Only allow and deny come from the caller. The other two permission sets are
                // NO_PERMISSIONS, as in SetGroupPermissions.
                GetSecurityHandler().SetPermissions(
                    orgId, targetRepo, targetSeid,
                    allowPermissions, denyPermissions,
                    Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS,
                    Constants.IMPLICIT_TRANSACTION, callerUser, CmEnvironment.MachineName);

                return new PlasticPermissionResponse
                {
                    Response = $"Permissions updated for repository '{targetRepo.Name}'"
                };
            });
        }

        /// <summary>
        /// Runs a change in the organization's call context, inside a transaction, after the
        /// read-only checks.
        /// </summary>
        static T RunWrite<T>(
            string organization, SEID user, PlasticMethodCall methodCall, Func<uint, T> write)
        {
            uint orgId = GetOrganizationId(organization);

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall, () =>
            {
                // The check runs inside the call context and before write, so a read-only server
                // or organization aborts the call before any handler runs. The last argument
                // returns the organization name whatever it is given.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, RepId.Invalid, Constants.IMPLICIT_TRANSACTION,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(), _ => organization);

                return write(orgId);
            }, true);
        }

        /// <summary>
        /// The admin group becomes the owner. Groups that are not given are left as they are.
        /// </summary>
        static void SetProjectGroups(
            uint orgId,
            RepositoryInfo projectRepo,
            SEID callerUser,
            SEID? adminGroup, SEID? readWriteGroup, SEID? readOnlyGroup)
        {
            IServerSecurityHandler securityHandler = GetSecurityHandler();

            // SetOwner runs only when an admin group is given; otherwise ownership stays as it
            // was.
            if (adminGroup != null)
            {
                securityHandler.SetOwner(orgId, projectRepo, adminGroup,
                    Constants.IMPLICIT_TRANSACTION, callerUser, CmEnvironment.MachineName);
            }

            // Each group passes through SetGroupPermissions, which skips nulls, so any subset of
            // the three groups can be given.
            SetGroupPermissions(securityHandler, orgId, projectRepo, adminGroup,
                GroupPermissions.Admin, callerUser);
            SetGroupPermissions(securityHandler, orgId, projectRepo, readWriteGroup,
                GroupPermissions.ReadWrite, callerUser);
            SetGroupPermissions(securityHandler, orgId, projectRepo, readOnlyGroup,
                GroupPermissions.ReadOnly, callerUser);
        }

        static void SetGroupPermissions(
            IServerSecurityHandler securityHandler,
            uint orgId,
            RepositoryInfo projectRepo,
            SEID? group,
            GroupPermissions permissions,
            SEID callerUser)
        {
            if (group == null)
                return;

            // GroupPermissions supplies the granted and denied sets for the role, and the other
            // two sets stay NO_PERMISSIONS.
            securityHandler.SetPermissions(orgId, projectRepo, group,
                permissions.Granted, permissions.Denied,
                Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS,
                Constants.IMPLICIT_TRANSACTION, callerUser, CmEnvironment.MachineName);
        }

        static void RemoveAllPermissions(uint orgId, RepositoryInfo repository, SEID callerUser)
        {
            IServerSecurityHandler securityHandler = GetSecurityHandler();

            // The ACL is read once and its entries are removed one SEID at a time; an empty ACL
            // removes nothing.
            Acl acl = DataQueryFactory.GetAclQuery().GetRepositoryAcl(orgId, repository.Id);

            foreach (AclEntry entry in acl.Entries)
            {
                securityHandler.RemovePermissions(orgId, repository, entry.Seid,
                    Constants.IMPLICIT_TRANSACTION, callerUser, CmEnvironment.MachineName);
            }
        }

        static RepositoryResponse BuildResponse(uint orgId, RepositoryInfo repository)
        {
            return new RepositoryResponse
            {
                Name = GetShortName(repository.Name),
                FullName = repository.Name,
                Owner = GetOwnerName(orgId, repository),
                Guid = repository.GUID,
                Type = repository.Type
            };
        }

        static ProjectRepositoryResponse BuildProjectRepositoryResponse(
            uint orgId, RepositoryInfo repository, bool bIsDeleted, DateTime? deletedAt)
        {
            // The name goes through GetRepoCleanNameIfDeleted before it is split, for live and
            // deleted repositories alike.
            string fullName = RepositoryInfo.GetRepoCleanNameIfDeleted(repository.Name);

            return new ProjectRepositoryResponse
            {
                Name = GetShortName(fullName),
                FullName = fullName,
                Owner = GetOwnerName(orgId, repository),
                Guid = repository.GUID,
                Type = repository.Type,
                IsDeleted = bIsDeleted,
                DeletedAt = deletedAt
            };
        }

        /// <summary>
        /// "Game/art" gives "art"; a name without '/' is its own short name.
        /// </summary>
        static string GetShortName(string fullName)
        {
            // The split is at the first '/', so "a/b/c" gives "b/c".
            int separator = fullName.IndexOf('/');

            return separator == -1 ? fullName : fullName.Substring(separator + 1);
        }

        static string GetOwnerName(uint orgId, RepositoryInfo repository)
        {
            // A repository with no owner SEID gives an empty string and no lookup is made.
            if (repository.Owner == null)
                return string.Empty;

            return SecurityFactory.GetUser(orgId).GetNameFromSeid(repository.Owner);
        }

        static uint GetOrganizationId(string organization)
        {
            // The organization configuration is read on each call, and the given name is turned
            // into its numeric id.
            return Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return ServiceGarage.Get().FindService<IServerRepositoryHandler>("RepositoryHandler");
        }

        static IServerSecurityHandler GetSecurityHandler()
        {
            return ServiceGarage.Get().FindService<IServerSecurityHandler>("SecurityHandler");
        }

        static readonly ILog mLog = LogManager.GetLogger("RepositoryControl");
    }
}
