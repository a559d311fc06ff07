/*
 * Implements the replication, server-info, trigger, code-review and lock entry points of a partial
 * interceptor class, and each method wraps a call to a matching handler field. Almost every method
 * follows one pattern. It opens a transaction context with OnInit or OnInitRepId and delegates to
 * mReplicationHandler, mInfoHandler, mTriggerHandler, mReviewHandler or mLockHandler. It then
 * reports OnSuccess, or passes any exception to OnError and throws what OnError returns. Methods
 * that change triggers or reviews first call CheckReadonlyModes.AbortWriteOperationIfNeeded inside
 * the try, so a read-only abort is routed through OnError like any handler failure. Info calls
 * that get no transaction id open an implicit one and use the Guid that OnInit returns.
 * GetServerInstanceId and SetServerEncryption skip transaction bookkeeping and only record the
 * caller.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;

using Codice;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Common.Mount;
using Codice.Utils;
using Codice.Utils.Buffers;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.CM.Common.Update;
using PlasticPipe;
using PlasticPipe.Server;
using PlasticPipe.Certificates;

namespace Codice.CM.Server
{
    public partial class TransactionInterceptor : BaseInterceptor,
        Codice.CM.Interfaces.IServerItemHandler,
        Codice.CM.Interfaces.IServerRepositoryHandler,
        Codice.CM.Interfaces.IServerBranchHandler,
        Codice.CM.Interfaces.IServerMarkerHandler,
        Codice.CM.Interfaces.IServerLinkHandler,
        Codice.CM.Interfaces.IServerSecurityHandler,
        Codice.CM.Interfaces.IServerInfoHandler,
        Codice.CM.Interfaces.IServerReplicationHandler,
        Codice.CM.Interfaces.IServerAttributeHandler,
        Codice.CM.Interfaces.IServerTriggerHandler,
        Codice.CM.Interfaces.IServerReviewHandler,
        Codice.CM.Interfaces.IServerLockHandler,
        Codice.CM.Interfaces.IServerCloudWorkspaceHandler,
        Codice.CM.Interfaces.IServerSubscriptionHandler,
        IInitServices
    {
        #region IServerReplicationHandler Members

        /// <summary>
        /// Reports the sync state between a local and a remote repository for the branches that
        /// pass the filter. The interceptor adds only the transaction setup, completion and error
        /// translation around the replication handler call.
        /// </summary>
        public ReplicationSyncStatus GetReplicationSyncStatus(
            uint orgId, RepositoryInfo repInfo, RepositoryInfo remoteRepInfo,
            Credentials remoteAuth, BranchesFilter filter,
            Guid trId, SEID user, string clientMachine)
        {
            // Scopes the transaction to the local repository's id. This runs before the try block,
            // so an exception thrown here never reaches OnError.
            OnInitRepId(orgId, repInfo.Id, trId);
            try
            {
                // Both repository descriptions, the remote credentials and the filter are handed
                // over unchanged. The interceptor does not inspect or validate any of them.
                ReplicationSyncStatus status = mReplicationHandler.GetReplicationSyncStatus(
                    orgId, repInfo, remoteRepInfo, remoteAuth,
                    filter, trId, user, clientMachine);

                OnSuccess(trId);
                return status;
            }
            catch (Exception ex)
            {
                // The exception that is thrown is whatever OnError returns, which may differ from
                // the one caught. Callers therefore see the translated exception rather than the
                // raw handler failure.
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Returns the files pushed under an existing transaction. The caller gives no repository,
        /// so the repository is recovered from the transaction id itself.
        /// </summary>
        public List<PushedFile> GetPushedFiles(
            uint orgId, Guid trId, SEID user, string clientMachine)
        {
            // This lookup must come before OnInitRepId, because it supplies the repository id that
            // OnInitRepId needs. It sits outside the try, so a failed lookup skips OnError.
            RepId repId = GetRepIdFromTransactionId(trId, clientMachine);
            OnInitRepId(orgId, repId, trId);
            try
            {
                List<PushedFile> pushedFiles = mReplicationHandler.GetPushedFiles(
                    orgId, trId, user, clientMachine);

                OnSuccess(trId);
                return pushedFiles;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }


        #endregion

        #region IServerInfoHandler Members

        /// <summary>
        /// Asks the replication handler to contact the named server, using the caller's transaction
        /// id.
        /// </summary>
        public void ContactServer(
            uint orgId, string server, Guid trId, SEID user, string clientMachine)
        {
            // The transaction is scoped to the organization only, since no repository is involved
            // in contacting a server.
            OnInit(orgId, trId);
            try
            {
                mReplicationHandler.ContactServer(orgId, server, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                // Unlike the neighbouring methods, this one discards OnError's return value. The
                // bare throw rethrows the original exception with its stack trace intact.
                OnError(ex, trId);
                throw;
            }
        }

        /// <summary>
        /// Returns the info handler's instance id directly. No transaction is opened, so OnSuccess
        /// and OnError are never called, and a handler exception propagates unchanged.
        /// </summary>
        public object GetServerInstanceId(uint orgId, SEID user, string clientMachine)
        {
            // Records the organization and user on the call log before the operations log line is
            // written. This lets the log entry be attributed to the caller.
            SetCallerInfoOnCallLog(orgId, user);

            mOperationsLog.InfoFormat("Retrieving server instance Id");

            return mInfoHandler.GetServerInstanceId(orgId, user, clientMachine);
        }

        /// <summary>
        /// Reads a UTC timestamp from the info handler as a long. The handler decides the unit;
        /// this wrapper adds only implicit-transaction bookkeeping.
        /// </summary>
        public long GetUtcTimestamp(uint orgId, SEID user, string clientMachine)
        {
            // Passing IMPLICIT_TRANSACTION makes OnInit return the Guid to use. The returned trId,
            // not the constant, is what later goes to OnSuccess and OnError.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Retrieving server instance Id");

            try
            {
                long utcTimestamp = mInfoHandler.GetUtcTimestamp(orgId, user, clientMachine);
                OnSuccess(trId);

                return utcTimestamp;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Passes the raw license bytes to the info handler inside an implicit transaction. The
        /// bytes are neither parsed nor checked here.
        /// </summary>
        public void UpdateLicense(
            uint orgId, byte[] licenseData, SEID user, string clientMachine)
        {
            // Same implicit-transaction setup as GetUtcTimestamp. Every later bookkeeping call
            // uses the Guid returned here.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Updating server license");

            try
            {
                mInfoHandler.UpdateLicense(orgId, licenseData, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Fetches the license data from the info handler, wrapped in an implicit transaction like
        /// UpdateLicense.
        /// </summary>
        public LicenseData GetLicenseData(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            mOperationsLog.InfoFormat("Retrieving server license data");

            try
            {
                LicenseData licenseData = mInfoHandler.GetLicenseData(orgId, user, clientMachine);
                OnSuccess(trId);

                return licenseData;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Forwards the compression/encryption setting and password for a server to the info
        /// handler. Like GetServerInstanceId, it opens no transaction, so failures propagate
        /// without OnError. Only the server name is logged; the password is not.
        /// </summary>
        public void SetServerEncryption(uint orgId, string server, EnumCompressionType encryption,
            string password, SEID user, string clientMachine)
        {
            SetCallerInfoOnCallLog(orgId, user);

            mOperationsLog.InfoFormat("Setting encryption for server {0}", server);

            mInfoHandler.SetServerEncryption(orgId, server, encryption, password, user, clientMachine);
        }

        /// <summary>
        /// Installs a server certificate through the info handler and forwards addToStore
        /// unchanged. Unlike UpdateLicense, it writes no operations log line.
        /// </summary>
        public void InstallServerCertificate(uint orgId, PlasticCertInfo cert, bool addToStore,
            SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                mInfoHandler.InstallServerCertificate(orgId, cert, addToStore, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Runs an admin command string through the info handler and returns the handler's message
        /// text. The command is forwarded as given, without parsing.
        /// </summary>
        public string ExecuteAdminCommand(
            uint orgId, string command, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                string message = mInfoHandler.ExecuteAdminCommand(
                    orgId, command, user, clientMachine);

                OnSuccess(trId);
                return message;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Returns the info handler's address for web administration, inside an implicit
        /// transaction.
        /// </summary>
        public WebadminAddress GetWebadminPortAndProtocol(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                WebadminAddress address = mInfoHandler.GetWebadminPortAndProtocol(orgId, user, clientMachine);
                OnSuccess(trId);

                return address;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Returns the message text that the info handler provides for clients. A handler failure
        /// is translated through OnError like the other implicit-transaction calls.
        /// </summary>
        public string GetCustomClientMessage(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                string message = mInfoHandler.GetCustomClientMessage(orgId, user, clientMachine);
                OnSuccess(trId);

                return message;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        #endregion

        #region IServerTriggerHandler Members

        /// <summary>
        /// Creates a trigger and returns the TriggerInfo that the handler produces, which may
        /// differ from the one passed in. The read-only check runs before the handler is reached.
        /// </summary>
        public TriggerInfo CreateTrigger(uint orgId, TriggerInfo trigger,
            Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);

            // This logging runs before the try. A null trigger, or a null Name or Type access,
            // therefore throws here without OnError being called.
            mOperationsLog.InfoFormat("Creating trigger {0} of type {1}",
                trigger.Name, trigger.Type.ToString());

            try
            {
                // Trigger writes pass RepId.Invalid, so the read-only check is not tied to a
                // repository. The lambda gives the checker a way to resolve a backup database name
                // per repository id. The name is produced only if the checker invokes the lambda.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                // The handler is reached only when the read-only check did not abort the call.
                TriggerInfo ti = mTriggerHandler.CreateTrigger(orgId, trigger, trId, user, clientMachine);
                OnSuccess(trId);

                return ti;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Deletes a trigger after the same read-only check as CreateTrigger. The log line uses the
        /// trigger's Id rather than its Name.
        /// </summary>
        public void DeleteTrigger(uint orgId, TriggerInfo trigger,
            Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);

            mOperationsLog.InfoFormat("Deleting trigger {0} of type {1}",
                trigger.Id, trigger.Type.ToString());

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mTriggerHandler.DeleteTrigger(orgId, trigger, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Updates a trigger with the same guard and RepId.Invalid scoping as CreateTrigger and
        /// DeleteTrigger.
        /// </summary>
        public void UpdateTrigger(uint orgId, TriggerInfo trigger,
            Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);

            mOperationsLog.InfoFormat("Updating trigger {0} of type {1}",
                trigger.Id, trigger.Type.ToString());

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mTriggerHandler.UpdateTrigger(orgId, trigger, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Read-only lookup of a trigger by id. It has no read-only-mode check, so it is still
        /// allowed when writes are blocked.
        /// </summary>
        public TriggerInfo GetTriggerById(uint orgId, long id, Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);
            try
            {
                TriggerInfo ti = mTriggerHandler.GetTriggerById(orgId, id, trId, user, clientMachine);

                OnSuccess(trId);
                return ti;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Looks up the single trigger at the given position among those matching type, subtype and
        /// repository type. The position is passed straight to the handler and not range-checked
        /// here.
        /// </summary>
        public TriggerInfo GetTrigger(uint orgId, EnumTriggerType type, EnumTriggerEventType subtype,
            int position, RepositoryType repositoryType, Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);
            try
            {
                TriggerInfo ti = mTriggerHandler.GetTrigger(orgId, type, subtype,
                    position, repositoryType, trId, user, clientMachine);

                OnSuccess(trId);
                return ti;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Lists the triggers that match type, subtype and repository type, with no position. It is
        /// a read with no read-only check.
        /// </summary>
        public TriggerInfo[] GetTriggerList(uint orgId, EnumTriggerType type,
            EnumTriggerEventType subtype, RepositoryType repositoryType,
            Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);
            try
            {
                TriggerInfo[] triggers = mTriggerHandler.GetTriggerList(orgId, type, subtype,
                    repositoryType, trId, user, clientMachine);

                OnSuccess(trId);
                return triggers;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Lists all triggers for a repository type, without filtering on trigger type or subtype.
        /// </summary>
        public TriggerInfo[] GetFullTriggerList(uint orgId, RepositoryType repositoryType,
            Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);
            try
            {
                TriggerInfo[] triggers = mTriggerHandler.GetFullTriggerList(orgId, repositoryType,
                    trId, user, clientMachine);

                OnSuccess(trId);
                return triggers;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Asks the trigger handler to run after-triggers for triggerTrId, while this call's own
        /// bookkeeping uses trId. The two ids are separate, so the trigger transaction is not
        /// completed by OnSuccess here.
        /// </summary>
        public void ExecuteAfterTrigger(uint orgId, Guid triggerTrId, Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);
            try
            {
                mTriggerHandler.ExecuteAfterTrigger(orgId, triggerTrId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                // Reassigns the caught variable to OnError's result and throws that, which matches
                // the correctEx pattern elsewhere.
                ex = OnError(ex, trId);
                throw (ex);
            }
        }
        #endregion

        #region IServerReviewHandler Members

        /// <summary>
        /// Creates a review in the given repository. It returns the handler's ReviewInfo rather
        /// than the rwInfo passed in.
        /// </summary>
        public ReviewInfo CreateReview(uint orgId, RepId repId, ReviewInfo rwInfo,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                // Review writes pass the real repId to the read-only check. This lets the check
                // consider that repository, unlike trigger writes.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                // This point is reached only when the read-only check did not throw. An abort goes
                // to the catch block and then to OnError.
                ReviewInfo createdReview = mReviewHandler.CreateReview(orgId, repId, rwInfo,
                    trId, user, clientMachine);
                OnSuccess(trId);

                return createdReview;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Read of one review by id. Without a read-only check, it keeps working when writes are
        /// aborted.
        /// </summary>
        public ReviewInfo GetReviewInfo(uint orgId, RepId repId, long reviewId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                ReviewInfo review = mReviewHandler.GetReviewInfo(
                    orgId, repId, reviewId, trId, user, clientMachine);

                OnSuccess(trId);
                return review;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Deletes a review by id after the repository-scoped read-only check.
        /// </summary>
        public void DeleteReview(uint orgId, RepId repId, long reviewId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mReviewHandler.DeleteReview(orgId, repId, reviewId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Changes a review's title. The title string is passed to the handler without validation
        /// here.
        /// </summary>
        public void EditReviewTitle(uint orgId, RepId repId, long reviewId, string title,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mReviewHandler.EditReviewTitle(orgId, repId, reviewId, title, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Sets a merge request's status together with a changeset id. Both values go to the
        /// handler in a single guarded call, so they are never sent separately.
        /// </summary>
        public void EditMergeRequestStatus(uint orgId, RepId repId, long reviewId,
            MergeRequestStatus status, long mergeChangesetId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mReviewHandler.EditMergeRequestStatus(orgId, repId, reviewId,
                    status, mergeChangesetId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Changes the destination branch of a merge request by branch id, guarded by the
        /// repository-scoped read-only check.
        /// </summary>
        public void EditMergeRequestDestinationBranch(
            uint orgId, RepId repId, long reviewId, long mergeDestinationBranchId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mReviewHandler.EditMergeRequestDestinationBranch(orgId, repId,
                    reviewId, mergeDestinationBranchId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Applies an edited ReviewInfo and returns the handler's result, which the caller should
        /// use instead of editedReview.
        /// </summary>
        public ReviewInfo EditLegacyReview(uint orgId, RepId repId, ReviewInfo editedReview,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                ReviewInfo result = mReviewHandler.EditLegacyReview(
                    orgId, repId, editedReview, trId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Adds a comment to a review and returns the stored comment as the handler reports it.
        /// </summary>
        public ReviewCommentInfo CreateComment(
            uint orgId, RepId repId, ReviewCommentInfo commentInfo,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                ReviewCommentInfo createdComment = mReviewHandler.CreateComment(
                    orgId, repId, commentInfo, trId, user, clientMachine);
                OnSuccess(trId);

                return createdComment;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Removes a review comment by id after the read-only check.
        /// </summary>
        public void DeleteComment(uint orgId, RepId repId, long commentId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mReviewHandler.DeleteComment(orgId, repId, commentId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Stores an edited comment and returns the handler's version of it. The local variable is
        /// named review even though it holds a ReviewCommentInfo.
        /// </summary>
        public ReviewCommentInfo EditComment(uint orgId, RepId repId,
            ReviewCommentInfo editedComment,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                ReviewCommentInfo review = mReviewHandler.EditComment(
                    orgId, repId, editedComment, trId, user, clientMachine);
                OnSuccess(trId);

                return review;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Creates a code review comment tied to a revision, location and changeset, and returns
        /// the new comment's numeric id. All arguments pass through unchanged.
        /// </summary>
        public long CreateCodeReviewComment(uint orgId, RepId repId,
            long reviewId, string comment, CodeReviewCommentType type, long revisionId, string locationSpec, long changesetId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                long createCommentId = mReviewHandler.CreateCodeReviewComment(orgId, repId,
                    reviewId, comment, type, revisionId, locationSpec, changesetId, trId, user, clientMachine);
                OnSuccess(trId);

                return createCommentId;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Adds a reply under parentCommentId and returns the reply's id. The repository is still
        /// required so that the read-only check and the handler can scope the write.
        /// </summary>
        public long CreateCodeReviewCommentReply(uint orgId, RepId repId,
            long parentCommentId, string comment, CodeReviewCommentType type,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                long createCommentId = mReviewHandler.CreateCodeReviewCommentReply(orgId, repId,
                    parentCommentId, comment, type, trId, user, clientMachine);
                OnSuccess(trId);

                return createCommentId;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Records that a code review comment was applied in a given changeset. It is a write and
        /// goes through the read-only check.
        /// </summary>
        public void SetCodeReviewCommentAppliedInChangeset(
            uint orgId, RepId repId, long codeReviewCommentId, long changesetId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mReviewHandler.SetCodeReviewCommentAppliedInChangeset(orgId, repId,
                    codeReviewCommentId, changesetId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Lists the reviewers of a review. It is a read, so no read-only check is made.
        /// </summary>
        public List<CodeReviewerInfo> GetReviewers(uint orgId, RepId repId, long reviewId,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                List<CodeReviewerInfo> result = mReviewHandler.GetReviewers(orgId, repId,
                    reviewId, trId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Finds the reviews attached to an object, given its ObjectType and id, within one
        /// repository.
        /// </summary>
        public List<ReviewInfo> GetReviewsByTypeId(uint orgId, RepId repId,
            ObjectType type, long id, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                List<ReviewInfo> result = mReviewHandler.GetReviewsByTypeId(orgId, repId,
                    type, id, trId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Adds a reviewer, identified by SEID, to a review and returns the handler's
        /// CodeReviewerInfo. The caller's own SEID is passed separately as user.
        /// </summary>
        public CodeReviewerInfo AddReviewer(uint orgId, RepId repId, long reviewId,
            SEID reviewer, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                CodeReviewerInfo result = mReviewHandler.AddReviewer(orgId, repId,
                    reviewId, reviewer, trId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Removes a reviewer from a review after the read-only check.
        /// </summary>
        public void RemoveReviewer(uint orgId, RepId repId, long reviewId,
            SEID reviewer, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                mReviewHandler.RemoveReviewer(orgId, repId,
                    reviewId, reviewer, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Updates a reviewer's status and comment in one guarded handler call, and returns the
        /// resulting reviewer info.
        /// </summary>
        public CodeReviewerInfo UpdateReviewer(uint orgId, RepId repId, long reviewId,
            SEID reviewer, CodeReviewStatus status, string statusChangeComment,
            Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    repositoryId => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler));

                CodeReviewerInfo result = mReviewHandler.UpdateReviewer(orgId, repId,
                    reviewId, reviewer, status, statusChangeComment,
                    trId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        #endregion

        #region IServerLockHandler Members

        /// <summary>
        /// Releases the given lock items. It opens the transaction at organization level and makes
        /// no read-only check before the handler call.
        /// </summary>
        public void UnLock(uint orgId, LockItem[] locks, Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);
            try
            {
                mLockHandler.UnLock(orgId, locks, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Lists locks across the organization according to the options. The options object comes
        /// from Codice.CM.Common and is forwarded as is.
        /// </summary>
        public List<LockInfo> ListAllLocks(uint orgId, Codice.CM.Common.ListLockOptions options, Guid trId, SEID user, string clientMachine)
        {
            OnInit(orgId, trId);
            try
            {
                List<LockInfo> locks = mLockHandler.ListAllLocks(orgId, options, trId, user, clientMachine);
                OnSuccess(trId);
                return locks;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        /// <summary>
        /// Lists the locks for one repository and working branch, with the same options type as
        /// ListAllLocks.
        /// </summary>
        public List<LockInfo> ListLocks(uint orgId, RepId repId,
            long workingBranchId, Codice.CM.Common.ListLockOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            // OnInit is used here rather than OnInitRepId, so the transaction is not scoped to
            // repId. The repository id reaches only the lock handler.
            OnInit(orgId, trId);
            try
            {
                List<LockInfo> locks = mLockHandler.ListLocks(orgId, repId, workingBranchId, options, trId, user, clientMachine);
                OnSuccess(trId);
                return locks;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }

        #endregion

        /// <summary>
        /// Returns a DataPacket from the info handler sized by packetSizeInMBytes, for download
        /// timing. The size is not bounded here, so any limit is the handler's.
        /// </summary>
        public DataPacket NetworkBenchmarkDownload(
            uint orgId, int packetSizeInMBytes, SEID user, string clientMachine)
        {
            // Uses an implicit transaction like the other info calls. This method sits outside the
            // interface regions but follows the same success and error handling.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                DataPacket data = mInfoHandler.NetworkBenchmarkDownload(
                    orgId, packetSizeInMBytes, user, clientMachine);
                OnSuccess(trId);

                return data;
            }
            catch (Exception ex)
            {
                Exception correctEx = OnError(ex, trId);
                throw correctEx;
            }
        }
    }
}
