/*
 * Declares repository lookups and operations within an organization: turning names or Guids into
 * ids and models, listing repositories, renaming, deleting, creating, validating, reading the hash
 * algorithm, and starting and polling a clone. Most calls take the caller's SEID, but the two
 * organization-wide listings take none.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Exceptions;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IRepositoriesQuery
    {
        /// <summary>
        /// These overloads differ only in whether an organization name is given.
        /// </summary>
        RepId GetId(string repositoryName, SEID seid, PlasticMethodCall? methodCall);
        RepId GetId(string organization, string repositoryName, SEID seid, PlasticMethodCall? methodCall);

        RepositoryModel GetRepositoryByName(
            string organization,
            string repoName,
            SEID seid,
            PlasticMethodCall? methodCall);

        RepositoryModel GetRepositoryByGuid(
            string organization,
            Guid repoGuid,
            SEID seid,
            PlasticMethodCall? methodCall);

        IEnumerable<RepositoryModel> GetAllRepositoryModelForUser(
            string organization,
            SEID seid,
            PlasticMethodCall? methodCall);

        /// <summary>
        /// Unlike the per-user listing above, this signature passes no SEID, so the result cannot
        /// depend on the caller's identity through it.
        /// </summary>
        IEnumerable<RepositoryModel> GetAllRepositoryModelForOrganization(
            string organization,
            PlasticMethodCall? methodCall);

        IList<RepositoryInfo> GetAllRepositoryInfo(
            string organization,
            RepositoryType repType,
            PlasticMethodCall? methodCall);

        RepositoryServerInfo GetRepositoryServerInfo(
            string organization,
            SEID seid,
            PlasticMethodCall? methodCall);

        /// <summary>
        /// Rename, Delete, GetHashAlgorithm and GetCloneStatus require a non-nullable
        /// PlasticMethodCall, whereas the other eleven members accept null.
        /// </summary>
        void Rename(
            string orgName,
            RepId targetRepId,
            string requestName,
            SEID user,
            PlasticMethodCall methodCall);

        void Delete(string orgName,
            RepId targetRepId,
            SEID user,
            PlasticMethodCall methodCall);

        RepositoryModel Create(
            string orgName,
            string name,
            RepositoryType type,
            SEID user,
            PlasticMethodCall? methodCall);

        /// <summary>
        /// Returns no value, and unlike the other members it takes the SEID after the method call.
        /// </summary>
        void IsValid(string orgName, string repoName, PlasticMethodCall? methodCall, SEID seid);

        HashAlgorithmType GetHashAlgorithm(
            string orgName,
            string repoName,
            SEID seid,
            PlasticMethodCall methodCall);

        (RepositoryModel, Guid) StartClone(
            string orgName,
            string repoName,
            string remoteServer,
            Guid? remoteRepoGuid,
            string remoteRepoName,
            Guid? remoteBranchGuid,
            string remoteBranchName,
            SEID remoteUser,
            SEID seid,
            PlasticMethodCall? methodCall);

        /// <summary>
        /// Takes a Guid named cloneGuid, the same type as the second element of the tuple that
        /// StartClone returns with the repository model.
        /// </summary>
        ReplicationStatus GetCloneStatus(
            string orgName,
            Guid cloneGuid,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
