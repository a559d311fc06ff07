/*
 * Converts an organization between its @cloud and @unity forms and moves permissions and
 * repositories to match. ToUnity and RollbackToCloud follow the same order: they change the
 * organization type, clear the cached security data for its numeric id, and reload users and
 * groups. They then run the remaining work as the organization's system user, sets the
 * organization owner, and then either adjusts only the repository server ACL or, when a default
 * project is given, moves ACL entries between the repository server and a project repository and
 * renames VCS repositories into or out of it. The GroupPermissions presets supply granted/denied
 * masks for groups that need standard permissions.
 */
using System;
using System.Linq;
using WebAdmin.CloudApi.Controllers;
using WebAdmin.GalviLio.Models.Requests;
using WebAdmin.WebApi.Controllers.Queries;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;
using PlasticPipe.Server;

using SecurityManager.CheckPerm;
using SecurityManager;

namespace WebAdmin.GalviLio.Controllers
{
    /// <summary>
    /// Pairs a granted mask with a denied mask; SetPermissions writes both with empty override
    /// masks.
    /// </summary>
    internal struct GroupPermissions
    {
        /// <summary>
        /// Permissions this preset allows for the SEID it is applied to.
        /// </summary>
        internal Permissions Granted;
        /// <summary>
        /// Permissions this preset explicitly denies; NO_PERMISSIONS in every preset except
        /// ReadOnly.
        /// </summary>
        internal Permissions Denied;

        /// <summary>
        /// Private, so the static presets below are the only values built with masks.
        /// </summary>
        private GroupPermissions(Permissions granted, Permissions denied)
        {
            Granted = granted;
            Denied = denied;
        }

        internal static readonly GroupPermissions Admin = new GroupPermissions(
            Permissions.chgperm | Permissions.view | Permissions.rm | Permissions.read |
            Permissions.chgowner | Permissions.rename | Permissions.mkrepository | Permissions.change |
            Permissions.add | Permissions.mktoplevelbranch | Permissions.mktrigger | Permissions.rmchangeset |
            Permissions.mkattr | Permissions.mklabel | Permissions.replicateread | Permissions.rmrepository |
            Permissions.replicatewrite | Permissions.move | Permissions.rmtrigger | Permissions.rmattr | Permissions.rmlabel |
            Permissions.ci | Permissions.applylabel | Permissions.mergefrom | Permissions.mkchildbranch | Permissions.advancedquery |
            Permissions.applyattr | Permissions.changecomment | Permissions.configlocks | Permissions.purge,
            Permissions.NO_PERMISSIONS);

        internal static readonly GroupPermissions ReadWrite = new GroupPermissions(
            Permissions.view | Permissions.rm | Permissions.read | Permissions.rename | Permissions.mkrepository |
            Permissions.change | Permissions.add | Permissions.mktoplevelbranch | Permissions.mkattr | Permissions.mklabel |
            Permissions.replicateread | Permissions.replicatewrite | Permissions.move | Permissions.rmattr | Permissions.rmlabel |
            Permissions.ci | Permissions.applylabel | Permissions.mergefrom | Permissions.mkchildbranch | Permissions.applyattr |
            Permissions.changecomment | Permissions.configlocks,
            Permissions.NO_PERMISSIONS);

        /// <summary>
        /// Grants only view, read, replicateread and mergefrom, and explicitly denies the rest of
        /// the list, including chgperm, ci, mkrepository and purge. It is applied to the project's
        /// "-ro" group in ToUnity.
        /// </summary>
        internal static readonly GroupPermissions ReadOnly = new GroupPermissions(
            Permissions.view | Permissions.read | Permissions.replicateread | Permissions.mergefrom,
            Permissions.chgperm | Permissions.rm | Permissions.chgowner | Permissions.rename | Permissions.mkrepository |
            Permissions.change | Permissions.add | Permissions.mktoplevelbranch | Permissions.mktrigger | Permissions.rmchangeset |
            Permissions.mkattr | Permissions.mklabel | Permissions.rmrepository | Permissions.replicatewrite | Permissions.move |
            Permissions.rmtrigger | Permissions.rmattr | Permissions.rmlabel | Permissions.ci | Permissions.applylabel |
            Permissions.mkchildbranch | Permissions.advancedquery | Permissions.applyattr | Permissions.changecomment |
            Permissions.configlocks | Permissions.purge);

