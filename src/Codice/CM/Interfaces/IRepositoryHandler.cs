/*
 * Declares repository management: checking that a name exists, creating a repository with a
 * generated or caller-supplied Guid, registering an existing database under a name, deleting,
 * renaming and undeleting. It also covers lookup and listing, the hashing algorithm per
 * repository, commit and rollback of a transaction named by Guid, and server and database checks.
 * Most results come back as RepositoryInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Interfaces
{
    public interface IRepositoryHandler
    {
        bool CheckRepositoryExists(
            string repositoryName);

        RepositoryInfo CreateRepository(
            string repositoryName,
            RepositoryType type);

        /// <summary>
        /// Unlike CreateRepository, the caller supplies the Guid, which GetRepositoryInfo(Guid) and
        /// UndeleteRepository also take.
        /// </summary>
        RepositoryInfo CreateRepositoryWithGuid(
            string repositoryName,
            Guid repGuid,
            RepositoryType type);

        void AddRepository(
            string repositoryDb,
            string repositoryName);

        void DeleteRepository(
            RepId repId);

        void RenameRepository(
            RepId repId,
            string newName);

        RepositoryInfo[] GetRepositoryList(
            RepositoryType type);

        RepositoryInfo GetRepositoryInfo(
            RepId repId);

        /// <summary>
        /// GetRepositoryInfo has three overloads: by RepId, by name and by Guid.
        /// </summary>
        RepositoryInfo GetRepositoryInfo(
            string name);

        RepositoryInfo GetRepositoryInfo(
            Guid guid);

        HashAlgorithmType GetRepositoryHashingAlgorithm(
            RepId repId);

        void SetRepositoryHashingAlgorithm(
            RepId repId,
            HashAlgorithmType algorithm);

        void RepCommitTransaction(
            Guid trId);

        void RepRollbackTransaction(
            Guid trId);

        RepositoryServerInfo GetRepositoryServerInfo();

        IList CheckRepositoryServerDB();

        IList CheckRepositoryDB(
            RepId repId);

        bool CheckConnection();

        SEIDWorkingMode GetWorkingMode();

        bool CheckConnection(
            string repName);

        RepositoryInfo UndeleteRepository(
            Guid guid,
            string newName);
    }
}
