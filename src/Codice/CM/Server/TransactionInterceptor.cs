/*
 * Wraps each item, changeset, revision, diff, data and checkin operation of the server in a
 * per-call transaction routine before passing it to mItemHandler. Every public operation first
 * calls an OnInit variant, which tags the current call log entry and log context with the
 * organization and repository, refuses work while the server is busy, initializes the handler
 * services once, checks the license and opens an implicit transaction under trId. Operations that
 * change data also call CheckReadonlyModes.AbortWriteOperationIfNeeded; read-only ones skip it. A
 * normal return commits through OnSuccess. Any exception goes through OnError, which logs, rolls
 * back, records the error on the call and rethrows it as a CmException.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using static Codice.CM.Server.PerfCounters.BlobPerformance;
using Codice.LogWrapper;
using Codice.CM.Server.PerfCounters;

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
        /// <summary>
        /// Runs the base shutdown first and then shuts down the transaction manager singleton.
        /// </summary>
        public override void ShutdownService()
        {
            base.ShutdownService();

            TransactionManager.Get().Shutdown();
        }

        /// <summary>
        /// Stores the garage that OnInit hands to InitServicesBasedInServerType. It must be set
        /// before the first call that arrives while the server is not yet initialized; otherwise a
        /// null garage reaches FindService.
        /// </summary>
        public void SetGarage(ServiceGarage garage)
        {
            mGarage = garage;
        }

        /// <summary>
        /// Starts a call that has no repository: RepId.Invalid is tagged on the call and on the log
        /// context, and the caller's trId is used as is.
        /// </summary>
        Guid OnInit(uint orgId, Guid trId)
        {
            return OnInit(orgId, RepId.Invalid, trId, false);
        }

        /// <summary>
        /// Entry point used by every public operation in this file. It keeps the caller's trId and
        /// does not create an explicit transaction, so the return value is always the trId that was
        /// passed in.
        /// </summary>
        Guid OnInitRepId(uint orgId,
            RepId repId,
            Guid trId)
        {
            return OnInit(orgId, repId, trId, false);
        }

        /// <summary>
        /// Same as OnInitRepId, except the caller's trId is discarded and replaced by a newly
        /// created explicit transaction id, which is then returned. Errors on calls started this
        /// way should go through OnErrorWithExplicitTransaction so that explicit transaction is
        /// rolled back too.
        /// </summary>
        Guid OnInitWithExplicitTransaction(
            uint orgId,
            RepId repId,
            Guid trId)
        {
            return OnInit(orgId, repId, trId, true);
        }

        /// <summary>
        /// Shared setup for every call. The order matters: the call and log tagging come first, so
        /// even a rejected call is attributed to its organization and repository. The busy check
        /// comes before lazy initialization, and the explicit id is created before the implicit
        /// transaction so both use the same id. Callers run it outside their try block, so an
        /// exception thrown here reaches the client directly, without OnError's logging or
        /// rollback.
        /// </summary>
        Guid OnInit(
            uint orgId,
            RepId repId,
            Guid trId,
            bool bCreateExplicitTransaction)
        {
            PlasticMethodCall actualCall;

            // A method call is registered for the current thread only on some paths, so the Try
            // variant is used and tagging is skipped when no call is registered.
            if (PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out actualCall))
            {
                actualCall.SetOrganization(GetOrganizationName(orgId), orgId);
                actualCall.SetRepId(repId);
            }

            // Sets the repository on the per-thread log context so later log lines on this thread
            // carry it.
            Log4NetThreadContext.InitRepId(repId);

            // While the server reports busy, every call fails here with SERVICE_NOT_INITIALIZED,
            // before any transaction is created, so there is nothing to roll back.
            if (ServerStatus.Get().IsServerBusy())
            {
                throw new CmException("SERVICE_NOT_INITIALIZED");
            }

            // Cheap unsynchronized check; the synchronized method re-checks it, so concurrent
            // first calls still run the service loop only once the status is seen as uninitialized
            // under the lock.
            if (!ServerStatus.Get().IsServerInitialized())
            {
                InitServicesBasedInServerType(mGarage);
            }

            // With an explicit transaction, the id created here overwrites the incoming trId and
            // becomes the key for the implicit transaction below.
            if (bCreateExplicitTransaction)
                trId = TransactionManager.Get().Explicit.Create();

            // License status is checked after initialization and before the implicit transaction
            // is opened. An exception here therefore leaves no implicit transaction open, though
            // an explicit one created just above stays open.
            ServerStatus.Get().CheckLicenseStatus();

            // Opens the implicit transaction keyed by trId. OnSuccess commits it and OnError rolls
            // it back, using the same id.
            TransactionManager.Get().Implicit.Create(trId);

            return trId;
        }

        /// <summary>
        /// The Synchronized option on a static method takes a lock on the type, so only one thread
        /// at a time runs this initialization.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        static void InitServicesBasedInServerType(ServiceGarage garage)
        {
            // Re-check under the lock: a thread that waited while another finished initialization
            // returns here once the status reports initialized.
            if (ServerStatus.Get().IsServerInitialized())
                return;

            // The ten handler services, looked up by name in the garage and initialized in this
            // fixed order.
            string[] servicesToInit =
            {
                "AttributeHandler",
                "BranchHandler",
                "ItemHandler",
                "LinkHandler",
                "MarkerHandler",
                "RepositoryHandler",
                "ReviewHandler",
                "SecurityHandler",
                "InfoHandler",
                "TriggerHandler"
            };

            // Each service is fetched as ICmService and has InitService called on it. The loop has
            // no try block, so a failure on one name stops the remaining services from being
            // initialized and propagates to OnInit.
            foreach (string serviceName in servicesToInit)
            {
                ICmService service = garage.FindService<ICmService>(
                    serviceName);
                service.InitService();
            }
        }

        /// <summary>
        /// Commits the implicit transaction opened by OnInit. Every operation calls it as the last
        /// statement of its try block, so an exception thrown by the commit itself is caught there
        /// and routed to OnError.
        /// </summary>
        static void OnSuccess(Guid trId)
        {
            TransactionManager.Get().Implicit.Commit(trId);
        }

        /// <summary>
        /// Error path for calls started with OnInit or OnInitRepId: only the implicit transaction
        /// is rolled back.
        /// </summary>
        static CmException OnError(Exception e,
            Guid trId)
        {
            return OnError(e, trId, false);
        }

        /// <summary>
        /// Error path for calls started with OnInitWithExplicitTransaction: the explicit
        /// transaction is rolled back as well.
        /// </summary>
        static CmException OnErrorWithExplicitTransaction(
            Exception e,
            Guid trId)
        {
            return OnError(e, trId, true);
        }

        /// <summary>
        /// Turns any failure into the CmException that operations rethrow. The order is: log first,
        /// then roll back the explicit transaction, then the implicit one, then record the error on
        /// the call log. The explicit rollback swallows its own errors; the implicit rollback does
        /// not, so an exception there propagates out of OnError instead of the returned
        /// CmException.
        /// </summary>
        static CmException OnError(Exception e,
            Guid trId,
            bool bExplictTransaction)
        {
            LogError(e);

            // Runs before the implicit rollback, and its failures are only logged, so the implicit
            // rollback below still runs.
            if (bExplictTransaction)
                SafeRollBackExplicitTransaction(trId);

            TransactionManager.Get().Implicit.Rollback(trId);

            PlasticMethodCall actualCall;

            // The error is attached to the registered call only when one exists on this thread,
            // matching the tagging done in OnInit.
            if (PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out actualCall))
            {
                actualCall.SetError(e);
            }

            // A CmException is returned unchanged, so its own code and message reach the client.
            // Any other exception, for example a NullReferenceException, is wrapped with the
            // UNEXPECTED_ERROR code, its message and the original as inner exception.
            if (e is CmException)
                return (CmException)e;

            return new CmException(e, "UNEXPECTED_ERROR", e.Message);
        }

        /// <summary>
        /// Always writes one error line with the message and the executing assembly's version.
        /// Stack traces are written only when debug logging is enabled.
        /// </summary>
        static void LogError(Exception e)
        {
            mOperationsLog.ErrorFormat("OnError catching exception [{0}] - Plastic server version: {1}",
                e.Message, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // Without debug logging, the stack trace and the inner exception walk are skipped.
            if (!mOperationsLog.IsDebugEnabled())
                return;

            mOperationsLog.DebugFormat(
                "OnError catching exception {0}\n{1}\n",
                e.Message,
                e.StackTrace);

            // Walks the whole inner exception chain until null. For an exception E wrapping A,
            // which wraps B, three debug entries are written: E, then A, then B.
            for (Exception inner = e.InnerException;
                 inner != null;
                 inner = inner.InnerException)
            {
                mOperationsLog.DebugFormat(
                    "OnError catching inner exception {0}\n{1}\n",
                    inner.Message,
                    inner.StackTrace);
            }
        }

        /// <summary>
        /// Rolls back the explicit transaction and only logs its failure, so OnError can still roll
        /// back the implicit transaction and build its result.
        /// </summary>
        static void SafeRollBackExplicitTransaction(Guid trId)
        {
            try
            {
                TransactionManager.Get().Explicit.Rollback(trId);
            }
            catch (System.Exception e)
            {
                mOperationsLog.ErrorFormat(
                    "An error occurred when trying to rollback an explicit transaction: {0}",
                    e.Message);
            }
        }

        /// <summary>
        /// Maps an object to its repository: ObjectInRepInfo gives its RepId and RepositoryInfo
        /// gives its Id. Any other type, and null (the is tests fail on null), gives RepId.Invalid.
        /// </summary>
        static RepId GetRepIdForObject(ObjectInfo objInfo)
        {
            if (objInfo is ObjectInRepInfo)
                return ((ObjectInRepInfo)objInfo).RepId;

            if (objInfo is RepositoryInfo)
                return ((RepositoryInfo)objInfo).Id;

            return RepId.Invalid;
        }

        /// <summary>
        /// Write operation: it runs the read-only-mode check before delegating. The check and the
        /// handler call share the try block, so a check failure is logged and rolled back like any
        /// handler failure.
        /// </summary>
        public void MoveChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // Receives the organization, repository, transaction and current method call, plus
                // a callback. The callback maps a repository id to a backup database name through
                // GetBackupDatabaseName, using this call's user, machine and mRepHandler.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                mItemHandler.MoveChangeset(
                    orgId,
                    repId,
                    changesetId,
                    branchId,
                    trId,
                    user,
                    clientMachine);

                // Reached only if both the check and the handler returned without throwing;
                // commits the implicit transaction.
                OnSuccess(trId);
            }
            catch (Exception e)
            {
                // OnError returns either the original CmException or a wrapping one. Reassigning e
                // makes the throw send that CmException to the caller.
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Same write pattern as MoveChangeset. The handler's boolean is kept in result and
        /// returned only after the commit succeeds.
        /// </summary>
        public bool DeleteChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                bool result = mItemHandler.DeleteChangeset(
                    orgId,
                    repId,
                    changesetId,
                    trId,
                    user,
                    clientMachine);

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
        /// Write pattern; utcTimeTicks is passed to the handler untouched.
        /// </summary>
        public void ResetRepositoryDateIfEmpty(
            uint orgId,
            RepId repId,
            ulong utcTimeTicks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                mItemHandler.ResetRepositoryDateIfEmpty(
                    orgId, repId, utcTimeTicks, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Write pattern. Segments, volume, comment and base file name are passed through
        /// untouched.
        /// </summary>
        public void ArchiveData(
            uint orgId,
            RepId repId,
            ArchiveSegment[] segments,
            Guid volume,
            string comment,
            string baseFileName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                mItemHandler.ArchiveData(
                    orgId, repId, segments, volume, comment, baseFileName,
                    trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }

        }

        /// <summary>
        /// Write pattern over an array of revision ids passed through as is.
        /// </summary>
        public void UnarchiveData(
            uint orgId,
            RepId repId,
            long[] revIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });


                mItemHandler.UnarchiveData(
                    orgId, repId, revIds,
                    trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Read operation: there is no read-only-mode check, but it still opens, commits or rolls
        /// back its own implicit transaction.
        /// </summary>
        public DiffResult Diff(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags,
            DiffExcludedPaths excludedPaths,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                DiffResult result = mItemHandler.Diff(
                    orgId, repId, srcCsetId, dstCsetId, flags, excludedPaths, trId, user, clientMachine);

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
        /// Read pattern: it forwards both changed trees and the cloaked info unchanged.
        /// </summary>
        public DiffResult DiffWithChanges(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            ChangedNode srcChangedTree,
            ChangedNode dstChangedTree,
            DiffModifiers flags,
            MergeCloakedInfo cloakedInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                DiffResult result = mItemHandler.DiffWithChanges(
                    orgId, repId, srcCsetId, dstCsetId,
                    srcChangedTree, dstChangedTree, flags,
                    cloakedInfo, trId, user, clientMachine);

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
        /// Read pattern restricted by cmPath, which is passed through as is.
        /// </summary>
        public DiffResult SubtreeDiff(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                DiffResult result = mItemHandler.SubtreeDiff(
                    orgId, repId, srcCsetId, dstCsetId, cmPath, flags, trId, user, clientMachine);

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
        /// Read pattern returning the handler's RevisionInfo after the commit.
        /// </summary>
        public RevisionInfo GetRevisionInfo(
            uint orgId,
            RepId repId,
            long revisionId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                RevisionInfo result = mItemHandler.GetRevisionInfo(
                    orgId, repId, revisionId, trId, user, clientMachine);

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
        /// Read pattern: the list of ids and the returned list pass through unchanged.
        /// </summary>
        public List<RevisionInfo> GetRevisionsInfo(
            uint orgId,
            RepId repId,
            List<long> revisionIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                List<RevisionInfo> result = mItemHandler.GetRevisionsInfo(
                    orgId, repId, revisionIds, trId, user, clientMachine);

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
        /// Read pattern with timing. The timer is entered before OnInitRepId, and its exit and the
        /// elapsed time log sit in finally, so both run whether the handler returns or throws.
        /// </summary>
        public DataPacket GetObjectData(
            uint orgId,
            RepId repId,
            long revId,
            EnumDataType dataType,
            ulong segment,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The key from Enter is kept so finally can pass it back to Exit for this same call.
            int timerKey = mGetObjectDataTimer.Enter();

            OnInitRepId(orgId, repId, trId);

            // Environment.TickCount gives milliseconds since system start. The value is taken
            // after OnInitRepId, so the logged time covers the handler call and commit, not
            // initialization.
            int startTime = Environment.TickCount;

            try
            {
                DataPacket result = mItemHandler.GetObjectData(
                    orgId, repId, revId, dataType, segment,
                    trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
            finally
            {
                // Given only the start tick; it runs in finally, so failed calls are logged too.
                BlobPerformance.Counter.LogGetObjectDataTime(startTime);

                mGetObjectDataTimer.Exit(timerKey);
            }
        }

        /// <summary>
        /// Batch form of GetObjectData that shares its timer field and elapsed time log. The three
        /// arrays are passed through without any check here.
        /// </summary>
        public DataPacket GetObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int timerKey = mGetObjectDataTimer.Enter();

            OnInitRepId(orgId, repId, trId);

            int startTime = Environment.TickCount;

            try
            {
                DataPacket result = mItemHandler.GetObjectsData(
                    orgId, repId, revIds, types, segments,
                    trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
            finally
            {
                BlobPerformance.Counter.LogGetObjectDataTime(startTime);

                mGetObjectDataTimer.Exit(timerKey);
            }
        }

        /// <summary>
        /// Write pattern: there is no timer here, unlike the object data setters.
        /// </summary>
        public void RemoveFilesData(
            uint orgId,
            RepId repId,
            long[] revIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                mItemHandler.RemoveFilesData(
                    orgId, repId, revIds, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Write pattern with timing, using mSetObjectData and LogSetObjectDataTime instead of the
        /// get counterparts. The read-only check runs inside the timed region.
        /// </summary>
        public void SetObjectData(
            uint orgId,
            RepId repId,
            long revId,
            BaseObjectDataInfo data,
            ulong segment,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Entered before OnInitRepId; exited in finally with this key.
            int timerKey = mSetObjectData.Enter();

            OnInitRepId(orgId, repId, trId);

            int startTime = Environment.TickCount;

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                mItemHandler.SetObjectData(
                    orgId, repId, revId, data, segment, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
            finally
            {
                BlobPerformance.Counter.LogSetObjectDataTime(startTime);

                mSetObjectData.Exit(timerKey);
            }
        }

        /// <summary>
        /// Batch form of SetObjectData: the same timer, check and time log, with parallel arrays
        /// passed through unchecked.
        /// </summary>
        public void SetObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            BaseObjectDataInfo[] datas,
            ulong[] segments,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int timerKey = mSetObjectData.Enter();

            OnInitRepId(orgId, repId, trId);

            int startTime = Environment.TickCount;

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                mItemHandler.SetObjectsData(
                    orgId, repId, revIds, datas, segments, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
            finally
            {
                BlobPerformance.Counter.LogSetObjectDataTime(startTime);

                mSetObjectData.Exit(timerKey);
            }
        }

        /// <summary>
        /// Packet form of the object data setter: it shares mSetObjectData and the set time log
        /// with the two methods above.
        /// </summary>
        public void SetObjectsDataPacket(
            uint orgId,
            RepId repId,
            DataPacket packet,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int timerKey = mSetObjectData.Enter();

            OnInitRepId(orgId, repId, trId);

            int startTime = Environment.TickCount;

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                mItemHandler.SetObjectsDataPacket(
                    orgId, repId, packet, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
            finally
            {
                BlobPerformance.Counter.LogSetObjectDataTime(startTime);

                mSetObjectData.Exit(timerKey);
            }
        }

        /// <summary>
        /// Read pattern returning the children of a directory revision.
        /// </summary>
        public ChildItem[] GetRevisionChildren(
            uint orgId,
            RepId repId,
            long directoryRevisionId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                ChildItem[] result = mItemHandler.GetRevisionChildren(
                    orgId, repId, directoryRevisionId, trId, user, clientMachine);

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
        /// Write pattern timed with mTryCheckInTimer; the timer's exit is in finally.
        /// </summary>
        public CheckinException[] TryCheckInLegacyHashSupport(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int timerKey = mTryCheckInTimer.Enter();

            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                CheckinException[] result = mItemHandler.TryCheckInLegacyHashSupport(
                    orgId, repId, brId, changedTree, tryCiSource, options,
                    trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
            finally
            {
                mTryCheckInTimer.Exit(timerKey);
            }
        }

        /// <summary>
        /// Same as TryCheckInLegacyHashSupport, but it calls the handler's TryCheckIn; both share
        /// mTryCheckInTimer.
        /// </summary>
        public CheckinException[] TryCheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int timerKey = mTryCheckInTimer.Enter();

            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                CheckinException[] result = mItemHandler.TryCheckIn(
                    orgId, repId, brId, changedTree, tryCiSource, options,
                    trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
            finally
            {
                mTryCheckInTimer.Exit(timerKey);
            }
        }

        /// <summary>
        /// Write pattern; author is passed separately from user, and both go to the handler. It is
        /// not timed, unlike the try-checkin methods.
        /// </summary>
        public CheckInResult CheckInLegacyHashSupport(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                CheckInResult result = mItemHandler.CheckInLegacyHashSupport(
                            orgId, repId, brId, changedTree, ciSource, options,
                            author, trId, user, clientMachine);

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
        /// Checkin from a changed tree; it differs from the legacy variant only in the handler
        /// method it calls.
        /// </summary>
        public CheckInResult CheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                CheckInResult result = mItemHandler.CheckIn(
                            orgId, repId, brId, changedTree, ciSource, options,
                            author, trId, user, clientMachine);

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
        /// Overload that takes a root revision id instead of a changed tree. The check and
        /// transaction handling are the same.
        /// </summary>
        public CheckInResult CheckIn(
            uint orgId,
            RepId repId,
            long brId,
            long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (RepId repositoryId) =>
                    {
                        return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                    });

                CheckInResult result = mItemHandler.CheckIn(
                            orgId, repId, brId, rootRevId, ciSource, options,
                            author, trId, user, clientMachine);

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
        /// Read pattern returning the history of one item.
        /// </summary>
        public HistoryBase[] GetRevisionHistory(
            uint orgId,
            RepId repId,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                HistoryBase[] result = mItemHandler.GetRevisionHistory(
                    orgId, repId, itemId, trId, user, clientMachine);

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
        /// Takes the repository from revInfo instead of a repId parameter. A null revInfo throws at
        /// OnInitRepId, before the try block, so OnError does not see it.
        /// </summary>
        public AnnotateNode GetAnnotate(
            uint orgId,
            RevisionInfo revInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, revInfo.RepId, trId);

            try
            {
                AnnotateNode result = mItemHandler.GetAnnotate(
                    orgId, revInfo, trId, user, clientMachine);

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
        /// Read pattern; branch, item and revision ids pass through unchanged.
        /// </summary>
        public AnnotateNode GetAnnotateGraphForBranchDifferences(
            uint orgId,
            RepId repId,
            long brId,
            long itemId,
            long revId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                AnnotateNode result = mItemHandler.GetAnnotateGraphForBranchDifferences(
                    orgId, repId, brId, itemId, revId, trId, user, clientMachine);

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
        /// Changeset counterpart of the branch annotate graph call, with the same pattern.
        /// </summary>
        public AnnotateNode GetAnnotateGraphForChangesetDifferences(
            uint orgId,
            RepId repId,
            long csetId,
            long itemId,
            long revId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                AnnotateNode result = mItemHandler.GetAnnotateGraphForChangesetDifferences(
                    orgId, repId, csetId, itemId, revId, trId, user, clientMachine);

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
        /// Read pattern; the fully qualified return type keeps it apart from any other ItemInfo in
        /// the imported namespaces.
        /// </summary>
        public Codice.CM.Common.ItemInfo GetItemInfo(
            uint orgId,
            RepId repId,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                Codice.CM.Common.ItemInfo result = mItemHandler.GetItemInfo(
                    orgId, repId, itemId, trId, user, clientMachine);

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
        /// Read pattern: it maps item ids to names through the handler.
        /// </summary>
        public string[] GetLastItemNames(
            uint orgId,
            RepId repId,
            long[] itemIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                string[] result = mItemHandler.GetLastItemNames(
                    orgId, repId, itemIds, trId, user, clientMachine);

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
        /// Runs a query string through the handler. The read-only check runs only for queries that
        /// start with execquery, ignoring case, so "EXECQUERY x" is checked and "select x" is not.
        /// </summary>
        public void ExecuteQuery(
            uint orgId,
            RepId repId,
            string query,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            // Logged before the try block, so the query text is recorded even if the call later
            // fails.
            mOperationsLog.InfoFormat("Execute query on repid: {0}. Query {1}", repId, query);

            try
            {
                // A null query throws here, inside the try block, so OnError wraps the
                // NullReferenceException as UNEXPECTED_ERROR and rolls back.
                if (query.StartsWith("execquery", StringComparison.OrdinalIgnoreCase))
                {
                    CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, repId, trId,
                        PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread(),
                        (RepId repositoryId) =>
                        {
                            return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                        });
                }

                // Reached for both kinds of query; only the check above depends on the prefix.
                mItemHandler.ExecuteQuery(
                    orgId, repId, query, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception e)
            {
                e = OnError(e, trId);
                throw e;
            }
        }

        /// <summary>
        /// Read pattern: the tick range and options pass straight to the handler.
        /// </summary>
        public BranchExplorerData GetBranchExplorer(
            uint orgId,
            RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            BranchExplorerOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            // Logged once the call is set up and before the handler runs, so failed calls are
            // logged as well.
            mOperationsLog.InfoFormat("Get BranchExplorer information for repository {0}", repId);
            try
            {
                BranchExplorerData result = mItemHandler.GetBranchExplorer(
                    orgId, repId, utcStartTicks, utcEndTicks,
                    options, trId, user, clientMachine);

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
        /// Set only through SetGarage and read by OnInit when the server still needs
        /// initialization.
        /// </summary>
        ServiceGarage mGarage;
        /// <summary>
        /// Static, so one value is shared by every instance of the interceptor.
        /// </summary>
        static ITransactionIdToRepIdResolver mTransactionResolver;
    }
}
