using System.Collections;

using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Repository management contract; repositories are addressed by numeric id or by name.
    /// </summary>
    public interface IRepositoryHandler
    {
        RepositoryInfo CreateRepository(string repositoryName);
        void AddRepository(string repositoryDB, string repositoryName);
        void DeleteRepository(long repId);
        RepositoryInfo RenameRepository(long repId, string newName);
        RepositoryInfo[] GetRepositoryList();
        long GetRepositoryByName(string name);
        RepositoryInfo GetRepositoryInfo(long repId);
        RepositoryInfo GetRepositoryInfo(string name);

        // Repository Server transaction operations
        void RepCommitTransaction(System.Guid trId);
        /// <summary>
        /// Commits and rollbacks both address a transaction by its Guid.
        /// </summary>
        void RepRollbackTransaction(System.Guid trId);
        RepositoryServerInfo GetRepositoryServerInfo();

        /// <summary>
        /// The two Check*DB calls return lists rather than throwing.
        /// </summary>
        IList CheckRepositoryServerDB();
        IList CheckRepositoryDB(long repId);
        bool CheckConnection();
        /// <summary>
        /// This overload checks the connection for one named repository.
        /// </summary>
        bool CheckConnection(string repName);
    }
}
