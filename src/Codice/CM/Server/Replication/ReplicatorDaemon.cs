/*
 * Runs server-side replication operations in the background, keyed by transaction id, and answers
 * the client calls that steer them. The Queue methods build an operation, register it in a table
 * of running operations and hand it to the thread pool. There ThreadProc executes it inside a
 * call-log entry and, when the operation asks for it, auto-completes it. Later calls that carry
 * the same transaction id and client machine read status, stream the fetched package, feed import
 * data, or finish or cancel the operation. Finishing or cancelling removes and disposes the
 * operation and commits or rolls back the transaction, unless the operation was registered as a
 * subtransaction. A second table maps transaction ids to repository ids for the transaction
 * resolver, and the file also holds helpers that turn changeset numbers into object ids and a
 * reader that serves a package file in chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using PlasticPipe.Server;

using ILog = Codice.LogWrapper.ILog;
using LogManager = Codice.LogWrapper.LogManager;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.PubSub;
using Codice.CM.Server;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// One shared instance, reached through Get, owns both tables; as the resolver it lets the
    /// transaction layer map a transaction id and client machine to the repository being
    /// replicated.
    /// </summary>
    public class ReplicatorDaemon :
        TransactionInterceptor.ITransactionIdToRepIdResolver
    {

        /// <summary>
        /// Creates the instance lazily on the first call; if SetInterLockTestReplicatorDaemon ran
        /// before, the instance it set is returned instead.
        /// </summary>
        public static ReplicatorDaemon Get()
        {
            if (mInstance == null)
                mInstance = new ReplicatorDaemon();

            return mInstance;
        }

        /// <summary>
        /// Returns null when no operation is registered for the transaction under this client
        /// machine; otherwise it pairs the operation's basic replication info with its runtime
        /// type.
        /// </summary>
        public OpInfoForTrigger GetOperationInformationForTrigger(
            Guid trId, string clientMachine)
        {
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(trId, clientMachine);
            if (opInfo == null || opInfo.Operation == null)
                return null;

            OpInfoForTrigger result = new OpInfoForTrigger();
            result.BasicInfo = opInfo.Operation.GetReplicationOperationInfo();
            result.Type = opInfo.Operation.GetType();
            return result;
        }

        /// <summary>
        /// A repository registered through RegisterTransatedRepId takes precedence over the running
        /// operation's own repository; RepId.Invalid comes back when neither source knows the
        /// transaction.
        /// </summary>
        public RepId Resolve(Guid trId, string clientMachine)
        {
            RepId res = mTransatedRepIds.Get(trId);
            if (!res.Equals(RepId.Invalid))
                return res;

            RunningOperations.OperationInfo opInfo = mRunningOps.Get(trId, clientMachine);
            if (opInfo == null || opInfo.Operation == null)
                return RepId.Invalid;

            return opInfo.Operation.GetOperationRepId();
        }

        /// <summary>
        /// Replaces the instance that Get returns; a subclass passed here can override the
        /// protected factories to supply its own import and remote fetch operations.
        /// </summary>
        public static void SetInterLockTestReplicatorDaemon(
            ReplicatorDaemon replicatorDaemon)
        {
            mInstance = replicatorDaemon;
        }

        /// <summary>
        /// Reads the value that the most recent GetPackage call stored on the current thread, so it
        /// must be read on the same thread right after that call.
        /// </summary>
        public bool PackageIsLastSegment
        {
            get { return mbPackageIsLastSegment.Value; }
        }

        /// <summary>
        /// Compares exact runtime types, so an operation of a subclass of t does not count; the
        /// client machine is not considered here.
        /// </summary>
        public bool OperationAlreadyQueued(Guid trId, Type t)
        {
            return mRunningOps.OperationAlreadyQueued(trId, t);
        }

        /// <summary>
        /// The client is expected to poll GetStatus until FetchingFinished and then pull the
        /// package bytes through GetPackage with the same transaction id.
        /// </summary>
        internal void QueueGetPackage(
            uint orgId,
            RepositoryInfo repInfo,
            long brId,
            ReplicationParameters replicationParams,
            PlasticMethodCall methodCall,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion,
            int packageVersion)
        {
            FetchPackageOperation fetchOp = new FetchPackageOperation(
                orgId, repInfo, brId, trId, replicationParams, packageVersion);

            QueueReplicationOperation(
                orgId, fetchOp, methodCall, trId, credentials, clientMachine, clientVersion);
        }

        internal void QueueImportPackage(
            uint orgId,
            RepId repId,
            Guid trId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan,
            PlasticMethodCall methodCall,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // The import reads the package file that ServerPackageIO associates with this
            // transaction id.
            string packageFile = ServerPackageIO.GetPackageFile(trId, true);

            // Only the user identity is taken from the credentials, and null is passed when the
            // call came without credentials.
            ImportPackageOperation importOp = GetImportPackageOperation(
                orgId,
                repId,
                packageFile,
                translationMode,
                translationTable,
                timespan,
                trId,
                credentials != null ? credentials.User : null,
                clientMachine);

            QueueReplicationOperation(
                orgId, importOp, methodCall, trId, credentials, clientMachine, clientVersion);
        }

        internal void QueueRemoteFetch(
            string organization,
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranch,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            PlasticMethodCall methodCall,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // Built through the virtual factory so a subclass can substitute the operation; the
            // local credentials are passed whole, unlike import and push, which get only the user.
            RemoteFetchOperation operation = GetRemoteFetchOperation(
                organization,
                orgId,
                srcRepInfo,
                srcBranch,
                dstRepId,
                srcAuth,
                options,
                translationMode,
                translationTable,
                trId,
                credentials,
                clientMachine);

            QueueReplicationOperation(
                orgId, operation, methodCall, trId, credentials, clientMachine, clientVersion);
        }

        internal void QueueRemotePush(
            uint orgId,
            RepId srcRepId,
            BranchInfo srcBrInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchACLs,
            bool bCheckConflicts,
            Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            PlasticMethodCall methodCall,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // Constructed directly rather than through a virtual factory, so a subclass cannot
            // replace this operation.
            RemotePushOperation operation = new RemotePushOperation(
                orgId,
                srcRepId,
                srcBrInfo,
                dstRepInfo,
                dstAuth,
                bFetchACLs,
                bCheckConflicts,
                translationMode,
                translationTable,
                trId,
                credentials != null ? credentials.User : null);

            QueueReplicationOperation(
                orgId, operation, methodCall, trId, credentials, clientMachine, clientVersion);
        }

        /// <summary>
        /// A missing operation is reported as OperationAbandoned rather than null, so a polling
        /// client gets a status once the operation was finished, cancelled or never queued.
        /// </summary>
        internal ReplicationStatus GetStatus(
            Guid tr,
            ReplicationStatus.RequestSource source,
            string clientMachine)
        {
            ReplicationOperation op = mRunningOps.GetOperationForStatus(
                tr,
                source,
                clientMachine);

            if (op == null)
            {
                ReplicationStatus result = new ReplicationStatus();
                result.Status = EnumReplicationStatus.OperationAbandoned;
                return result;
            }

            return op.GetStatus();
        }

        /// <summary>
        /// Null means no operation was found, while an empty list means the operation exists but is
        /// not an import; both cases log an error.
        /// </summary>
        internal List<RevisionInfo> GetPushedFileRevisions(
            Guid tr,
            string clientMachine)
        {
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr, clientMachine);

            if (opInfo == null || opInfo.Operation == null)
            {
                mLog.Error("Operation not found for the specified transaction");
                return null;
            }

            ImportPackageOperation importOp = opInfo.Operation as ImportPackageOperation;
            if (importOp == null)
            {
                mLog.Error("It could not retrieve the pushed file revisions");
                return new List<RevisionInfo>();
            }

            return importOp.GetPushedFileRevisions();
        }

        /// <summary>
        /// The repository mapping is dropped first, so Resolve stops returning it even if no
        /// operation is found; without an operation the transaction is still rolled back unless
        /// already finished.
        /// </summary>
        internal void Cancel(Guid tr, string clientMachine)
        {
            mTransatedRepIds.Remove(tr);

            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr, clientMachine);
            if (opInfo == null || opInfo.Operation == null)
            {
                CancelTransaction(tr);
                return;
            }

            // Removing from the table before Cancel and Dispose makes further lookups for this
            // transaction return nothing while the operation shuts down.
            mRunningOps.Remove(tr, opInfo);

            opInfo.Operation.Cancel();
            opInfo.Operation.Dispose();
            // Clearing the field only affects this wrapper, which Get builds fresh on each call;
            // the table entry was already removed above.
            opInfo.Operation = null;

            // Passing true makes GetTotalMemory wait for a full collection, which reclaims the
            // memory the disposed operation held before the call returns.
            GC.GetTotalMemory(true);

            // A subtransaction was registered under a transaction that already had a main
            // operation, so only the main operation's owner ends the transaction.
            if (opInfo.IsSubtransaction)
                return;

            CancelTransaction(tr);
        }

        internal byte[] GetPackage(
            Guid tr, long offset, int size, string clientMachine)
        {
            // Null is returned for a missing operation, a non-fetch operation and a fetch still
            // running alike, so the result alone does not tell these apart.
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr, clientMachine);
            if (opInfo == null || opInfo.Operation == null)
                return null;

            if (!(opInfo.Operation is FetchPackageOperation))
                return null;

            FetchPackageOperation fetchOp = (FetchPackageOperation)opInfo.Operation;
            // Chunks are served only after fetching has finished, so the reader never sees a
            // package that is still being written.
            if (fetchOp.GetStatus().Status !=
                EnumReplicationStatus.FetchingFinished)
                return null;

            mLog.DebugFormat(
                "Retrieving package {0}, offset {1}, size {2}",
                tr.ToString(), offset, size);

            byte[] result = fetchOp.GetPackage(
                offset, size);

            // This flag is kept per thread. It holds the value from the most recent
            // GetPackage call made on the calling thread.
            mbPackageIsLastSegment.Value = fetchOp.IsLastSegment;

            // A non-null chunk leaves the operation registered so further chunks can be requested.
            if (result != null)
                return result;

            // Once the fetch returns no data the package counts as consumed: the operation is
            // dropped and, below, its transaction committed, so the client's final GetPackage call
            // also completes the replication.
            mRunningOps.Remove(tr, opInfo);

            opInfo.Operation.Dispose();
            opInfo.Operation = null;

            GC.GetTotalMemory(true);

            if (opInfo.IsSubtransaction)
                return null;

            //It could be safe to commit the transaction because the daemon
            //finishes working after the last operation if it were requested
            TransactionManager.Get().Explicit.Commit(tr);
            return null;
        }

        /// <summary>
        /// Commits before removing and disposing; a subtransaction skips the commit, and when no
        /// operation is found only the repository mapping is dropped and the transaction is left
        /// untouched.
        /// </summary>
        internal void Finish(Guid tr, string clientMachine)
        {
            mTransatedRepIds.Remove(tr);

            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr, clientMachine);
            if (opInfo == null || opInfo.Operation == null)
                return;

            if (!opInfo.IsSubtransaction)
                TransactionManager.Get().Explicit.Commit(tr);

            mRunningOps.Remove(tr, opInfo);

            opInfo.Operation.Dispose();
            opInfo.Operation = null;

            GC.GetTotalMemory(true);
        }

        internal void SetData(uint orgId, Guid tr, RepId repId, DataPacket packet,
            bool bCheckDataExists, string clientMachine)
        {
            // GetValidWriteOp only returns an import operation in PushingFinished state, so the
            // cast below holds; any other state drops the packet without an error.
            ReplicationOperation op = GetValidWriteOp(tr, clientMachine);
            if (op == null)
                return;

            ((ImportPackageOperation)op).SetData(orgId, repId, packet, bCheckDataExists);
        }

        /// <summary>
        /// Unlike GetPushedFileRevisions, this returns null both when the operation is missing and
        /// when it is not an import.
        /// </summary>
        internal List<PushedFile> GetPushedFiles(Guid trId, string clientMachine)
        {
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(trId, clientMachine);
            if (opInfo == null || opInfo.Operation == null)
            {
                mLog.ErrorFormat("It could not retrieve the pushed files");
                return null;
            }

            ImportPackageOperation importOp = opInfo.Operation as ImportPackageOperation;
            if (importOp == null)
            {
                mLog.ErrorFormat("It could not retrieve the pushed files");
                return null;
            }

            return importOp.GetPushedFiles();
        }

        /// <summary>
        /// Stored with Dictionary.Add, so registering the same transaction twice throws
        /// ArgumentException; Cancel and Finish remove the entry.
        /// </summary>
        internal void RegisterTransatedRepId(RepId repId, Guid trId)
        {
            mTransatedRepIds.Set(repId, trId);
        }

        /// <summary>
        /// Virtual so a subclass installed through SetInterLockTestReplicatorDaemon can return its
        /// own import operation.
        /// </summary>
        protected virtual ImportPackageOperation GetImportPackageOperation(
            uint orgId,
            RepId repId,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return new ImportPackageOperation(
                orgId,
                repId,
                packageFile,
                translationMode,
                translationTable,
                timespan,
                trId,
                user,
                clientMachine);
        }

        protected virtual RemoteFetchOperation GetRemoteFetchOperation(
            string organization,
            uint orgId,
            RepositoryInfo srcRepInfo, BranchInfo srcBranch, RepId dstRepId,
            Credentials srcAuth, FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials localCredentials, string clientMachine)
        {
            return new RemoteFetchOperation(
                organization, orgId, srcRepInfo, srcBranch, dstRepId, srcAuth, options,
                translationMode, translationTable, trId, localCredentials, clientMachine);
        }

        /// <summary>
        /// Protected so instances are created only through Get or by subclasses.
        /// </summary>
        protected ReplicatorDaemon()
        {
            mRunningOps = new RunningOperations();
            mTransatedRepIds = new TransactedRepIds();
        }

        /// <summary>
        /// The operation is registered before the work item is queued, so status, cancel and data
        /// calls find it even before the pool thread starts.
        /// </summary>
        void QueueReplicationOperation(
            uint orgId,
            ReplicationOperation op,
            PlasticMethodCall methodCall,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // If the transaction already has a main operation, this one is stored as its
            // subtransaction bound to clientMachine.
            mRunningOps.Add(trId, op, clientMachine);

            string organization = Organizations.GetOrganizationNameFromId(
                Organizations.GetIfConfigured(), orgId);

            // QueueOpParams takes the client address, user name, retry flag and local-only-port
            // flag out of methodCall now, so the worker thread reads only these copies.
            ThreadPool.QueueUserWorkItem(
                ThreadProc,
                new QueueOpParams(
                    organization, orgId, credentials, op, trId, clientMachine, methodCall, clientVersion));
        }

        /// <summary>
        /// Runs on a pool thread with its own call-log entry named after the operation type, so
        /// background work is logged like a client method and tied to the operation's repository.
        /// </summary>
        void ThreadProc(object param)
        {
            LoggerSetup.InitLogForReplicationDaemonThread();

            QueueOpParams queueOpParams = (QueueOpParams)param;

            ReplicationOperation op = queueOpParams.Operation;
            PlasticMethodCall methodCall = CallLog.StartReplicationMethod(
                op.GetType().Name,
                queueOpParams.ClientAddress,
                queueOpParams.ClientVersion,
                queueOpParams.IsMethodRetry,
                queueOpParams.IsLocalOnlyServer);

            methodCall.SetCurrentUser(queueOpParams.UserName);
            methodCall.SetRepId(op.GetOperationRepId());

            // The organization is attached only when a name was resolved for the id.
            if (!string.IsNullOrEmpty(queueOpParams.Organization))
                methodCall.SetOrganization(
                    queueOpParams.Organization, queueOpParams.OrganizationId);

            // Environment.TickCount is in milliseconds; the difference passed to EndMethod is the
            // elapsed time of the operation.
            int start = Environment.TickCount;
            try
            {
                CallLog.RegisterMethodCallOnCurrentThread(methodCall);
                op.Execute();
            }
            catch (Exception e)
            {
                // The exception is kept on the operation as its error status, so clients learn of
                // it through GetStatus, and it does not escape the pool thread, where an unhandled
                // exception would end the process.
                op.SetErrorStatus(e);

                mLog.ErrorFormat(
                    "Error processing replication operation. {0}. {1}", e.Message, e.StackTrace);
            }
            finally
            {
                // Running in finally lets auto-complete see both a normal end and the error status
                // set in the catch block.
                if (op.IsAutoCompleteNeeded)
                    AutoComplete(queueOpParams.OrganizationId,
                        op, queueOpParams.TrId, queueOpParams.ClientMachine);

                CallLog.UnregisterMethodCallFromCurrentThread();
                CallLog.EndMethod(
                    methodCall, 0, 0, 0, 0, 0, Environment.TickCount - start, 0);
            }
        }

        /// <summary>
        /// An Error status cancels, rolling back the transaction, and publishes Error; a finished
        /// operation is finished, committing it, and then publishes Success; otherwise nothing is
        /// done and the client must finish or cancel. Any exception here is logged and published as
        /// an Error event.
        /// </summary>
        void AutoComplete(
            uint orgId, ReplicationOperation op, Guid trId, string clientMachine)
        {
            RepId repId = op.GetOperationRepId();

            try
            {
                ReplicationStatus status = op.GetStatus();

                if (status.Status == EnumReplicationStatus.Error)
                {
                    mLog.Debug("Auto-cancel failed replication operation.");
                    PublishCloneEvent(orgId, repId, RepositoryEvent.CloneResult.Error, trId);
                    Cancel(trId, clientMachine);
                    return;
                }

                if (op.IsFinished())
                {
                    mLog.Debug("Auto-finish completed replication operation.");
                    Finish(trId, clientMachine);
                    PublishCloneEvent(orgId, repId, RepositoryEvent.CloneResult.Success, trId);
                    return;
                }

                mLog.Debug(
                    "Auto-complete cannot be done because operation is not finished nor failed");
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error auto-completing replication operation. {0}{1}{2}",
                    e.Message,
                    Environment.NewLine,
                    e.StackTrace);

                PublishCloneEvent(orgId, repId, RepositoryEvent.CloneResult.Error, trId);
            }
        }


        /// <summary>
        /// Publishes only for organizations that have a genesis id and only when the repository's
        /// root is a Project repository; the null-conditional call skips publishing when no
        /// publisher is available.
        /// </summary>
        static void PublishCloneEvent(
             uint orgId, RepId repId, RepositoryEvent.CloneResult result, Guid trId)
        {
            string genesisOrgId = Organizations.GetGenesisOrgIdForUnityOrg(orgId);
            if (string.IsNullOrEmpty(genesisOrgId))
                return;

            RepositoryInfo repositoryInfo = RepositoryQueryFactory.Get().
                GetRepositoryInfo(orgId, repId);

            RepositoryInfo rootRepositoryInfo = RepositoryQueryFactory.Get().
                GetRootRepositoryInfoForRepId(orgId, repId);

            if (rootRepositoryInfo == null ||
                rootRepositoryInfo.Type != RepositoryType.Project)
                return;

            EventPublishers.GetRepositoryEventPublisher()?.Publish(
                RepositoryEvent.ForReplication(
                    genesisOrgId,
                    repositoryInfo,
                    rootRepositoryInfo.GUID,
                    trId,
                    result));
        }

        /// <summary>
        /// Rollback is skipped for a transaction the manager reports as finished, such as one
        /// already committed by GetPackage or Finish.
        /// </summary>
        void CancelTransaction(Guid tr)
        {
            if (TransactionManager.Get().IsAlreadyFinishedTransaction(tr))
                return;

            TransactionManager.Get().Explicit.Rollback(tr);
        }

        /// <summary>
        /// Returns the operation only when it is an import that has reached PushingFinished; every
        /// other case yields null, which SetData treats as nothing to do.
        /// </summary>
        ReplicationOperation GetValidWriteOp(Guid tr, string clientMachine)
        {
            RunningOperations.OperationInfo opInfo =
                mRunningOps.Get(tr, clientMachine);

            if (opInfo == null || opInfo.Operation == null)
                return null;

            if (!(opInfo.Operation is ImportPackageOperation))
                return null;

            if (((ImportPackageOperation)opInfo.Operation).GetStatus().Status !=
                EnumReplicationStatus.PushingFinished)
                return null;

            return opInfo.Operation;
        }

        static readonly ILog mLog =
            LogManager.GetLogger("Replication");

        static ReplicatorDaemon mInstance = null;

        /// <summary>
        /// Kept per thread so concurrent GetPackage calls on different threads do not overwrite
        /// each other's end-of-package flag.
        /// </summary>
        ThreadLocal<bool> mbPackageIsLastSegment = new ThreadLocal<bool>();

        /// <summary>
        /// Maps transaction id to repository id for Resolve; filled by RegisterTransatedRepId and
        /// emptied by Cancel and Finish.
        /// </summary>
        TransactedRepIds mTransatedRepIds;
        RunningOperations mRunningOps;

        /// <summary>
        /// Returned by GetOperationInformationForTrigger; Type is the operation's runtime type.
        /// </summary>
        public class OpInfoForTrigger
        {
            public ReplicationOperationBasicInfo BasicInfo;
            public Type Type;
        }

        /// <summary>
        /// Snapshot of the queueing call for the worker thread; when methodCall is null the address
        /// and user name are null and both flags false.
        /// </summary>
        class QueueOpParams
        {
            internal Guid TrId;
            internal ReplicationOperation Operation;
            internal string ClientAddress;
            internal string ClientMachine;
            internal short ClientVersion;
            internal string Organization;
            internal uint OrganizationId;
            internal Credentials Credentials;
            SEIDWorkingMode SeidWorkingMode;
            internal string UserName;
            internal bool IsMethodRetry;
            internal bool IsLocalOnlyServer;

            internal QueueOpParams(
                string organization,
                uint organizationId,
                Credentials credentials,
                ReplicationOperation operation,
                Guid trId,
                string clientMachine,
                PlasticMethodCall methodCall,
                short clientVersion)
            {
                TrId = trId;
                Operation = operation;
                ClientAddress = methodCall?.ClientAddress;
                ClientMachine = clientMachine;
                ClientVersion = clientVersion;
                Credentials = credentials;
                UserName = methodCall?.UserName;
                Organization = organization;
                OrganizationId = organizationId;
                IsMethodRetry = (methodCall != null) && methodCall.IsMethodRetry;
                IsLocalOnlyServer = (methodCall != null) && methodCall.IsLocalOnlyPort;
            }
        }

        /// <summary>
        /// Two tables guarded by one lock: the main operation of each transaction, and at most one
        /// subtransaction per transaction tied to the client machine that queued it.
        /// </summary>
        class RunningOperations
        {
            /// <summary>
            /// Built fresh on each lookup, so changing its fields never alters the tables;
            /// IsSubtransaction tells Cancel, Finish and GetPackage whether they may end the
            /// transaction.
            /// </summary>
            internal class OperationInfo
            {
                internal bool IsSubtransaction;
                internal ReplicationOperation Operation;

                internal static OperationInfo BuildSubtransaction(
                    ReplicationOperation op)
                {
                    OperationInfo info = new OperationInfo();
                    info.IsSubtransaction = true;
                    info.Operation = op;
                    return info;
                }

                internal static OperationInfo Build(ReplicationOperation op)
                {
                    OperationInfo info = new OperationInfo();
                    info.IsSubtransaction = false;
                    info.Operation = op;
                    return info;
                }
            }

            class SubtransactionInfo
            {
                internal ReplicationOperation Operation;
                internal string MachineName;
            }

            /// <summary>
            /// The first operation for a transaction becomes the main one and a second becomes its
            /// subtransaction; a third throws ArgumentException because Dictionary.Add rejects the
            /// repeated subtransaction key.
            /// </summary>
            internal void Add(
                Guid trId, ReplicationOperation op, string clientMachine)
            {
                lock(mLock)
                {
                    if (ExistTransaction(trId))
                    {
                        AddSubtransactionOperation(trId, op, clientMachine);
                        return;
                    }

                    AddTransactionOperation(trId, op);
                }
            }

            /// <summary>
            /// The flag in info picks the table; Dictionary.Remove on a missing key does nothing,
            /// so a repeated removal is harmless.
            /// </summary>
            internal void Remove(Guid trId, OperationInfo info)
            {
                lock(mLock)
                {
                    if (info.IsSubtransaction)
                    {
                        RemoveSubtransactionOperation(trId);
                        return;
                    }

                    RemoveTransactionOperation(trId);
                }
            }

            /// <summary>
            /// A subtransaction is returned only to the machine that queued it; any other caller
            /// falls back to the main operation. Example: with main A and subtransaction B from
            /// "m1", Get(T, "m1") returns B and Get(T, "m2") returns A.
            /// </summary>
            internal OperationInfo Get(Guid trId, string clientMachine)
            {
                lock (mLock)
                {
                    if (ExistSubtransaction(trId))
                    {
                        ReplicationOperation subtransaction =
                            GetSubtransactionOperationIfCallerMatches(trId, clientMachine);
                        if (subtransaction != null)
                            return OperationInfo.BuildSubtransaction(subtransaction);
                    }

                    if (ExistTransaction(trId))
                    {
                        return OperationInfo.Build(GetTransactionOperation(trId));
                    }
                }
                return null;
            }

            /// <summary>
            /// A matching subtransaction answers while unfinished, or always when the request comes
            /// from a protected repository; once finished, status comes from the main operation, or
            /// null if there is none.
            /// </summary>
            internal ReplicationOperation GetOperationForStatus(
                Guid trId,
                ReplicationStatus.RequestSource source,
                string clientMachine)
            {
                lock(mLock)
                {
                    if (ExistSubtransaction(trId))
                    {
                        ReplicationOperation subtransaction =
                            GetSubtransactionOperationIfCallerMatches(trId, clientMachine);

                        if (subtransaction != null)
                        {
                            // For System Actions protected repositories, the Proxy
                            // will not request the status for an external (remote)
                            // call. The hidden repository must be the one to request
                            // the status. In this case, the source is for hidden.
                            bool isSystemActionsStatusRequest =
                                source == ReplicationStatus.RequestSource.PROTECTED_REPOSITORY;
                            if (isSystemActionsStatusRequest)
                                return subtransaction;

                            if (!subtransaction.IsFinished())
                                return subtransaction;
                        }
                    }

                    if (!ExistTransaction(trId))
                        return null;

                    return GetTransactionOperation(trId);
                }
            }

            /// <summary>
            /// Checks both tables without regard to the client machine.
            /// </summary>
            internal bool OperationAlreadyQueued(Guid trId, Type t)
            {
                lock(mLock)
                {
                    if (ExistSubtransaction(trId) &&
                        GetSubtransactionOperation(trId).GetType() == t)
                            return true;

                    if (ExistTransaction(trId) &&
                        GetTransactionOperation(trId).GetType() == t)
                            return true;

                    return false;
                }
            }

            void AddSubtransactionOperation(Guid trId, ReplicationOperation op, string clientMachine)
            {
                SubtransactionInfo opInfo = new SubtransactionInfo();
                opInfo.Operation = op;
                opInfo.MachineName = clientMachine;

                mSubtransactionOperations.Add(trId, opInfo);
            }

            void AddTransactionOperation(Guid trId, ReplicationOperation op)
            {
                mOperations.Add(trId, op);
            }

            void RemoveSubtransactionOperation(Guid trId)
            {
                mSubtransactionOperations.Remove(trId);
            }

            void RemoveTransactionOperation(Guid trId)
            {
                mOperations.Remove(trId);
            }

            ReplicationOperation GetTransactionOperation(Guid trId)
            {
                return mOperations[trId];
            }

            ReplicationOperation GetSubtransactionOperation(Guid trId)
            {
                return mSubtransactionOperations[trId].Operation;
            }

            ReplicationOperation GetSubtransactionOperationIfCallerMatches(
                Guid trId, string clientMachine)
            {
                // The indexer is called only after ExistSubtransaction confirmed the key; the
                // machine names are compared as exact, case-sensitive strings.
                SubtransactionInfo info = mSubtransactionOperations[trId];
                if (info.MachineName == clientMachine)
                    return info.Operation;

                return null;
            }

            bool ExistSubtransaction(Guid trId)
            {
                return mSubtransactionOperations.ContainsKey(trId);
            }

            bool ExistTransaction(Guid trId)
            {
                return mOperations.ContainsKey(trId);
            }

            object mLock = new object();
            Dictionary<Guid, ReplicationOperation> mOperations =
                new Dictionary<Guid, ReplicationOperation>();
            Dictionary<Guid, SubtransactionInfo> mSubtransactionOperations =
                new Dictionary<Guid, SubtransactionInfo>();
        }

        /// <summary>
        /// Lock-guarded map from transaction id to repository id; Get returns RepId.Invalid for
        /// unknown ids instead of throwing.
        /// </summary>
        class TransactedRepIds
        {
            internal RepId Get(Guid trId)
            {
                lock(mLock)
                {
                    RepId result;
                    if (mCache.TryGetValue(trId, out result))
                        return result;

                    return RepId.Invalid;
                }
            }

            internal void Set(RepId repId, Guid trId)
            {
                lock(mLock)
                {
                    mCache.Add(trId, repId);
                }
            }

            internal void Remove(Guid trId)
            {
                lock(mLock)
                {
                    mCache.Remove(trId);
                }
            }

            object mLock = new object();
            Dictionary<Guid, RepId> mCache =
                new Dictionary<Guid, RepId>();
        }
    }

    /// <summary>
    /// Rewrites changeset numbers held in imported objects into database object ids.
    /// TryConvertCsetIdToObjId converts at once from the cache or parks the object under its
    /// number; ConvertCsetIdsToObjIds then loads all parked numbers in one query and converts them,
    /// reporting each converted id to the checker.
    /// </summary>
    class ChangesetIdToObjIdConverter
    {
        /// <summary>
        /// Keyed by changeset number; each value supplies the object id in its Id field.
        /// </summary>
        Dictionary<long, ChangesetInfo> mCsetCache = new Dictionary<long, ChangesetInfo>();

        IObjectToCheckChecker mObjectToCheckChecker;

        internal ChangesetIdToObjIdConverter(IObjectToCheckChecker objectToCheckChecker)
        {
            mObjectToCheckChecker = objectToCheckChecker;
        }

        internal void AddChangeset(ChangesetInfo cset)
        {
            // Indexer assignment overwrites any changeset already cached under the same number.
            mCsetCache[cset.ChangesetId] = cset;
        }

        /// <summary>
        /// Example: if changeset 5 is cached, obj gets its object id at once; otherwise obj is
        /// appended to the list for 5 in pendingsByCsetId, which is created when missing.
        /// </summary>
        internal void TryConvertCsetIdToObjId<T>(
            T obj,
            Dictionary<long, IList<T>> pendingsByCsetId,
            IChangesetIdProxy<T> proxy)
        {
            long csetUuid = proxy.GetChangesetId(obj);

            ChangesetInfo cset;
            if (mCsetCache.TryGetValue(csetUuid, out cset))
            {
                Convert(obj, cset, proxy);
                return;
            }

            IList<T> pendings;
            if (!pendingsByCsetId.TryGetValue(csetUuid, out pendings))
            {
                pendings = new List<T>();
                pendingsByCsetId[csetUuid] = pendings;
            }
            pendings.Add(obj);
        }

        /// <summary>
        /// Example: pending {5: [a, b], 9: [c]} with only 5 in the database gives a and b the
        /// object id of 5, sets c to -1 with an error logged, and leaves the dictionary as {9:
        /// [c]}.
        /// </summary>
        internal void ConvertCsetIdsToObjIds<T>(
                uint orgId,
                RepId repId,
                Dictionary<long, IList<T>> pendingsByCsetId,
                IChangesetIdProxy<T> proxy)
        {
            if (pendingsByCsetId.Count == 0)
                return;

            List<ChangesetInfo> csets = DataQueryFactory.Get().
                FindChangesetsByNumber(orgId, repId, pendingsByCsetId.Keys);

            foreach (ChangesetInfo cset in csets)
            {
                // Every returned changeset is cached, even one with no pending objects, so later
                // lookups for it resolve immediately.
                mCsetCache[cset.ChangesetId] = cset;
                IList<T> pendings;
                if (!pendingsByCsetId.TryGetValue(cset.ChangesetId, out pendings))
                    continue;

                foreach (T pending in pendings)
                {
                    Convert(pending, cset, proxy);
                }

                pendingsByCsetId.Remove(cset.ChangesetId);
            }

            foreach (IList<T> pendings in pendingsByCsetId.Values)
            {
                foreach (T pending in pendings)
                {
                    mLog.ErrorFormat(
                        "The changeset {0} wasn't found in the database",
                        proxy.GetChangesetId(pending));
                    // -1 marks an object whose changeset could not be found, in place of a real
                    // object id.
                    proxy.SetChangesetObjectId(pending, -1);
                }
            }
        }

        void Convert<T>(
            T obj,
            ChangesetInfo cset,
            IChangesetIdProxy<T> proxy)
        {
            // The proxy writes the object id back into the same field that held the changeset
            // number.
            proxy.SetChangesetObjectId(obj, cset.Id);

            // Add the id to the list for checking it later
            // when the import has finished
            mObjectToCheckChecker.AddObjectToCheck(cset.Id);
        }

        static readonly ILog mLog =
            LogManager.GetLogger("Replication");
    }

    /// <summary>
    /// Reads and writes the parent field of a changeset, so the parent number is replaced by the
    /// parent's object id.
    /// </summary>
    class ChangesetParentCsetIdProxy :
        IChangesetIdProxy<ChangesetInfo>
    {
        public long GetChangesetId(ChangesetInfo cset)
        {
            return cset.ParentId;
        }

        public void SetChangesetObjectId(ChangesetInfo cset, long csetObjId)
        {
            cset.ParentId = csetObjId;
        }
    }

    /// <summary>
    /// Reads and writes the changeset field of a branch.
    /// </summary>
    class BranchCsetIdProxy :
        IChangesetIdProxy<BranchInfo>
    {
        public long GetChangesetId(BranchInfo br)
        {
            return br.Changeset;
        }

        public void SetChangesetObjectId(BranchInfo br, long csetObjId)
        {
            br.Changeset = csetObjId;
        }
    }

    /// <summary>
    /// Reads and writes the changeset field of a marker.
    /// </summary>
    class MarkerCsetIdProxy :
        IChangesetIdProxy<MarkerInfo>
    {
        public long GetChangesetId(MarkerInfo mk)
        {
            return mk.Changeset;
        }

        public void SetChangesetObjectId(MarkerInfo mk, long csetObjId)
        {
            mk.Changeset = csetObjId;
        }
    }

    static class FilePackageReader
    {
        /// <summary>
        /// bIsLastSegment is only ever set to true here, so the caller must pass false; once the
        /// last chunk is read the file is deleted and later calls return null because it no longer
        /// exists.
        /// </summary>
        internal static byte[] Read(string fileName, long offset, int size,
            ref bool bIsLastSegment)
        {
            if (fileName == null)
                return null;

            if (!File.Exists(fileName))
                return null;

            // A request of size 1 at offset 0 returns the file length as the 8 bytes of a long in
            // machine byte order rather than file data.
            if (size == 1 && offset == 0)
                return BitConverter.GetBytes(new FileInfo(fileName).Length);

            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");

            if (size < 0)
                throw new ArgumentOutOfRangeException("size");

            // An offset equal to the file length passes this check and yields an empty final
            // chunk.
            if (offset > new FileInfo(fileName).Length)
                throw new ArgumentOutOfRangeException("offset");

            FileStream reader = null;

            try
            {
                reader = new FileStream(fileName, FileMode.Open);
                int finalSize = size;
                // Example: length 100, offset 80, size 50 gives 130 >= 100, so 20 bytes are read
                // and this is the last chunk; offset 0 with size 100 also reaches the end and
                // counts as last.
                if (size + offset >= reader.Length)
                {
                    finalSize = (int)(reader.Length - offset);
                    bIsLastSegment = true;
                }

                reader.Position = offset;
                byte[] result = new byte[finalSize];
                reader.Read(result, 0, finalSize);
                return result;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                // Deletion follows Close so the file is no longer open when it is removed; it also
                // runs if reading fails after the flag was set.
                if (bIsLastSegment)
                    File.Delete(fileName);
            }
        }
    }
}
