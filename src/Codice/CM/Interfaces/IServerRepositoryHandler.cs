/*
 * Declares repository management for the server as an interface that inherits
 * Codice.CM.Server.ICmService. Every method takes the organization id first and ends with the
 * caller's SEID and the client machine name. Only RepCommitTransaction and RepRollbackTransaction
 * take a transaction Guid, unlike the replication and review handlers, where every call does.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Interfaces
{
    public interface IServerRepositoryHandler : Codice.CM.Server.ICmService
    {
        bool CheckRepositoryExists(
            uint orgId,
            string repositoryName,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The author of the new repository and the calling user are passed as separate SEIDs.
        /// </summary>
        RepositoryInfo CreateRepository(
            uint orgId,
            string repositoryName,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes CreateRepository's parameters plus a repGuid supplied by the caller.
        /// </summary>
        RepositoryInfo CreateRepositoryWithGuid(
            uint orgId,
            string repositoryName,
            Guid repGuid,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine);

        void AddRepository(
            uint orgId,
            string repositoryDb,
            string repositoryName,
            SEID author,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Finds the repository by Guid rather than RepId and takes the name it is to have.
        /// </summary>
        RepositoryInfo UndeleteRepository(
            uint orgId,
            Guid guid,
            string newName,
            SEID author,
            SEID user,
            string clientMachine);

        void DeleteRepository(
            uint orgId,
            RepId repositoryId,
            SEID user,
            string clientMachine);

        void RenameRepository(
            uint orgId,
            RepId repositoryId,
            string newName,
            SEID user,
            string clientMachine);

        RepositoryInfo[] GetRepositoryList(
            uint orgId,
            RepositoryType type,
            SEID user,
            string clientMachine);

        /// <summary>
        /// GetRepositoryInfo has three overloads, which find a repository by RepId, by name or by
        /// Guid.
        /// </summary>
        RepositoryInfo GetRepositoryInfo(
            uint orgId,
            RepId repositoryId,
            SEID user,
            string clientMachine);

        RepositoryInfo GetRepositoryInfo(
            uint orgId,
            string name,
            SEID user,
            string clientMachine);

        RepositoryInfo GetRepositoryInfo(
            uint orgId,
            Guid guid,
            SEID user,
            string clientMachine);

        HashAlgorithmType GetRepositoryHashingAlgorithm(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        void SetRepositoryHashingAlgorithm(
            uint orgId,
            RepId repId,
            HashAlgorithmType algorithm,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Commit and rollback name no repository; the trId is their only target.
        /// </summary>
        void RepCommitTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        void RepRollbackTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        RepositoryServerInfo GetRepositoryServerInfo(
            uint orgId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Both database checks return non-generic IList, so the element types are not fixed by the
        /// signature.
        /// </summary>
        IList CheckRepositoryServerDB(
            uint orgId,
            SEID user,
            string clientMachine);

        IList CheckRepositoryDB(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        bool CheckConnection(
            uint orgId,
            SEID user,
            string clientMachine);

        SEIDWorkingMode GetWorkingMode(
            uint orgId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// A second CheckConnection overload that adds a repository name to the server-level check.
        /// </summary>
        bool CheckConnection(
            uint orgId,
            string repName,
            SEID user,
            string clientMachine);
    }
}
