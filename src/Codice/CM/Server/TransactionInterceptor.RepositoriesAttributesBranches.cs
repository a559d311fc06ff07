/*
 * Wraps the repository, attribute and branch operations of the server interceptor in a shared
 * transaction and logging envelope, then hands the real work to the handler fields mRepHandler,
 * mAttributeHandler and mBranchHandler. Each wrapped call opens or joins a transaction through
 * OnInit or OnInitRepId and writes an operations-log line. It then runs the handler inside a try
 * block and calls OnSuccess with the transaction id, or passes any exception to OnError and throws
 * what that returns. Repository-level calls open Constants.IMPLICIT_TRANSACTION, while attribute
 * and branch calls join the trId the caller passes. Calls that change data first run
 * CheckReadonlyModes.AbortWriteOperationIfNeeded, so that an abort happens before the handler is
 * touched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PlasticPipe.Server;

using Codice.LogWrapper;
using Codice.Utils;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using CheckReadonlyModes = Codice.CM.Server.CheckReadonlyModes;

namespace Codice.CM.Server
{
    public partial class TransactionInterceptor : BaseInterceptor,
                                    IServerItemHandler,
                                    IServerRepositoryHandler,
                                    IServerBranchHandler,
                                    IServerMarkerHandler,
                                    IServerLinkHandler,
                                    IServerSecurityHandler,
                                    IServerInfoHandler,
                                    IServerReplicationHandler,
                                    IServerAttributeHandler,
                                    IServerTriggerHandler,
                                    IServerReviewHandler,
                                    IServerLockHandler,
                                    IServerCloudWorkspaceHandler,
                                    IServerSubscriptionHandler,
                                    IInitServices
    {
        #region IServerRepositoryHandler implementation

        /// <summary>
        /// Returns the RepositoryInfo built by mRepHandler.CreateRepository unchanged. The sequence
        /// is: open an implicit transaction, log, run the read-only check, delegate, then
        /// OnSuccess. If any step inside the try throws, the transaction is closed through OnError
        /// instead.
        /// </summary>
        public RepositoryInfo CreateRepository(
            uint orgId,
            string repositoryName,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine)
        {
            // IMPLICIT_TRANSACTION means the caller supplies no transaction. The Guid that OnInit
            // returns is kept as trId, and that same id must reach OnSuccess or OnError. OnInit
            // runs before the try, so an exception thrown by OnInit itself never goes through
            // OnError.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            mOperationsLog.InfoFormat("Create repository {0}", repositoryName);
            try
            {
                // The check sits inside the try, so an abort it raises goes through OnError like
                // any handler failure. RepId.Invalid is passed because no repository exists yet to
                // name. The lambda is handed over, not run here. It captures orgId, user,
                // clientMachine and mRepHandler, and is evaluated only if
                // AbortWriteOperationIfNeeded calls it with a repository id.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    RepId.Invalid,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                // Both author and user are forwarded. The wrapper does not validate repositoryName
                // or type; that is left to the handler.
                RepositoryInfo result = mRepHandler.CreateRepository(
                    orgId, repositoryName, type, author, user, clientMachine);

                // OnSuccess is reached only when the handler returned without throwing. It runs
                // before the return, so the transaction is closed before the caller sees the
                // result.
                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                // OnError receives the caught exception plus the transaction id, and whatever
                // exception it returns is the one rethrown. The caller therefore sees OnError's
                // result rather than necessarily the original instance.
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Same envelope as CreateRepository, except the caller-chosen repGuid is forwarded
        /// unchanged to mRepHandler.CreateRepositoryWithGuid. The log line names only the
        /// repository, not the Guid.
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
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Create repository {0}", repositoryName);

            try
            {
                // The read-only check again uses RepId.Invalid, because the repository is being
                // created and has no id yet.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    RepId.Invalid,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                RepositoryInfo result = mRepHandler.CreateRepositoryWithGuid(
                    orgId, repositoryName, repGuid, type, author, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Forwards the repositoryDb and repositoryName pair to mRepHandler.AddRepository. Nothing
        /// is returned, so success is signalled only by the absence of an exception after
        /// OnSuccess.
        /// </summary>
        public void AddRepository(
            uint orgId,
            string repositoryDb,
            string repositoryName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Add repository {0} from db {1}", repositoryName, repositoryDb);

            try
            {
                // As in the create calls, no repository id is available, so the read-only check
                // runs with RepId.Invalid.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    RepId.Invalid,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mRepHandler.AddRepository(
                    orgId, repositoryDb, repositoryName, author, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Looks the repository up by guid and forwards newName; the log line records only the
        /// guid. The RepositoryInfo from mRepHandler.UndeleteRepository is returned as-is once
        /// OnSuccess has run.
        /// </summary>
        public RepositoryInfo UndeleteRepository(
            uint orgId,
            Guid guid,
            string newName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Undelete repository {0}", guid);

            try
            {
                // A guid is known here, but no RepId is, so the read-only check still uses
                // RepId.Invalid.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    RepId.Invalid,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                RepositoryInfo result = mRepHandler.UndeleteRepository(
                    orgId, guid, newName, author, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// The repository id is known, so OnInitRepId is used instead of OnInit. The id is
        /// forwarded to the transaction setup, both read-only checks and the handler.
        /// </summary>
        public void DeleteRepository(uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repositoryId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Delete repository {0}", repositoryId);

            try
            {
                // Two read-only checks run in sequence: this one without a specific repository,
                // then one for repositoryId. Either can abort, and the handler is reached only if
                // both pass.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    RepId.Invalid,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId_) => GetBackupDatabaseName(orgId, repositoryId_, user, clientMachine, mRepHandler));

                // This second check targets the repository being deleted, after the general check
                // above has passed.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repositoryId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId_) => GetBackupDatabaseName(orgId, repositoryId_, user, clientMachine, mRepHandler));

                mRepHandler.DeleteRepository(orgId, repositoryId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Follows the same two-check pattern as DeleteRepository: first with RepId.Invalid, then
        /// with repositoryId, and only then mRepHandler.RenameRepository. The new name is passed
        /// through unvalidated.
        /// </summary>
        public void RenameRepository(uint orgId, RepId repositoryId, string newName, SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repositoryId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Rename repository with ID {0} to {1}", repositoryId, newName);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    RepId.Invalid,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId_) => GetBackupDatabaseName(orgId, repositoryId_, user, clientMachine, mRepHandler));

                // This is the repository-specific check. If it aborts, the rename never reaches
                // the handler and OnError closes the transaction.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repositoryId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId_) => GetBackupDatabaseName(orgId, repositoryId_, user, clientMachine, mRepHandler));

                mRepHandler.RenameRepository(orgId, repositoryId, newName, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// A read path, so no read-only check is made; only transaction and logging wrap the
        /// handler. The type argument is forwarded to mRepHandler.GetRepositoryList, which decides
        /// what the returned array contains.
        /// </summary>
        public RepositoryInfo[] GetRepositoryList(
            uint orgId, RepositoryType type, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.Info("Retrieve repository list");

            try
            {
                RepositoryInfo[] result = mRepHandler.GetRepositoryList(orgId, type, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// This overload identifies the repository by RepId, so it opens the transaction with
        /// OnInitRepId. The name and Guid overloads below use OnInit instead.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(
            uint orgId, RepId repositoryId, SEID user, string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repositoryId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Get repository info {0}", repositoryId);

            try
            {
                RepositoryInfo result = mRepHandler.GetRepositoryInfo(orgId, repositoryId, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by name: with no RepId available, OnInit is used. The name is logged and
        /// forwarded unchanged.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(
            uint orgId, string name, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Get repository info {0}", name);

            try
            {
                RepositoryInfo result = mRepHandler.GetRepositoryInfo(orgId, name, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by Guid, with the same OnInit envelope as the name overload and a Guid in the log
        /// line.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(
            uint orgId, Guid guid, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Get repository info {0}", guid);

            try
            {
                RepositoryInfo result = mRepHandler.GetRepositoryInfo(orgId, guid, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Opens the transaction with OnInitRepId for repId and returns the HashAlgorithmType that
        /// mRepHandler reports, with no other processing.
        /// </summary>
        public HashAlgorithmType GetRepositoryHashingAlgorithm(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Get hashing algorithm for repository {0}", repId);

            try
            {
                HashAlgorithmType result = mRepHandler.GetRepositoryHashingAlgorithm(orgId, repId, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Wraps mRepHandler.SetRepositoryHashingAlgorithm in the transaction and log envelope.
        /// Both the algorithm and the repository id appear in the log line.
        /// </summary>
        public void SetRepositoryHashingAlgorithm(
            uint orgId, RepId repId, HashAlgorithmType algorithm, SEID user, string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Set hashing algorithm {0} for repository {1}", algorithm, repId);

            try
            {
                mRepHandler.SetRepositoryHashingAlgorithm(orgId, repId, algorithm, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Unlike the other repository calls, this one uses the caller's trId, not an implicit
        /// transaction. OnInit's return value is discarded, and the same trId is passed to the
        /// handler, OnSuccess and OnError.
        /// </summary>
        public void RepCommitTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);

            // trId.ToString() puts the transaction Guid into the operations log, so the commit can
            // be matched with the rest of that transaction's log lines.
            mOperationsLog.InfoFormat("Commit repository transaction {0}", trId.ToString());
            try
            {
                mRepHandler.RepCommitTransaction(orgId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Mirrors RepCommitTransaction for rollback. The caller's trId is used throughout, and
        /// OnInit's return value is not kept.
        /// </summary>
        public void RepRollbackTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);

            mOperationsLog.InfoFormat("Rollback repository transaction {0}", trId.ToString());

            try
            {
                mRepHandler.RepRollbackTransaction(orgId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// A read path with an implicit transaction. It returns mRepHandler's RepositoryServerInfo
        /// after OnSuccess.
        /// </summary>
        public RepositoryServerInfo GetRepositoryServerInfo(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Get repository server info");

            try
            {
                RepositoryServerInfo result = mRepHandler.GetRepositoryServerInfo(orgId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Returns the non-generic IList from mRepHandler.CheckRepositoryServerDB unchanged; the
        /// wrapper does not inspect its elements.
        /// </summary>
        public IList CheckRepositoryServerDB(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Check repository server database");

            try
            {
                IList result = mRepHandler.CheckRepositoryServerDB(orgId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Same as the server-level check, but scoped to repId through OnInitRepId. The handler's
        /// IList is returned as-is.
        /// </summary>
        public IList CheckRepositoryDB(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Check repository {0} database", repId);

            try
            {
                IList result = mRepHandler.CheckRepositoryDB(orgId, repId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Returns the handler's boolean directly. The log line carries no repository name, unlike
        /// the overload below, which also takes repName.
        /// </summary>
        public bool CheckConnection(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.Info("Check connection");

            try
            {
                bool result = mRepHandler.CheckConnection(orgId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// The only call here with no transaction envelope: no OnInit, OnSuccess, OnError or try.
        /// It records caller info through SetCallerInfoOnCallLog, and any handler exception reaches
        /// the caller without passing through OnError.
        /// </summary>
        public SEIDWorkingMode GetWorkingMode(uint orgId, SEID user, string clientMachine)
        {
            SetCallerInfoOnCallLog(orgId, user);
            mOperationsLog.Info("Get working mode");

            return mRepHandler.GetWorkingMode(orgId, user, clientMachine);
        }

        /// <summary>
        /// Only a repository name is known, so OnInit is used rather than OnInitRepId. The log text
        /// is identical to the other overload's, so the two cannot be told apart in the log.
        /// </summary>
        public bool CheckConnection(uint orgId, string repName, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.Info("Check connection");

            try
            {
                bool result = mRepHandler.CheckConnection(orgId, repName, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        #endregion

        #region IServerAttributeHandler implementation

        /// <summary>
        /// Joins the caller's transaction trId; OnInitRepId's return value is discarded. attrInfo
        /// is dereferenced for the log before the try, so it must not be null, or the exception
        /// bypasses OnError.
        /// </summary>
        public AttributeInfo CreateAttribute(
            uint orgId,
            RepId repId,
            AttributeInfo attrInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            mOperationsLog.InfoFormat(
                "Create attribute {0} at repository Id {1}",
                attrInfo.Name, attrInfo.RepId);

            try
            {
                // The read-only check uses the repId parameter, not attrInfo.RepId. That same
                // repId goes to the handler.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                // The handler receives both author and user, along with the caller's trId. Its
                // AttributeInfo is returned once OnSuccess has run.
                AttributeInfo result =
                    mAttributeHandler.CreateAttribute(
                        orgId, repId, attrInfo, author, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Removes an attribute definition by its numeric id. The write is guarded by the read-only
        /// check for repId and runs in the caller's transaction.
        /// </summary>
        public void DeleteAttribute(
            uint orgId, RepId repId, long attributeId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            mOperationsLog.InfoFormat(
                "Delete attribute ID {0} at repository Id {1}", attributeId, repId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mAttributeHandler.DeleteAttribute(orgId, repId, attributeId, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// The rename runs only after the read-only check for repId passes. newName and attributeId
        /// are forwarded unchanged to mAttributeHandler.RenameAttribute.
        /// </summary>
        public void RenameAttribute(
            uint orgId, RepId repId, long attributeId, string newName, Guid trId, SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            mOperationsLog.InfoFormat(
                "Rename attribute ID {0} to {1} at repository Id {2}",
                attributeId, newName, repId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mAttributeHandler.RenameAttribute(orgId, repId, attributeId, newName, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Sets one attribute on many objects in a single handler call. objectIds and
        /// attributeValues are forwarded as-is; pairing them up is left to mAttributeHandler.
        /// Unlike most write operations here, no operations-log line is written.
        /// </summary>
        public void AddAttributesToObjects(
            uint orgId,
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // A single read-only check covers the whole batch, so either every object is
                // handed to the handler or none is.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mAttributeHandler.AddAttributesToObjects(
                    orgId, repId, attributeId, objectIds, attributeValues,
                    author, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Removes one attribute from one object inside the caller's transaction. There is a
        /// read-only check but no log line.
        /// </summary>
        public void DeleteAttributeFromObject(
            uint orgId,
            RepId repId,
            long objectId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mAttributeHandler.DeleteAttributeFromObject(
                    orgId, repId, objectId, attributeId, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// A read by numeric attribute id: no read-only check and no log line, just the transaction
        /// envelope around the handler.
        /// </summary>
        public AttributeInfo GetAttributeInfo(
            uint orgId, RepId repId, long attributeId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                AttributeInfo result =
                    mAttributeHandler.GetAttributeInfo(orgId, repId, attributeId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Same envelope as GetAttributeInfo, but the attribute is identified by attributeName.
        /// </summary>
        public AttributeInfo GetAttributeInfoByName(
            uint orgId, RepId repId, string attributeName, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                AttributeInfo result = mAttributeHandler.GetAttributeInfoByName(
                    orgId, repId, attributeName, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Returns the non-generic IList of values from mAttributeHandler for attributeName. Its
        /// element type is set by the handler, not here.
        /// </summary>
        public IList GetValuesForAttribute(
            uint orgId, RepId repId, string attributeName, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList result = mAttributeHandler.GetValuesForAttribute(
                    orgId, repId, attributeName, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// The non-generic overload takes objIds as an IList and returns an IList. The generic
        /// overload below also filters by attribute name and uses typed lists.
        /// </summary>
        public IList GetAttributeRealizationForObjects(
            uint orgId, RepId repId, IList objIds, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList result = mAttributeHandler.GetAttributeRealizationForObjects(
                    orgId, repId, objIds, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Typed overload: the attribute name and a list of object ids are forwarded, and the
        /// IList&lt;AttributeRealizationInfo&gt; from the handler is returned unchanged.
        /// </summary>
        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            uint orgId, RepId repId, string attribute, IList<long> objIds, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList<AttributeRealizationInfo> result = mAttributeHandler.GetAttributeRealizationForObjects(
                    orgId, repId, attribute, objIds, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        #endregion

        #region IServerBranchHandler implementation

        /// <summary>
        /// The repository id comes from info.RepId, not from a separate parameter. info must
        /// therefore be non-null before the try, or the exception escapes without OnError.
        /// </summary>
        public BranchInfo CreateBranch(uint orgId, BranchInfo info, SEID author, Guid trId,
            SEID user, string clientMachine)
        {
            OnInitRepId(orgId, info.RepId, trId);

            mOperationsLog.InfoFormat("Create branch {0} at repository ID {1}", info.Name, info.RepId);

            try
            {
                // info.RepId is used for both the transaction setup and this check, so the guarded
                // repository is the one the branch is created in.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    info.RepId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                BranchInfo result =
                    mBranchHandler.CreateBranch(
                        orgId, info, author, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Same as the other CreateBranch overload, except utcTimeTicks is forwarded unchanged to
        /// the handler; the wrapper neither converts nor checks it.
        /// </summary>
        public BranchInfo CreateBranch(uint orgId, BranchInfo info, ulong utcTimeTicks, SEID author, Guid trId,
            SEID user, string clientMachine)
        {
            OnInitRepId(orgId, info.RepId, trId);

            mOperationsLog.InfoFormat("Create branch {0} at repository ID {1}", info.Name, info.RepId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    info.RepId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                BranchInfo result =
                    mBranchHandler.CreateBranch(
                        orgId, info, utcTimeTicks, author, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// A read path, so there is no read-only check; the result is the handler's boolean.
        /// info.RepId is dereferenced before the try, as in CreateBranch.
        /// </summary>
        public bool CheckBranchExists(uint orgId, BranchInfo info, Guid trId,
            SEID user, string clientMachine)
        {
            OnInitRepId(orgId, info.RepId, trId);

            mOperationsLog.InfoFormat("Check if branch {0} at repository ID {1} exists", info.Name, info.RepId);

            try
            {
                bool result =
                    mBranchHandler.CheckBranchExists(orgId, info, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// DeleteBranchOptions is forwarded untouched to mBranchHandler.DeleteBranch, after the
        /// read-only check for repId.
        /// </summary>
        public void DeleteBranch(
            uint orgId, RepId repId, long branchId, DeleteBranchOptions options, Guid trId, SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            mOperationsLog.InfoFormat(
                "Delete branch ID {0} at repository ID {1}", branchId, repId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mBranchHandler.DeleteBranch(
                    orgId, repId, branchId, options, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Returns the long produced by mBranchHandler.PromoteBranch. This write operation writes
        /// no operations-log line, but it still runs the read-only check before delegating.
        /// </summary>
        public long PromoteBranch(
                uint orgId, RepId repId, long branchId, Guid trId, SEID user,
                string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                long result = mBranchHandler.PromoteBranch(
                    orgId, repId, branchId, trId, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Renames the branch given by branchId within the caller's transaction, once the read-only
        /// check for repId passes.
        /// </summary>
        public void RenameBranch(
            uint orgId, RepId repId, long branchId, string newName, Guid trId, SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            mOperationsLog.InfoFormat("Rename branch ID {0} to {1} at repository ID {2}",
                branchId, newName, repId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mBranchHandler.RenameBranch(
                    orgId, repId, branchId, newName, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by branch Guid. It is a read, so only the transaction envelope and a log line
        /// wrap the handler call.
        /// </summary>
        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, Guid brGuid, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            mOperationsLog.InfoFormat("Get info for branch {0} at repository ID {1}", brGuid, repId);

            try
            {
                BranchInfo result = mBranchHandler.GetBranchInfo(
                    orgId, repId, brGuid, trId, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Same as the Guid overload, but keyed by the numeric branchId. Both overloads return the
        /// handler's BranchInfo without changing it.
        /// </summary>
        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            mOperationsLog.InfoFormat(
                "Get info for branch {0} at repository ID {1}", branchId, repId);

            try
            {
                BranchInfo result = mBranchHandler.GetBranchInfo(
                    orgId, repId, branchId, trId, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        #endregion
    }
}