        /// <summary>
        /// Grants only rmrepository; SetStandardCloudPermissions applies it to
        /// SEIDConsts.OWNER_SEID on the repository server.
        /// </summary>
        internal static readonly GroupPermissions OwnerSeid = new GroupPermissions(
            Permissions.rmrepository, Permissions.NO_PERMISSIONS);

        /// <summary>
        /// Same grants as Admin except advancedquery. It backs the cloud administrators group on
        /// the repository server and the project admin group when the cloud organization had no
        /// administrators entry.
        /// </summary>
        internal static readonly GroupPermissions CloudAdministrators = new GroupPermissions(
            Permissions.chgperm | Permissions.view | Permissions.rm | Permissions.read | Permissions.chgowner | Permissions.rename |
            Permissions.mkrepository | Permissions.change | Permissions.add | Permissions.mktoplevelbranch | Permissions.mktrigger |
            Permissions.rmchangeset | Permissions.mkattr | Permissions.mklabel | Permissions.replicateread | Permissions.rmrepository |
            Permissions.replicatewrite | Permissions.move | Permissions.rmtrigger | Permissions.rmattr | Permissions.rmlabel | Permissions.ci |
            Permissions.applylabel | Permissions.mergefrom | Permissions.mkchildbranch | Permissions.applyattr | Permissions.changecomment |
            Permissions.configlocks | Permissions.purge,
            Permissions.NO_PERMISSIONS);

        /// <summary>
        /// Same masks as ReadWrite: no chgperm, chgowner, trigger, rmrepository, rmchangeset,
        /// advancedquery or purge rights. It backs the cloud developers group and the project
        /// read-write group.
        /// </summary>
        internal static readonly GroupPermissions CloudDevelopers = new GroupPermissions(
            Permissions.view | Permissions.rm | Permissions.read | Permissions.rename | Permissions.mkrepository |
            Permissions.change | Permissions.add | Permissions.mktoplevelbranch | Permissions.mkattr | Permissions.mklabel |
            Permissions.replicateread | Permissions.replicatewrite | Permissions.move | Permissions.rmattr | Permissions.rmlabel |
            Permissions.ci | Permissions.applylabel | Permissions.mergefrom | Permissions.mkchildbranch | Permissions.applyattr |
            Permissions.changecomment | Permissions.configlocks,
            Permissions.NO_PERMISSIONS);
    }

    public class MigrateOrganization : IMigrateOrganization
    {
        /// <summary>
        /// Used only by ReloadUsersAndGroups to reach the user and group provider of an
        /// organization by name.
        /// </summary>
        readonly ICloudSEIDProviderFactory mCloudProviderFactory;

        public MigrateOrganization(ICloudSEIDProviderFactory cloudProviderFactory)
        {
            mCloudProviderFactory = cloudProviderFactory;
        }

