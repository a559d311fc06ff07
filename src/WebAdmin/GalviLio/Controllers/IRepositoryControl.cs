/*
 * Manages projects and repositories of an organization addressed by genesis organization id:
 * creating projects and repositories, looking them up, renaming, reactivating, deleting, listing,
 * and setting or resetting permissions. Every method takes the PlasticMethodCall first and the
 * acting user's SEID near the end. GetRepositories is the only method keyed by cloud organization
 * name instead.
 */
#nullable enable

using System;
using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.GalviLio.Models.Responses;

namespace WebAdmin.GalviLio.Controllers
{
    public interface IRepositoryControl
    {
        /// <summary>
        /// The three group SEIDs are nullable, unlike callerUser, so any of them may be passed as
        /// null.
        /// </summary>
        RepositoryResponse CreateProject(
            PlasticMethodCall methodCall,
            string genesisOrgId,
            string projectName,
            Guid unityProjectGuid,
            SEID callerUser,
            SEID? adminGroup, SEID? readWriteGroup, SEID? readonlyGroup);

        /// <summary>
        /// Takes the same nullable group trio as CreateProject, applied to an existing project
        /// given as RepositoryInfo.
        /// </summary>
        RepositoryResponse ResetProjectPermissions(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetProject,
            SEID callerUser,
            SEID? adminGroup, SEID? readWriteGroup, SEID? readOnlyGroup);

        /// <summary>
        /// Returns a RepositoryInfo, the form that rename, delete, listing and permission methods
        /// take.
        /// </summary>
        RepositoryInfo GetRepositoryByGuid(
            PlasticMethodCall methodCall,
            string genesisOrgId,
            Guid repositoryGuid,
            SEID user);

        RepositoryResponse CreateRepository(
            PlasticMethodCall methodCall,
            string genesisOrgId,
            string projectName,
            string repositoryName,
            RepositoryType repositoryType,
            SEID owner);

        RepositoryResponse RenameRepository(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetRepository,
            string newName,
            SEID callerUser);

        /// <summary>
        /// Takes a Guid and repository type instead of a RepositoryInfo, plus the name to
        /// reactivate under.
        /// </summary>
        RepositoryResponse ReactivateRepository(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            Guid targetRepoGuid,
            RepositoryType targetRepositoryType,
            string newName,
            SEID callerUser);

        RepositoryResponse DeleteRepository(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo repository,
            SEID callerUser);

        List<RepositoryResponse> GetRepositories(
            PlasticMethodCall methodCall,
            string cloudOrganizationName,
            SEID callerUser);

        /// <summary>
        /// includeDeleted widens the list to the project's deleted repositories.
        /// </summary>
        List<ProjectRepositoryResponse> GetProjectRepositories(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo projectRepo,
            bool includeDeleted,
            SEID callerUser);

        void ResetPermissionOverride(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetRepo,
            SEID callerUser);

        /// <summary>
        /// Allowed and denied permissions for one target SEID on one repository are passed as
        /// separate values.
        /// </summary>
        PlasticPermissionResponse SetRepositoryPermissions(
            PlasticMethodCall methodCall,
            string genesisOrganizationId,
            RepositoryInfo targetRepo,
            SEID targetSeid,
            Permissions allowPermissions,
            Permissions denyPermissions,
            SEID callerUser);
    }
}
