/*
 * Manages repositories within an organization's repositories data, which CreateRepositoriesData
 * sets up and RepositoriesDatabaseExists checks. It creates, registers, renames, restores, removes
 * and resets repositories.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    /// <summary>
    /// RemoveRepository returns this so that callers know which kind of removal took place.
    /// </summary>
    public enum RemoveRepositoryAction
    {
        SoftDelete,
        HardDelete
    }

    public interface IRepositoryStore
    {
        bool CreateRepositoriesData(uint orgId);

        /// <summary>
        /// Returns the new RepositoryInfo; RegisterNewRepository instead takes an existing
        /// RepositoryInfo.
        /// </summary>
        RepositoryInfo CreateRepository(uint orgId, string repositoryName, Guid repGuid,
            Module module, RepId parentRepId, RepositoryType type, SEID owner);

        void RegisterNewRepository(uint orgId, RepositoryInfo repInfo, Module module, RepId parentRepId);

        void RenameRepository(uint orgId, RepId repId, string newName);

        void RestoreRepository(uint orgId, RepId repId, string repositoryName);

        void AddRepositoryFromDb(uint orgId, RepId repId, string repositoryName, SEID owner);

        RemoveRepositoryAction RemoveRepository(uint orgId, RepId repId);

        void EraseJetRepository(uint orgId, RepId repId);

        void ResetRepositoryDate(uint orgId, RepId repId, DateTime timestamp);

        bool RepositoriesDatabaseExists(uint orgId);
    }
}
