/*
 * Reads go straight to RepositoryQueryFactory, and changes go to RepositoryStoreFactory or the
 * secured object creator. The name and existence checks run before any change, so a duplicate name
 * or a missing repository throws CmException and nothing is written. Audit entries are written
 * only after a change succeeds. Creating a repository registers it first and then, unless it is a
 * Project, seeds its content. The static workspace helpers build a fresh handler and go through
 * the same public methods. The user and clientMachine parameters are used only for audit and
 * tracking, and many methods ignore them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.Audit;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Server-side repository operations: create, add, restore, delete, rename, list and query
    /// repositories, and the repository server itself. The last handler of the repository chain,
    /// so it does the data changes and leaves permissions to SecuredRepositoryHandler.
    /// </summary>
    public class RepositoryHandler : IChain, IServerRepositoryHandler, ICmService,
        SecurityManager.Owner.IGetRepositoryOwner
    {
        public void Chain(object dst, string interfaceName)
        {
            // Only the first handler chained under that interface name is kept; later calls and
            // other names are ignored.
            if (interfaceName == "IServerRepositoryHandler" && mChained == null)
                mChained = (IServerRepositoryHandler)dst;
        }

        /// <summary>
        /// Synchronized locks the instance, so concurrent calls on one handler register the owner
        /// lookup only once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            SecurityManager.SecurityFactory.RegisterGetRepositoryOwner(this);
            mbIsInitialized = true;
        }

        SEID SecurityManager.Owner.IGetRepositoryOwner.GetOwner(uint orgId, SOTRepository rep)
        {
            // The owner is looked up by the repository id of the secured object.
            return DataQueryFactory.GetOwnerQuery().GetRepositoryOwner(orgId, rep.RepId);
        }

        public void ShutdownService()
        {
            // Only the flag is reset, so the next InitService registers again.
            mbIsInitialized = false;
        }

        public bool CheckRepositoryExists(
            uint orgId, string repositoryName, SEID user, string clientMachine)
        {
            // A plain name lookup: the user and machine are not checked.
            return RepositoryQueryFactory.Get().RepositoryExistsByName(orgId, repositoryName);
        }

        public RepositoryInfo CreateRepository(
            uint orgId,
            string repositoryName,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine)
        {
            // Each call gets a new random GUID.
            return CreateRepositoryWithGuid(
                orgId, repositoryName, Guid.NewGuid(), type, author, user, clientMachine);
        }

        /// <summary>
        /// The repository is registered under its name, then it gets its initial content: the main
        /// branch and changeset 0 holding an empty root directory.
        /// </summary>
        public RepositoryInfo CreateRepositoryWithGuid(
            uint orgId,
            string repositoryName,
            Guid repGuid,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine)
        {
            // A null or empty name is reported as REP_NOT_FOUND.
            if (string.IsNullOrEmpty(repositoryName))
                throw new CmException("REP_NOT_FOUND", repositoryName);

            if (RepositoryQueryFactory.Get().RepositoryExistsByName(orgId, repositoryName))
            {
                throw new CmException(
                    "REP_ALREADY_EXISTS", repositoryName, ServerSettings.Get().GetFullServer());
            }

            // The author becomes the owner; user is used only when author is null.
            SEID owner = author != null ? author : user;

            // No module and an invalid parent id create a top-level repository.
            Module module = null;
            RepId parentRepId = RepId.Invalid;

            RepositoryInfo repInfo = SecurityManager.SecurityFactory.GetObjectCreator().CreateRepository(
                orgId, repositoryName, repGuid, module, parentRepId, type, owner);

            RepositoryStoreFactory.Get().RegisterNewRepository(orgId, repInfo, module, parentRepId);

            // Project repositories get no main branch, root or changeset 0.
            if (type != RepositoryType.Project)
                CreateInitialContent(orgId, repInfo.Id, owner);

            Audit.Log.Write(AuditEvent.RepositoryChange, orgId, repInfo.Id, user, clientMachine,
                "New repository: {0} ({1})", repInfo.Name, repInfo.Id);

            Cloud.ServerPartialUsage.RegisterRepository(orgId, repInfo.Id, type, Guid.Empty);

            TrackEvent.TrackCreateRepository(orgId, user, type);

            mLog.InfoFormat("Repository {0} created with id {1}", repInfo.Name, repInfo.Id);

            return repInfo;
        }

        public void AddRepository(
            uint orgId,
            string repositoryDb,
            string repositoryName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            if (RepositoryQueryFactory.Get().RepositoryExistsByName(orgId, repositoryName))
            {
                throw new CmException(
                    "REP_ALREADY_EXISTS", repositoryName, ServerSettings.Get().GetFullServer());
            }

            // The database string is turned into a RepId; RepId.Invalid throws REP_NOT_FOUND with
            // the original string.
            RepId repId = RepIdFromString.Get(repositoryDb);

            if (repId.Equals(RepId.Invalid))
                throw new CmException("REP_NOT_FOUND", repositoryDb);

            RepositoryStoreFactory.Get().AddRepositoryFromDb(
                orgId, repId, repositoryName, author != null ? author : user);

            Audit.Log.Write(AuditEvent.RepositoryChange, orgId, repId, user, clientMachine,
                "Repository added: {0} from db {1}", repositoryName, repositoryDb);
        }

        public RepositoryInfo UndeleteRepository(
            uint orgId,
            Guid guid,
            string newName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            IRepositoryQuery query = RepositoryQueryFactory.Get();

            // Only deleted repositories are searched by this GUID.
            RepositoryInfo deleted = query.GetDeletedRepositoryInfoByGuid(orgId, guid);

            if (deleted == null)
                throw new CmException("REP_NOT_FOUND", guid.ToString());

            // An empty newName restores the old name. The name is checked against live
            // repositories, so a restore cannot create a duplicate.
            string name = string.IsNullOrEmpty(newName) ? deleted.Name : newName;

            if (query.RepositoryExistsByName(orgId, name))
            {
                throw new CmException(
                    "REP_ALREADY_EXISTS", name, ServerSettings.Get().GetFullServer());
            }

            RepositoryStoreFactory.Get().RestoreRepository(orgId, deleted.Id, name);

            // Read again after the restore so the result carries the restored name.
            RepositoryInfo result = query.GetRepositoryInfo(orgId, deleted.Id);

            Audit.Log.Write(AuditEvent.RepositoryChange, orgId, deleted.Id, user, clientMachine,
                "Repository restored: {0} ({1})", name, deleted.Id);

            // Restore tracking uses the organization name, where create and delete track by orgId.
            TrackEvent.TrackRestoreRepository(
                Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId), user, result.Type);

            return result;
        }

        public void DeleteRepository(
            uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            // Throws REP_DOESNT_EXIST before anything is removed. The info read here is what the
            // audit and log use afterwards.
            RepositoryInfo repInfo = GetExistingRepository(orgId, repositoryId);

            // The store reports what it did with the repository; that action is written to the
            // audit and the log.
            RemoveRepositoryAction action =
                RepositoryStoreFactory.Get().RemoveRepository(orgId, repositoryId);

            Audit.Log.Write(AuditEvent.RepositoryDelete, orgId, repositoryId, user, clientMachine,
                "Repository deleted: {0} ({1}), {2}", repInfo.Name, repositoryId, action);

            TrackEvent.TrackDeleteRepository(orgId, user, repInfo.Type);

            mLog.InfoFormat("Repository {0} ({1}) deleted: {2}", repInfo.Name, repositoryId, action);
        }

        public void RenameRepository(
            uint orgId, RepId repositoryId, string newName, SEID user, string clientMachine)
        {
            RepositoryInfo repInfo = GetExistingRepository(orgId, repositoryId);

            // The repository is checked to exist before the name is validated.
            if (string.IsNullOrEmpty(newName))
                throw new CmException("REP_NOT_FOUND", newName);

            // Renaming a repository to its current name also throws REP_ALREADY_EXISTS, because
            // that name already exists.
            if (RepositoryQueryFactory.Get().RepositoryExistsByName(orgId, newName))
            {
                throw new CmException(
                    "REP_ALREADY_EXISTS", newName, ServerSettings.Get().GetFullServer());
            }

            RepositoryStoreFactory.Get().RenameRepository(orgId, repositoryId, newName);

            Audit.Log.Write(AuditEvent.RepositoryChange, orgId, repositoryId, user, clientMachine,
                "Repository renamed: {0} -> {1} ({2})", repInfo.Name, newName, repositoryId);
        }

        public RepositoryInfo[] GetRepositoryList(
            uint orgId, RepositoryType type, SEID user, string clientMachine)
        {
            List<RepositoryInfo> result = RepositoryQueryFactory.Get().GetAllRepositories(orgId, type);

            // A null list from the query becomes an empty array.
            return result == null ? new RepositoryInfo[0] : result.ToArray();
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            return GetExistingRepository(orgId, repositoryId);
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, string name, SEID user, string clientMachine)
        {
            // A name lookup that finds nothing throws REP_NOT_FOUND, while the lookup by id throws
            // REP_DOESNT_EXIST.
            RepositoryInfo result = RepositoryQueryFactory.Get().GetRepositoryInfoByName(orgId, name);

            if (result == null)
                throw new CmException("REP_NOT_FOUND", name);

            return result;
        }

        public RepositoryInfo GetRepositoryInfo(
            uint orgId, Guid guid, SEID user, string clientMachine)
        {
            RepositoryInfo result = RepositoryQueryFactory.Get().GetRepositoryInfoByGuid(orgId, guid);

            if (result == null)
                throw new CmException("REP_NOT_FOUND", guid.ToString());

            return result;
        }

        public HashAlgorithmType GetRepositoryHashingAlgorithm(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            return Codice.CM.Server.GetRepositoryHashingAlgorithm.Get(orgId, repId);
        }

        /// <summary>
        /// The algorithm is kept as the value of an internal attribute on changeset 0.
        /// </summary>
        public void SetRepositoryHashingAlgorithm(
            uint orgId, RepId repId, HashAlgorithmType algorithm, SEID user, string clientMachine)
        {
            Codice.CM.Server.SetRepositoryHashingAlgorithm.Set(orgId, repId, algorithm, user);
        }

        public void RepCommitTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            // Works through the explicit transaction manager by transaction id; orgId is not used.
            TransactionManager.Get().Explicit.Commit(trId);
        }

        public void RepRollbackTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            TransactionManager.Get().Explicit.Rollback(trId);
        }

        public RepositoryServerInfo GetRepositoryServerInfo(
            uint orgId, SEID user, string clientMachine)
        {
            RepositoryServerInfo result = new RepositoryServerInfo();
            result.ServerName = ServerSettings.Get().GetFullServer();
            // Owner of this organization's repository server.
            result.Owner = DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner(orgId);
            return result;
        }

        /// <summary>
        /// Returns the problems found, one entry each: the databases that cannot be opened.
        /// </summary>
        public IList CheckRepositoryServerDB(uint orgId, SEID user, string clientMachine)
        {
            ArrayList errors = new ArrayList();

            // Only whether the repositories database exists is checked, so the list holds zero or
            // one entries.
            if (!RepositoryStoreFactory.Get().RepositoriesDatabaseExists(orgId))
                errors.Add(string.Format("The repositories database of organization {0} does not exist", orgId));

            return errors;
        }

        public IList CheckRepositoryDB(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            ArrayList errors = new ArrayList();

            // Zero or one entries, depending only on whether the repository exists.
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(orgId, repId))
                errors.Add(string.Format("The repository {0} does not exist", repId));

            return errors;
        }

        public bool CheckConnection(uint orgId, SEID user, string clientMachine)
        {
            // The connection counts as good when the repositories database exists.
            return RepositoryStoreFactory.Get().RepositoriesDatabaseExists(orgId);
        }

        public bool CheckConnection(uint orgId, string repName, SEID user, string clientMachine)
        {
            // The connection counts as good when a repository with that name exists.
            return RepositoryQueryFactory.Get().RepositoryExistsByName(orgId, repName);
        }

        public SEIDWorkingMode GetWorkingMode(uint orgId, SEID user, string clientMachine)
        {
            return SecurityManager.SecurityFactory.GetWorkingMode(orgId);
        }

        /// <summary>
        /// A cloud workspace keeps its data in a WorkspaceStorage repository of its own. The
        /// workspace name lives in the workspace share, so the repository takes a unique name
        /// and two users can own workspaces with the same name.
        /// </summary>
        internal static RepId CreateWorkspaceRepository(
            uint orgId, string workspaceName, SEID author, SEID user, string clientMachine)
        {
            // One GUID serves as both the repository name and its GUID.
            Guid repGuid = Guid.NewGuid();

            RepositoryInfo repInfo = new RepositoryHandler().CreateRepositoryWithGuid(
                orgId, repGuid.ToString(), repGuid, RepositoryType.WorkspaceStorage,
                author, user, clientMachine);

            mLog.InfoFormat("Workspace {0} stored in repository {1}", workspaceName, repInfo.Id);

            return repInfo.Id;
        }

        /// <summary>
        /// Returns false, instead of throwing, when the repository no longer exists.
        /// </summary>
        internal static bool TryDeleteWorkspaceRepository(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            // Checked first because DeleteRepository throws REP_DOESNT_EXIST for a missing
            // repository.
            if (RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId) == null)
                return false;

            new RepositoryHandler().DeleteRepository(orgId, repId, user, clientMachine);
            return true;
        }

        static RepositoryInfo GetExistingRepository(uint orgId, RepId repId)
        {
            RepositoryInfo result = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            if (result == null)
                throw new CmException("REP_DOESNT_EXIST", repId);

            return result;
        }

        /// <summary>
        /// The main branch, the root directory item and its first revision, and changeset 0 on
        /// main whose tree is that empty root.
        /// </summary>
        static void CreateInitialContent(uint orgId, RepId repId, SEID owner)
        {
            // All initial objects are created under the implicit transaction.
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            IDataQuery query = DataQueryFactory.Get();
            ISecuredObjectCreator creator = SecurityManager.SecurityFactory.GetObjectCreator();

            DateTime now = SystemDateTime.GetDateTime();

            // The creation time is stored as UTC ticks converted to ulong.
            BranchInfo mainBranch = creator.CreateBranch(
                orgId, repId, -1, MAIN_BRANCH_NAME, -1, InternalGuids.MainBranch,
                string.Empty, (ulong)now.ToUniversalTime().Ticks, owner);

            ItemInfo rootItem = new ItemInfo();
            // The root item and its revision take separate ids from the repository's object id
            // sequence.
            rootItem.Id = query.GetNextRepositoryObjectId(orgId, repId);
            rootItem.RepId = repId;
            rootItem.Owner = owner;
            rootItem.Type = EnumItemType.enDirectory;

            creator.CreateItems(orgId, repId, new List<ItemInfo> { rootItem }, trId);

            // The changeset id is reserved before the revision is built, because the revision
            // records it.
            long csetId = query.GetNextChangesetId(orgId, repId);

            RevisionInfo rootRevision = new RevisionInfo();
            rootRevision.Id = query.GetNextRepositoryObjectId(orgId, repId);
            rootRevision.RepId = repId;
            rootRevision.Owner = owner;
            rootRevision.ItemId = rootItem.Id;
            rootRevision.BranchId = mainBranch.Id;
            rootRevision.Changeset = csetId;
            // The first root revision has no parent, so ParentId is -1.
            rootRevision.ParentId = -1;
            rootRevision.Type = EnumRevisionType.enDirectory;
            rootRevision.Size = 0;

            // The revision exists before the changeset is created, since the changeset points at
            // rootRevision.Id as its tree.
            creator.CreateRevisions(orgId, repId, new List<RevisionInfo> { rootRevision }, trId);

            creator.CreateChangeset(
                orgId, repId, csetId, string.Empty, mainBranch.Id, now,
                -1, true, rootRevision.Id, InternalGuids.ChangesetZero, owner, trId);

            // The head of main becomes this changeset 0.
            DataStoreFactory.Get().UpdateBranchHead(orgId, repId, mainBranch.Id, csetId, trId);

            // The link types that merges, cherry-picks and intervals are recorded with.
            creator.CreateLink(orgId, repId, InternalNames.MergeLink, string.Empty, InternalGuids.MergeLink, owner, trId);
            creator.CreateLink(orgId, repId, InternalNames.CherryPickLink, string.Empty, InternalGuids.CherryPickLink, owner, trId);
            creator.CreateLink(orgId, repId, InternalNames.IntervalCherryPickLink, string.Empty, InternalGuids.IntervalCherryPickLink, owner, trId);
            creator.CreateLink(orgId, repId, InternalNames.CherryPickSubtractiveLink, string.Empty, InternalGuids.CherryPickSubtractiveLink, owner, trId);
            creator.CreateLink(orgId, repId, InternalNames.IntervalCherryPickSubtractiveLink, string.Empty, InternalGuids.IntervalCherryPickSubtractiveLink, owner, trId);
            creator.CreateLink(orgId, repId, InternalNames.IntervalLink, string.Empty, InternalGuids.IntervalLink, owner, trId);
        }

        /// <summary>
        /// The name given to the branch created with each new repository.
        /// </summary>
        const string MAIN_BRANCH_NAME = "main";

        IServerRepositoryHandler mChained;
        bool mbIsInitialized;

        static readonly ILog mLog = LogManager.GetLogger("RepositoryHandler");
    }
}
