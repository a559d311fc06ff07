/*
 * Adapts the repository operations of IRepositoryHandler to an IServerRepositoryHandler, filling
 * in caller data from CmCallContext.Current. Every method resolves the organization id from the
 * configured organizations and the context's organization name, and passes it first. It then
 * passes its own arguments, followed by the context's user and machine name. Unlike the lock and
 * marker adapters, no current transaction is forwarded; the commit and rollback methods take a
 * transaction id explicitly instead. CreateRepository, CreateRepositoryWithGuid, AddRepository and
 * UndeleteRepository also pass the context's author. Nothing is cached, and results and exceptions
 * pass through unchanged.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.CM.Server.ExternalHandlerAdapters
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // This class wraps the IServerRepositoryHandler invocations with all the needed infos from
    // the context. We use internal, so the whole app is accesible.
    internal class RepositoryHandlerServerAdapter : IRepositoryHandler
    {
        /// <summary>
        /// Checks whether a repository of that name exists within the caller's organization. The
        /// boolean is the server handler's answer.
        /// </summary>
        bool IRepositoryHandler.CheckRepositoryExists(string repositoryName)
        {
            return mServerRepositoryHandler.CheckRepositoryExists(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repositoryName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Both author and user are forwarded, taken through two separate context calls, GetAuthor
        /// and GetUser.
        /// </summary>
        RepositoryInfo IRepositoryHandler.CreateRepository(
            string repositoryName, RepositoryType type)
        {
            return mServerRepositoryHandler.CreateRepository(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repositoryName,
                type,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Same as CreateRepository except that the caller supplies repGuid, placed between the
        /// name and the type in the forwarded call.
        /// </summary>
        RepositoryInfo IRepositoryHandler.CreateRepositoryWithGuid(
            string repositoryName, Guid repGuid, RepositoryType type)
        {
            return mServerRepositoryHandler.CreateRepositoryWithGuid(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repositoryName,
                repGuid,
                type,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Passes the database name before the repository name. Both are strings, so swapping them
        /// compiles, and the order must match the server method.
        /// </summary>
        void IRepositoryHandler.AddRepository(string repositoryDb, string repositoryName)
        {
            mServerRepositoryHandler.AddRepository(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repositoryDb,
                repositoryName,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Delete and rename address the repository by RepId and forward no author, only the user
        /// and machine name.
        /// </summary>
        void IRepositoryHandler.DeleteRepository(RepId repId)
        {
            mServerRepositoryHandler.DeleteRepository(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void IRepositoryHandler.RenameRepository(RepId repId, string newName)
        {
            mServerRepositoryHandler.RenameRepository(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                newName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Lists the repositories of the given type for the caller's organization. The array is
        /// returned exactly as the server handler produced it.
        /// </summary>
        RepositoryInfo[] IRepositoryHandler.GetRepositoryList(RepositoryType type)
        {
            return mServerRepositoryHandler.GetRepositoryList(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                type,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// This is one of three GetRepositoryInfo overloads, taking a RepId here and a name string
        /// and a Guid below. Overload resolution picks the server method that matches each
        /// argument's type.
        /// </summary>
        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(RepId repId)
        {
            return mServerRepositoryHandler.GetRepositoryInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(string name)
        {
            return mServerRepositoryHandler.GetRepositoryInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                name,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        RepositoryInfo IRepositoryHandler.GetRepositoryInfo(Guid guid)
        {
            return mServerRepositoryHandler.GetRepositoryInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Reads the hashing algorithm of repId. SetRepositoryHashingAlgorithm below writes it
        /// using the same organization, user and machine inputs.
        /// </summary>
        HashAlgorithmType IRepositoryHandler.GetRepositoryHashingAlgorithm(RepId repId)
        {
            return mServerRepositoryHandler.GetRepositoryHashingAlgorithm(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        void IRepositoryHandler.SetRepositoryHashingAlgorithm(
            RepId repId, HashAlgorithmType algorithm)
        {
            mServerRepositoryHandler.SetRepositoryHashingAlgorithm(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                algorithm,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The transaction is identified by the caller's trId rather than read from the context. It
        /// therefore acts on whatever id is passed, not necessarily the current transaction.
        /// </summary>
        void IRepositoryHandler.RepCommitTransaction(Guid trId)
        {
            mServerRepositoryHandler.RepCommitTransaction(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                trId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Mirrors RepCommitTransaction with the same arguments; only the server method called
        /// differs.
        /// </summary>
        void IRepositoryHandler.RepRollbackTransaction(Guid trId)
        {
            mServerRepositoryHandler.RepRollbackTransaction(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                trId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The server-wide queries from here to GetWorkingMode take no repository argument, only
        /// the organization, user and machine name.
        /// </summary>
        RepositoryServerInfo IRepositoryHandler.GetRepositoryServerInfo()
        {
            return mServerRepositoryHandler.GetRepositoryServerInfo(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns the server handler's non-generic IList. This signature does not fix the element
        /// type, so callers have to cast the elements.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryServerDB()
        {
            return mServerRepositoryHandler.CheckRepositoryServerDB(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Repository-specific counterpart of CheckRepositoryServerDB, with repId added.
        /// </summary>
        IList IRepositoryHandler.CheckRepositoryDB(RepId repId)
        {
            return mServerRepositoryHandler.CheckRepositoryDB(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// This overload takes no name. The overload below adds repName, and both return the server
        /// handler's boolean.
        /// </summary>
        bool IRepositoryHandler.CheckConnection()
        {
            return mServerRepositoryHandler.CheckConnection(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        SEIDWorkingMode IRepositoryHandler.GetWorkingMode()
        {
            return mServerRepositoryHandler.GetWorkingMode(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        bool IRepositoryHandler.CheckConnection(String repName)
        {
            return mServerRepositoryHandler.CheckConnection(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Restores a repository by Guid under newName and forwards the author, like the create
        /// methods. Guid and newName are passed in that order.
        /// </summary>
        RepositoryInfo IRepositoryHandler.UndeleteRepository(Guid guid, string newName)
        {
            return mServerRepositoryHandler.UndeleteRepository(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                guid, newName,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Stores the given IServerRepositoryHandler. Every method dereferences it without a check,
        /// so it must be non-null.
        /// </summary>
        internal RepositoryHandlerServerAdapter(
            IServerRepositoryHandler serverLockHandler)
        {
            mServerRepositoryHandler = serverLockHandler;
        }

        /// <summary>
        /// This is the adapter's sole state and is assigned once. All context data is read fresh on
        /// each call.
        /// </summary>
        readonly IServerRepositoryHandler mServerRepositoryHandler;
    }
}
