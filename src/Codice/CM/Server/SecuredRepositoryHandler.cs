/*
 * Sits in front of another repository handler, checks the caller's rights through the permission
 * checker for the organization, and then forwards the call to that handler. Write operations are
 * checked before they are forwarded. Single-repository reads are fetched first and then checked
 * against the returned repository's id and owner. The repository list is fetched and then
 * filtered. The one piece of shared state is the chained handler, so Chain must be called before
 * any call can reach the real handler. Permission checks run before the null test on that handler,
 * which means a refused caller gets a security exception even when nothing is chained.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.CM.Server
{
    /// <summary>
    /// Guard placed before the next repository handler in a chain. Creating, adding and restoring
    /// need mkrepository on the repository server; deleting needs rmrepository and renaming needs
    /// rename on the repository; reads need view. Lists drop the repositories the user may not
    /// view. While nothing is chained every operation returns its empty default.
    /// </summary>
    public class SecuredRepositoryHandler : IChain, IServerRepositoryHandler, ICmService
    {
        /// <summary>
        /// Only the first handler offered under the name "IServerRepositoryHandler" is kept. Later
        /// offers, and offers under any other interface name, are ignored. If dst does not
        /// implement the interface, the cast throws.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IServerRepositoryHandler" && mChained == null)
                mChained = (IServerRepositoryHandler)dst;
        }

        /// <summary>
        /// Synchronized makes each call lock on this instance, so two concurrent InitService calls
        /// run one after the other. ShutdownService takes no such lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            // The is test is false for null, so an unchained handler, or one that is not a
            // service, is skipped without error.
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        /// <summary>
        /// Existence checks need no permission. An unchained handler reports false.
        /// </summary>
        public bool CheckRepositoryExists(
            uint orgId, string repositoryName, SEID user, string clientMachine)
        {
            if (mChained == null)
                return false;

            return mChained.CheckRepositoryExists(orgId, repositoryName, user, clientMachine);
        }

        public RepositoryInfo CreateRepository(
            uint orgId,
            string repositoryName,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine)
        {
            // Rights are checked before the chain test, so an unauthorized create throws even if
            // no handler is chained.
            CheckCreateRepositoryPermissions(orgId, author, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.CreateRepository(
                orgId, repositoryName, type, author, user, clientMachine);
        }

        public RepositoryInfo CreateRepositoryWithGuid(
            uint orgId,
            string repositoryName,
            Guid repGuid,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine)
        {
            CheckCreateRepositoryPermissions(orgId, author, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.CreateRepositoryWithGuid(
                orgId, repositoryName, repGuid, type, author, user, clientMachine);
        }

        public void AddRepository(
            uint orgId,
            string repositoryDb,
            string repositoryName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            CheckCreateRepositoryPermissions(orgId, author, user, clientMachine);

            if (mChained == null)
                return;

            mChained.AddRepository(
                orgId, repositoryDb, repositoryName, author, user, clientMachine);
        }

        public RepositoryInfo UndeleteRepository(
            uint orgId,
            Guid guid,
            string newName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            CheckCreateRepositoryPermissions(orgId, author, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.UndeleteRepository(orgId, guid, newName, author, user, clientMachine);
        }

        public void DeleteRepository(
            uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            CheckRepositoryPermission(
                orgId, repositoryId, Permissions.rmrepository, user, clientMachine);

            if (mChained == null)
                return;

            mChained.DeleteRepository(orgId, repositoryId, user, clientMachine);
        }

        public void RenameRepository(
            uint orgId, RepId repositoryId, string newName, SEID user, string clientMachine)
        {
            // The project-repository check runs before the rename permission check, so it applies
            // whatever rename right the user holds.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repositoryId);

            CheckRepositoryPermission(
                orgId, repositoryId, Permissions.rename, user, clientMachine);

            if (mChained == null)
                return;

            mChained.RenameRepository(orgId, repositoryId, newName, user, clientMachine);
        }

        public RepositoryInfo[] GetRepositoryList(
            uint orgId, RepositoryType type, SEID user, string clientMachine)
        {
            // No permission is needed to ask for the list. Visibility is applied afterwards, per
            // repository.
            if (mChained == null)
                return null;

            RepositoryInfo[] result = mChained.GetRepositoryList(orgId, type, user, clientMachine);

            // A null list from the chained handler is passed on as null and never reaches the
            // pruning step.
            if (result == null)
                return null;

            return SecurityManager.SecurityFactory.GetCheckPermission(orgId).PruneRepositoryList(
                orgId, result, user);
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            // A repository that does not exist comes back as null with no permission check. One
            // that exists but may not be viewed raises a security exception instead of returning
            // null.
            return CheckViewPermission(
                orgId,
                mChained.GetRepositoryInfo(orgId, repositoryId, user, clientMachine),
                user,
                clientMachine);
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, string name, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            return CheckViewPermission(
                orgId,
                mChained.GetRepositoryInfo(orgId, name, user, clientMachine),
                user,
                clientMachine);
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, Guid guid, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            return CheckViewPermission(
                orgId,
                mChained.GetRepositoryInfo(orgId, guid, user, clientMachine),
                user,
                clientMachine);
        }

        public HashAlgorithmType GetRepositoryHashingAlgorithm(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            // Reading the hashing algorithm needs view on the repository. An unchained handler
            // answers Unknown only after that check passes.
            CheckRepositoryPermission(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return HashAlgorithmType.Unknown;

            return mChained.GetRepositoryHashingAlgorithm(orgId, repId, user, clientMachine);
        }

        public void SetRepositoryHashingAlgorithm(
            uint orgId, RepId repId, HashAlgorithmType algorithm, SEID user, string clientMachine)
        {
            // Changing the algorithm needs change on the repository rather than rename or chgperm.
            CheckRepositoryPermission(orgId, repId, Permissions.change, user, clientMachine);

            if (mChained == null)
                return;

            mChained.SetRepositoryHashingAlgorithm(orgId, repId, algorithm, user, clientMachine);
        }

        public void RepCommitTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            // Transaction commit and rollback are forwarded with no permission check.
            if (mChained == null)
                return;

            mChained.RepCommitTransaction(orgId, trId, user, clientMachine);
        }

        public void RepRollbackTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return;

            mChained.RepRollbackTransaction(orgId, trId, user, clientMachine);
        }

        public RepositoryServerInfo GetRepositoryServerInfo(
            uint orgId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            return mChained.GetRepositoryServerInfo(orgId, user, clientMachine);
        }

        public IList CheckRepositoryServerDB(uint orgId, SEID user, string clientMachine)
        {
            // Checking the repository server database needs chgperm on the repository server.
            // Checking one repository's database needs chgperm on that repository.
            CheckRepServerPermission(orgId, Permissions.chgperm, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.CheckRepositoryServerDB(orgId, user, clientMachine);
        }

        public IList CheckRepositoryDB(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            CheckRepositoryPermission(orgId, repId, Permissions.chgperm, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.CheckRepositoryDB(orgId, repId, user, clientMachine);
        }

        public bool CheckConnection(uint orgId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return false;

            return mChained.CheckConnection(orgId, user, clientMachine);
        }

        public bool CheckConnection(uint orgId, string repName, SEID user, string clientMachine)
        {
            if (mChained == null)
                return false;

            return mChained.CheckConnection(orgId, repName, user, clientMachine);
        }

        public SEIDWorkingMode GetWorkingMode(uint orgId, SEID user, string clientMachine)
        {
            // Unlike the other operations, the working mode does not fall back to an empty
            // default. Without a chained handler it comes from the organization's security
            // factory.
            if (mChained == null)
                return SecurityManager.SecurityFactory.GetWorkingMode(orgId);

            return mChained.GetWorkingMode(orgId, user, clientMachine);
        }

        /// <summary>
        /// Creating on behalf of another author also needs chgowner on the repository server.
        /// </summary>
        static void CheckCreateRepositoryPermissions(
            uint orgId, SEID author, SEID user, string clientMachine)
        {
            // Both checks are made for the calling user, not for the author. For example, if user
            // B creates a repository for author A, B needs mkrepository and chgowner on the
            // repository server.
            CheckRepServerPermission(orgId, Permissions.mkrepository, user, clientMachine);

            // A null author, or one the SEID != operator treats as the user, needs only
            // mkrepository.
            if (author != null && author != user)
                CheckRepServerPermission(orgId, Permissions.chgowner, user, clientMachine);
        }

        /// <summary>
        /// A null repInfo means the repository was not found and is returned as is. Otherwise the
        /// check receives the repository's owner together with its id, and a refusal throws naming
        /// the repository and the view permission.
        /// </summary>
        static RepositoryInfo CheckViewPermission(
            uint orgId, RepositoryInfo repInfo, SEID user, string clientMachine)
        {
            if (repInfo == null)
                return null;

            if (!SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repInfo.Id, repInfo.Owner, Permissions.view, user, clientMachine))
            {
                throw SecurityManager.SecurityHandler.NewSecurityAclException(
                    new SOTRepository(repInfo.Id), Permissions.view.ToString());
            }

            return repInfo;
        }

        /// <summary>
        /// Returns normally when the permission is granted and throws a security ACL exception
        /// otherwise. The exception names the repository and the permission's enum name, for
        /// example "rmrepository".
        /// </summary>
        internal static void CheckRepositoryPermission(
            uint orgId, RepId repId, Permissions permission, SEID user, string clientMachine)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, permission, user, clientMachine))
                return;

            throw SecurityManager.SecurityHandler.NewSecurityAclException(
                new SOTRepository(repId), permission.ToString());
        }

        /// <summary>
        /// Repository-server rights are checked the same way as repository rights, but a refusal
        /// names the repository server rather than a single repository.
        /// </summary>
        static void CheckRepServerPermission(
            uint orgId, Permissions permission, SEID user, string clientMachine)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepServerPermission(
                    orgId, permission, user, clientMachine))
                return;

            throw SecurityManager.SecurityHandler.NewSecurityAclException(
                new SOTRepositoryServer(), permission.ToString());
        }

        /// <summary>
        /// The chained handler is null until Chain stores it. While it is null, operations stop
        /// after their permission checks and return defaults.
        /// </summary>
        IServerRepositoryHandler mChained;
    }
}