        /// <summary>
        /// Returns the numeric organization id, which stays the same across the type change. When
        /// request.DefaultProject is set, its UnityProjectId must hold a value and its group names
        /// become the project's admin and read-write groups.
        /// </summary>
        public uint ToUnity(
            string organizationName, ConvertToUnityRequest request, PlasticMethodCall methodCall)
        {
            Organizations organizations = Organizations.Get();

            // The id is looked up by the @cloud name before the type change; every later
            // repository and security call uses this id rather than a name.
            uint organizationId = ((IGetOrganizationId)organizations).GetOrganizationId(organizationName);

            mLog.InfoFormat("Migrating @cloud organization '{0}' to @unity '{1}'",
                organizationName, request.GenesisOrgId);

            ((IChangeOrganizationType)organizations).ToUnity(organizationName, request.GenesisOrgId);

            // Cached security info and permissions for the id are dropped after the type change,
            // so later checks are rebuilt for the @unity organization instead of reusing @cloud
            // state.
            SecurityFactory.CleanOrganizationInfo(organizationId);
            PermissionCache.ClearOrganization(organizationId);

            // Resolved by the genesis id, which is the organization's name from here on; every
            // handler call below runs as this system user.
            SEID systemSeid = SecuredSystemUser.Get(request.GenesisOrgId);

            // Refreshes users and groups under the new name before any permission is copied.
            ReloadUsersAndGroups(request.GenesisOrgId);

            // Null when there is no default project, in which case the call below runs on behalf
            // of the system user itself.
            SEID adminGroup = request.DefaultProject == null
                ? null : new SEID(request.DefaultProject.DefaultGroups.Admin, bIsGroup: true);

            IServerRepositoryHandler repositoryHandler = GetRepositoryHandler();
            IServerSecurityHandler securityHandler = GetSecurityHandler();

            // The lambda's return value, the organization id, is what ToUnity returns.
            return AuthenticatedCall.RunForOrganizationOnBehalfOf(
                request.GenesisOrgId, systemSeid, adminGroup ?? systemSeid, methodCall,
                () =>
                {
                    // Every write below is tagged with this transaction id.
                    Guid This_is_not_a_read_only_operation_CCFE1CE0_section = Constants.IMPLICIT_TRANSACTION;

                    // Aborts before any write when the organization, found by its new name, is in
                    // a read-only mode; RepId.Invalid marks this as an organization-level
                    // operation rather than one on a single repository.
                    CheckReadonlyModes.AbortWriteOperationIfNeeded(
                        Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), request.GenesisOrgId),
                        RepId.Invalid,
                        This_is_not_a_read_only_operation_CCFE1CE0_section,
                        CallLog.GetMethodCallRegisteredOnCurrentThread(),
                        delegate(RepId repId) { return repId.ToString(); });

                    // The repository server object is the target of organization-level owner and
                    // ACL changes.
                    RepositoryServerInfo repServerInfo =
                        repositoryHandler.GetRepositoryServerInfo(organizationId, systemSeid, methodCall.ClientAddress);

                    // The organization owner becomes the @unity organization admins group whether
                    // or not a default project is given.
                    SEID ownerSeid = DefaultGroups.Unity.Seids.OrganizationAdmins;

                    mLog.InfoFormat("Setting owner of organization '{0}' to '{1}'",
                        request.GenesisOrgId, ownerSeid.Data);

                    securityHandler.SetOwner(
                        organizationId, repServerInfo, ownerSeid,
                        This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                    IAclQuery aclQuery = DataQueryFactory.GetAclQuery();

                    // Without a default project only the cloud administrators and developers
                    // entries are stripped from the server ACL; other entries and all repositories
                    // stay as they are.
                    if (request.DefaultProject == null)
                    {
                        RemoveDefaultGroupPermissions(securityHandler, organizationId, request.GenesisOrgId,
                            repServerInfo, aclQuery.GetRepositoryServerAcl(organizationId),
                            This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                        return organizationId;
                    }

                    // Target for everything the cloud developers group held on the repository
                    // server.
                    SEID readWriteGroup = new SEID(request.DefaultProject.DefaultGroups.ReadWrite, bIsGroup: true);

                    // The project repository is created with the Unity project id as its GUID, so
                    // RollbackToCloud can later find it by that same id.
                    RepositoryInfo projectRepo = repositoryHandler.CreateRepositoryWithGuid(
                        organizationId, request.DefaultProject.ProjectName,
                        request.DefaultProject.UnityProjectId.Value, RepositoryType.Project,
                        adminGroup, systemSeid, methodCall.ClientAddress);

                    mLog.InfoFormat(
                        "Migration project repository '{0}' created with GUID {1} in organization '{2}'",
                        projectRepo.Name, request.DefaultProject.UnityProjectId, request.GenesisOrgId);

                    // Ownership of the new project goes to its admin group.
                    securityHandler.SetOwner(organizationId, projectRepo, adminGroup,
                        This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                    mLog.InfoFormat(
                        "Ownership of project '{0}' in organization '{1}' set to '{2}'",
                        projectRepo.Name, request.GenesisOrgId, adminGroup.Data);

                    // One snapshot of the server ACL feeds both loops and the two flags below. The
                    // flags must be computed here, before the second loop removes the entries.
                    AclEntry[] repServerEntries = aclQuery.GetRepositoryServerAcl(organizationId).Entries;

                    bool bCloudAdminEntryExists = HasEntry(repServerEntries, DefaultGroups.Cloud.Seids.Administrators);
                    bool bCloudDevelopersEntryExists = HasEntry(repServerEntries, DefaultGroups.Cloud.Seids.Developers);

                    // Copies each server entry onto the project with its granted, denied and
                    // override masks unchanged. The SEID is first mapped: the cloud administrators
                    // entry lands on adminGroup, the developers entry on readWriteGroup, and any
                    // other SEID is copied as is.
                    foreach (AclEntry entry in repServerEntries)
                    {
                        SEID adaptedSeid = GetAdaptedSeidForUnity(entry.Seid, adminGroup, readWriteGroup);
                        // The two project groups skip the existence check, since they come from
                        // the request rather than from the organization's known users and groups.
                        bool bIsAdaptedGroup = adaptedSeid.Equals(adminGroup) || adaptedSeid.Equals(readWriteGroup);

                        // A user or group the auth provider no longer knows is not copied; OWNER
                        // and EVERYBODY always pass this check.
                        if (!bIsAdaptedGroup && !IsWritableSeid(request.GenesisOrgId, adaptedSeid))
                        {
                            mLog.WarnFormat(
                                "'{0}' no longer exists in organization '{1}', dropping its stale permissions " +
                                "instead of moving them to project '{2}'",
                                adaptedSeid.Data, request.GenesisOrgId, projectRepo.Name);
                            continue;
                        }

                        securityHandler.SetPermissions(
                            organizationId, projectRepo, adaptedSeid,
                            entry.Perm.Granted, entry.Perm.Denied,
                            entry.Perm.OverrideGranted, entry.Perm.OverrideDenied,
                            This_is_not_a_read_only_operation_CCFE1CE0_section,
                            systemSeid, methodCall.ClientAddress);
                    }

                    // Removal runs over the full snapshot, including entries the first loop
                    // dropped, so the repository server keeps none of the entries that were listed
                    // there.
                    foreach (AclEntry entry in repServerEntries)
                    {
                        securityHandler.RemovePermissions(organizationId, repServerInfo,
                            entry.Seid, This_is_not_a_read_only_operation_CCFE1CE0_section,
                            systemSeid, methodCall.ClientAddress);

                        mLog.InfoFormat(
                            "Permissions for '{0}' moved from repository server to project '{1}' in organization '{2}'",
                            entry.Seid.Data, projectRepo.Name, request.GenesisOrgId);
                    }

                    // When the cloud organization had no administrators entry, nothing was copied
                    // to adminGroup, so it gets the CloudAdministrators preset; an existing entry
                    // leaves the copied masks alone.
                    SetStandardPermissionsWhenNoOrganizationEntry(
                        securityHandler, organizationId, projectRepo,
                        bCloudAdminEntryExists, DefaultGroups.Cloud.Seids.Administrators, adminGroup,
                        GroupPermissions.CloudAdministrators,
                        This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                    // Same fallback for the read-write group, using the CloudDevelopers preset
                    // when no developers entry existed.
                    SetStandardPermissionsWhenNoOrganizationEntry(
                        securityHandler, organizationId, projectRepo,
                        bCloudDevelopersEntryExists, DefaultGroups.Cloud.Seids.Developers, readWriteGroup,
                        GroupPermissions.CloudDevelopers,
                        This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                    // The "-ro" group named after the project GUID gets the ReadOnly preset, only
                    // if the auth provider knows that group.
                    SetReadOnlyGroupPermissions(
                        securityHandler, organizationId, request.GenesisOrgId, projectRepo,
                        This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                    // Listed after the project was created, so the list may include the project
                    // itself only if its type counts as VCS.
                    RepositoryInfo[] vcsRepositories = repositoryHandler.GetRepositoryList(
                        organizationId, RepositoryType.VCS, systemSeid, methodCall.ClientAddress);

                    foreach (RepositoryInfo repo in vcsRepositories)
                    {
                        // Names that Module.IsModule reports as modules are left where they are.
                        if (Module.IsModule(repo.Name))
                            continue;

                        // Each other repository is renamed under the project using its clean name:
                        // with project "Game", a repository "art" becomes "Game/art".
                        repositoryHandler.RenameRepository(organizationId, repo.Id,
                            projectRepo.Name + '/' + RepositoryInfo.GetRepoCleanNameIfDeleted(repo.Name),
                            systemSeid, methodCall.ClientAddress);

                        mLog.InfoFormat(
                            "VCS repository '{0}' moved under project '{1}' in organization '{2}'",
                            repo.Name, projectRepo.Name, request.GenesisOrgId);
                    }

                    return organizationId;
                });
        }

        /// <summary>
        /// Reverses ToUnity and returns the organization id produced by the type change. When
        /// request.DefaultProject is set, the project repository must exist with UnityProjectId as
        /// its GUID, because it is looked up by that id and deleted at the end.
        /// </summary>
        public uint RollbackToCloud(
            string genesisOrgId, RollbackToCloudRequest request, PlasticMethodCall  methodCall)
        {
            Organizations organizations = Organizations.Get();

            mLog.InfoFormat("Rolling back @unity organization '{0}' to @cloud '{1}'",
                genesisOrgId, request.OrganizationName);

            // Unlike ToUnity, the id comes from the type change itself, keyed by the genesis id.
            uint organizationId = ((IChangeOrganizationType)organizations).ToCloud(genesisOrgId, request.OrganizationName);

            // Cache clearing and the user and group reload happen after the type change and before
            // any write, as in ToUnity.
            SecurityFactory.CleanOrganizationInfo(organizationId);
            PermissionCache.ClearOrganization(organizationId);

            SEID systemSeid = SecuredSystemUser.Get(request.OrganizationName);

            ReloadUsersAndGroups(request.OrganizationName);

            // Null without a default project, in which case the call runs on behalf of the system
            // user.
            SEID adminGroup = request.DefaultProject == null
                ? null : new SEID(request.DefaultProject.GroupNames.Admin, bIsGroup: true);

            IServerRepositoryHandler repositoryHandler = GetRepositoryHandler();
            IServerSecurityHandler securityHandler = GetSecurityHandler();

            return AuthenticatedCall.RunForOrganizationOnBehalfOf(
                request.OrganizationName, systemSeid, adminGroup ?? systemSeid, methodCall,
                () =>
                {
                    Guid This_is_not_a_read_only_operation_CCFE1CE0_section = Constants.IMPLICIT_TRANSACTION;

                    // Aborts before any write if the organization, found by its @cloud name, is in
                    // a read-only mode.
                    CheckReadonlyModes.AbortWriteOperationIfNeeded(
                        Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), request.OrganizationName),
                        RepId.Invalid,
                        This_is_not_a_read_only_operation_CCFE1CE0_section,
                        CallLog.GetMethodCallRegisteredOnCurrentThread(),
                        delegate(RepId repId) { return repId.ToString(); });

                    RepositoryServerInfo repServerInfo =
                        repositoryHandler.GetRepositoryServerInfo(organizationId, systemSeid, methodCall.ClientAddress);

                    mLog.InfoFormat("Setting owner of organization '{0}' to '{1}'",
                        request.OrganizationName, request.Owner);

                    // The owner is restored as a user SEID, not a group.
                    securityHandler.SetOwner(organizationId, repServerInfo,
                        new SEID(request.Owner, bIsGroup: false),
                        This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                    // Without a default project the standard cloud presets are written on the
                    // server for the groups that exist, plus rmrepository for OWNER, and nothing
                    // else changes.
                    if (request.DefaultProject == null)
                    {
                        SetStandardCloudPermissions(securityHandler, organizationId, request.OrganizationName, repServerInfo,
                            This_is_not_a_read_only_operation_CCFE1CE0_section, systemSeid, methodCall.ClientAddress);

                        return organizationId;
                    }

                    SEID readWriteGroup = new SEID(request.DefaultProject.GroupNames.ReadWrite, bIsGroup: true);

                    // The project created by ToUnity is found through the GUID it was given there.
                    RepositoryInfo projectRepo = repositoryHandler.GetRepositoryInfo(
                        organizationId, request.DefaultProject.UnityProjectId.Value,
                        systemSeid, methodCall.ClientAddress);

                    IAclQuery aclQuery = DataQueryFactory.GetAclQuery();
                    Acl repoAcl = aclQuery.GetRepositoryAcl(organizationId, projectRepo.Id);

                    // The "-ro" group has no @cloud counterpart, so its entry is not carried back.
                    SEID readOnlyGroup = GetReadOnlyGroup(projectRepo);

                    // Copies each project entry to the repository server, mapping adminGroup back
                    // to cloud administrators and readWriteGroup back to cloud developers. The
                    // project ACL itself is not cleared, since the project is deleted below.
                    foreach (AclEntry entry in repoAcl.Entries)
                    {
                        if (entry.Seid.Equals(readOnlyGroup))
                            continue;

                        SEID adaptedSeid = GetAdaptedSeidForCloud(entry.Seid, adminGroup, readWriteGroup);

                        // A failure for one SEID is logged with its stack trace and skipped, so
                        // the remaining entries and the repository moves still run.
                        try
                        {
                            securityHandler.SetPermissions(organizationId, repServerInfo,
                                adaptedSeid, entry.Perm.Granted, entry.Perm.Denied,
                                entry.Perm.OverrideGranted, entry.Perm.OverrideDenied,
                                This_is_not_a_read_only_operation_CCFE1CE0_section,
                                systemSeid, methodCall.ClientAddress);

                            mLog.InfoFormat(
                                "Permissions for '{0}' moved from project '{1}' to repository server " +
                                "in organization '{2}', SEID '{3}'",
                                entry.Seid.Data, projectRepo.Name, request.OrganizationName, adaptedSeid);
                        }
                        catch (Exception ex)
                        {
                            mLog.WarnFormat(
                                "Unable to set permissions for {0} in repository server of " +
                                "org '{1}', skipping. Error: {2}{3}{4}",
                                adaptedSeid.Data, request.OrganizationName, ex.Message, Environment.NewLine, ex.StackTrace);
                        }
                    }

                    RepositoryInfo[] vcsRepositories = repositoryHandler.GetRepositoryList(
                        organizationId, RepositoryType.VCS, systemSeid, methodCall.ClientAddress);

                    // Moves top-level modules of this project back to the root. A module whose
                    // RepoName is another repository, or that has module parents, is skipped; a
                    // null ModuleParents counts as having none.
                    for (int i = 0; i < vcsRepositories.Length; i++)
                    {
                        var repo = vcsRepositories[i];
                        var repoName = RepositoryInfo.GetRepoCleanNameIfDeleted(repo.Name);

                        if (!Module.IsModule(repoName)) continue;

                        Module module = Module.FromString(repoName);

                        if (module.RepoName != projectRepo.Name) continue;

                        if (module.ModuleParents?.Count > 0) continue;

                        // The repository is renamed to the module's own name: for the ToUnity
                        // example, "Game/art" goes back to "art".
                        repositoryHandler.RenameRepository(organizationId, repo.Id,
                            module.ModuleName, systemSeid, methodCall.ClientAddress);

                        mLog.InfoFormat(
                            "VCS repository '{0}' moved to root level '{1}' in organization '{2}'",
                            repoName, module.ModuleName, request.OrganizationName);
                    }

                    // The project repository is deleted only after its modules have been renamed
                    // out of it.
                    repositoryHandler.DeleteRepository(organizationId, projectRepo.Id,
                        systemSeid, methodCall.ClientAddress);

                    mLog.InfoFormat("Project repository '{0}' deleted in organization '{1}'",
                        projectRepo.Name, request.OrganizationName);

                    return organizationId;
                });
        }

        static void SetStandardCloudPermissions(
            IServerSecurityHandler securityHandler,
            uint organizationId,
            string organizationName,
            RepositoryServerInfo repServerInfo,
            Guid trId, SEID systemSeid, string clientAddress)
        {
            SetPermissionsIfGroupExists(securityHandler, organizationId, organizationName, repServerInfo,
                DefaultGroups.Cloud.Seids.Administrators, GroupPermissions.CloudAdministrators,
                trId, systemSeid, clientAddress);

            SetPermissionsIfGroupExists(securityHandler, organizationId, organizationName, repServerInfo,
                DefaultGroups.Cloud.Seids.Developers, GroupPermissions.CloudDevelopers,
                trId, systemSeid, clientAddress);

            SetPermissions(securityHandler, organizationId, repServerInfo,
                SEIDConsts.OWNER_SEID, GroupPermissions.OwnerSeid,
                trId, systemSeid, clientAddress);
        }

        /// <summary>
        /// Removes only the cloud administrators and developers entries from the given ACL; every
        /// other entry keeps its permissions.
        /// </summary>
        static void RemoveDefaultGroupPermissions(
            IServerSecurityHandler securityHandler,
            uint organizationId,
            string organizationName,
            RepositoryServerInfo repServerInfo,
            Acl orgAcl,
            Guid trId, SEID systemSeid, string clientAddress)
        {
            foreach (AclEntry entry in orgAcl.Entries)
            {
                if (entry.Seid.Equals(DefaultGroups.Cloud.Seids.Administrators)
                    || entry.Seid.Equals(DefaultGroups.Cloud.Seids.Developers))
                {
                    securityHandler.RemovePermissions(organizationId, repServerInfo,
                        entry.Seid, trId, systemSeid, clientAddress);

                    mLog.InfoFormat("Legacy default group '{0}' permissions removed from organization '{1}' (id {2})",
                        entry.Seid.Data, organizationName, organizationId);
                }
            }
        }

        /// <summary>
        /// Compares SEIDs with Equals; an empty array gives false.
        /// </summary>
        static bool HasEntry(AclEntry[] entries, SEID seid)
        {
            return entries.Any(entry => entry.Seid.Equals(seid));
        }

        /// <summary>
        /// Does nothing when the cloud organization already had an entry for cloudGroup, because
        /// the copy loop already carried that entry over to unityGroup. Otherwise it logs a warning
        /// and writes the preset for unityGroup on the project.
        /// </summary>
        static void SetStandardPermissionsWhenNoOrganizationEntry(
            IServerSecurityHandler securityHandler,
            uint organizationId,
            RepositoryInfo projectRepo,
            bool bHadOrganizationEntry,
            SEID cloudGroup,
            SEID unityGroup,
            GroupPermissions permissions,
            Guid trId, SEID systemSeid, string clientAddress)
        {
            if (bHadOrganizationEntry)
                return;

            mLog.WarnFormat("The @cloud organization has no '{0}' permissions. " +
                "Setting the standard ones for '{1}' in project '{2}'",
                cloudGroup.Data, unityGroup.Data, projectRepo.Name);

            SetPermissions(securityHandler, organizationId, projectRepo,
                unityGroup, permissions, trId, systemSeid, clientAddress);
        }

        /// <summary>
        /// Applies the ReadOnly preset to the project's "-ro" group, skipping it when the group is
        /// unknown.
        /// </summary>
        static void SetReadOnlyGroupPermissions(
            IServerSecurityHandler securityHandler,
            uint organizationId,
            string organizationName,
            RepositoryInfo projectRepo,
            Guid trId, SEID systemSeid, string clientAddress)
        {
            SetPermissionsIfGroupExists(securityHandler, organizationId, organizationName, projectRepo,
                GetReadOnlyGroup(projectRepo), GroupPermissions.ReadOnly,
                trId, systemSeid, clientAddress);
        }

        /// <summary>
        /// Derives the group name from the repository GUID: a GUID g gives the group "g-ro". No
        /// lookup is done, so the group may not exist.
        /// </summary>
        static SEID GetReadOnlyGroup(RepositoryInfo projectRepo)
        {
            return new SEID(projectRepo.GUID.ToString() + "-ro", bIsGroup: true);
        }

        /// <summary>
        /// OWNER and EVERYBODY are special SEIDs accepted without asking the provider; any other
        /// SEID counts only if the organization's auth provider reports it as known.
        /// </summary>
        static bool IsWritableSeid(string organizationName, SEID seid)
        {
            if (seid.Equals(SEIDConsts.OWNER_SEID) || seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return true;

            return SecurityFactory.GetAuthProvider(organizationName).IsKnownSeid(seid);
        }

        /// <summary>
        /// Writes the preset only when IsWritableSeid accepts the group; otherwise it logs at info
        /// level and returns without error.
        /// </summary>
        static void SetPermissionsIfGroupExists(
            IServerSecurityHandler securityHandler,
            uint organizationId,
            string organizationName,
            ObjectInfo objectInfo,
            SEID group,
            GroupPermissions permissions,
            Guid trId, SEID systemSeid, string clientAddress)
        {
            if (!IsWritableSeid(organizationName, group))
            {
                mLog.InfoFormat("Group '{0}' does not exist, skipping its permissions", group.Data);
                return;
            }

            SetPermissions(securityHandler, organizationId, objectInfo, group, permissions,
                trId, systemSeid, clientAddress);
        }

        /// <summary>
        /// Writes a preset's granted and denied masks and clears both override masks.
        /// </summary>
        static void SetPermissions(
            IServerSecurityHandler securityHandler,
            uint organizationId,
            ObjectInfo objectInfo,
            SEID seid,
            GroupPermissions permissions,
            Guid trId, SEID systemSeid, string clientAddress)
        {
            securityHandler.SetPermissions(organizationId, objectInfo, seid,
                permissions.Granted, permissions.Denied,
                Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS, trId, systemSeid, clientAddress);
        }

        static SEID GetAdaptedSeidForUnity(SEID seid, SEID adminGroup, SEID devGroup)
        {
            if (seid.Equals(DefaultGroups.Cloud.Seids.Administrators))
                return adminGroup;

            if (seid.Equals(DefaultGroups.Cloud.Seids.Developers))
                return devGroup;

            return seid;
        }

        /// <summary>
        /// Inverse of GetAdaptedSeidForUnity for the rollback; SEIDs other than the two project
        /// groups pass through unchanged.
        /// </summary>
        static SEID GetAdaptedSeidForCloud(SEID seid, SEID adminGroup, SEID readWriteGroup)
        {
            if (seid.Equals(adminGroup))
                return DefaultGroups.Cloud.Seids.Administrators;

            if (seid.Equals(readWriteGroup))
                return DefaultGroups.Cloud.Seids.Developers;

            return seid;
        }

        /// <summary>
        /// Looked up from ServiceGarage by registered service name on each call.
        /// </summary>
        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return ServiceGarage.Get().FindService<IServerRepositoryHandler>("RepositoryHandler");
        }

        static IServerSecurityHandler GetSecurityHandler()
        {
            return ServiceGarage.Get().FindService<IServerSecurityHandler>("SecurityHandler");
        }

        /// <summary>
        /// A null provider from the factory is skipped without error, so the reload is a no-op for
        /// it.
        /// </summary>
        void ReloadUsersAndGroups(string organization)
        {
            ICloudSEIDProvider authProvider = mCloudProviderFactory.GetAuthProvider(organization);
            authProvider?.ReloadUsersAndGroups();
        }

        static readonly ILog mLog = LogManager.GetLogger("MigrateOrganization");
    }
}
