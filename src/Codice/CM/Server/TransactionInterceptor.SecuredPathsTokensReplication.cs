/*
 * Wraps security calls (SEID and name lookups, secured paths, access tokens) and replication calls
 * in a uniform transaction bracket before passing them to mSecurityHandler or mReplicationHandler.
 * Each method first opens or joins a transaction with an OnInit variant, then calls the handler.
 * It calls OnSuccess only after the handler returns, and on any exception it rethrows whatever
 * OnError gives back. Operations that change stored state first pass through
 * CheckReadonlyModes.AbortWriteOperationIfNeeded, which receives a callback that resolves a backup
 * database name through mRepHandler. Replication start calls turn an implicit transaction into an
 * explicit one and report failures through OnErrorWithExplicitTransaction. Calls that take only a
 * transaction id recover the repository from it first.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

using PlasticPipe.Server;


namespace Codice.CM.Server
{
    public partial class TransactionInterceptor :
        BaseInterceptor,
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
        /// <summary>
        /// Authenticates a user into a SEID. Unlike the rest of the file, it opens no transaction
        /// and calls neither OnSuccess nor OnError, so a handler exception reaches the caller
        /// unchanged. Around the handler call it only enriches the method call that the call log
        /// has registered for this thread, if there is one.
        /// </summary>
        public SEID GetSEID(
            uint orgId,
            string userName,
            string password,
            SEID user,
            string clientMachine,
            short fullVersion)
        {
            // The out variable stays in scope after the if, and the check further down treats it
            // as null when no call was registered on this thread.
            if (CallLog.TryGetMethodCallRegisteredOnCurrentThread(out PlasticMethodCall methodCall))
            {
                // The organization name and id are recorded on the logged call before
                // authentication, so both are already set if the handler throws.
                methodCall.SetOrganization(GetOrganizationName(orgId), orgId);
            }
            // The returned SEID is the identity that was just authenticated, which need not match
            // the incoming user argument.
            SEID result = mSecurityHandler.GetSEID(orgId, userName, password, user, clientMachine, fullVersion);

            if (methodCall != null)
            {
                // The logged call is credited to the user the handler resolved, not to the
                // caller-supplied SEID. This step is skipped when no call was registered for this
                // thread.
                methodCall.SetCurrentUserFromSeid(result);
            }

            return result;
        }

        //-------------------------------------------------
        public string GetNameFromSEID(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            // Opens an implicit, organization-scoped transaction with no repository, because this
            // lookup is not tied to any repository.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                // OnSuccess runs only after the handler has produced its result, so a failed
                // lookup never marks the transaction as successful.
                string result = mSecurityHandler.GetNameFromSEID(orgId, seid, user, clientMachine);
                OnSuccess(trId);

                return result;
            }
            catch (Exception exc)
            {
                // OnError receives the transaction id so it can close that transaction. The catch
                // block rethrows the exception object that OnError returns, which is not
                // necessarily the one that was caught.
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public string[] GetNamesFromSEIDs(
            uint orgId,
            SEID[] seids,
            SEID user,
            string clientMachine)
        {
            // Resolves the whole array inside a single implicit transaction instead of opening one
            // transaction per SEID.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                // The returned array is whatever the handler builds; this layer does not check
                // that its length matches seids.
                string[] result = mSecurityHandler.GetNamesFromSEIDs(orgId, seids, user, clientMachine);
                OnSuccess(trId);

                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public SEID GetSEIDFromName(
            uint orgId,
            string name,
            bool bIsGroup,
            SEID user,
            string clientMachine)
        {
            // Reverse of GetNameFromSEID; bIsGroup is passed through so the handler can tell a
            // group name from a user name.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                SEID result = mSecurityHandler.GetSEIDFromName(orgId, name, bIsGroup, user, clientMachine);
                OnSuccess(trId);

                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        /// <summary>
        /// Read-only query inside an implicit organization-level transaction. It has no write guard
        /// because it changes nothing.
        /// </summary>
        public int GetMaxUserNumber(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            // Same bracket as the other lookups: OnSuccess before returning the count, OnError
            // before rethrowing.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

               try
               {
                   int result = mSecurityHandler.GetMaxUserNumber(orgId, user, clientMachine);
                   OnSuccess(trId);

                   return result;
               }
               catch (Exception exc)
               {
                   exc = OnError(exc, trId);
                   throw exc;
               }
        }

        //-------------------------------------------------
        public Codice.CM.Common.SecuredPathInfo CreateSecuredPath(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Joins the caller-supplied transaction for this repository instead of opening an
            // implicit one, so the secured path is created within whatever wider transaction the
            // caller holds.
            OnInitRepId(orgId, repId, trId);

            try
            {
                // The read-only check sits inside the try block, so a rejected write still goes
                // through OnError and the transaction is closed as failed.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   repId,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       // The callback receives the repository id from the check and resolves the
                       // backup database name with the caller's user and machine through
                       // mRepHandler.
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                SecuredPathInfo result = null;

                // The handler is reached only after the read-only check has returned without
                // throwing.
                result = mSecurityHandler.CreateSecuredPath(
                    orgId, repId, path, tag, brIds, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        /// <summary>
        /// Same guarded write bracket as CreateSecuredPath; the secured path is identified by
        /// secPathId and brIds is passed through unchanged.
        /// </summary>
        public SecuredPathInfo UpdateSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // Placed ahead of the handler call so that a repository in a read-only mode is
                // rejected before any update is attempted.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   repId,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                SecuredPathInfo result = mSecurityHandler.UpdateSecuredPath(
                    orgId, repId, secPathId, brIds, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public IList<SecuredPathInfo> GetSecuredPaths(
            uint orgId,
            RepId repId,
            string path, string tag, long[] brIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // A query, so it has no read-only guard and runs inside the caller's transaction for
            // repId. The path, tag and brIds filters are forwarded as given.
            OnInitRepId(orgId, repId, trId);

            try
            {
                // The list comes straight from the handler; this layer neither filters nor copies
                // it.
                IList<SecuredPathInfo> result = mSecurityHandler.GetSecuredPaths(
                    orgId, repId, path, tag, brIds, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Codice.CM.Common.SecuredPathInfo GetSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Looks up a single secured path by id within the caller's transaction for repId.
            OnInitRepId(orgId, repId, trId);

            try
            {
                SecuredPathInfo result = mSecurityHandler.GetSecuredPath(orgId, repId,
                    secPathId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public IList<SecuredPathInfo> GetAllSecuredPaths(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Returns every secured path of the repository, with no filter arguments, inside the
            // caller's transaction.
            OnInitRepId(orgId, repId, trId);

            try
            {
                IList<SecuredPathInfo> result = mSecurityHandler.GetAllSecuredPaths(
                    orgId, repId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void DeleteSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Deletion is a write, so it gets the same read-only guard as create and update before
            // the handler is reached.
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   repId,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                // Runs only after the guard has passed; OnSuccess then closes the bracket, since
                // there is no value to return.
                mSecurityHandler.DeleteSecuredPath(orgId, repId, secPathId, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        // ========================================================
        // Access Tokens
        public Codice.CM.Common.AccessTokenInfo CreateAccessToken(
            uint orgId,
            string description,
            TimeSpan? lifetime,
            SEID user,
            string clientMachine)
        {
            // Access tokens are scoped to the organization, so the transaction is implicit and
            // carries no repository.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                // The guard gets RepId.Invalid because no repository is involved; the callback
                // still accepts a repository id so it fits the same signature.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   RepId.Invalid,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                // A null lifetime is passed on as it is; how a missing lifetime is handled is up
                // to the handler.
                AccessTokenInfo result = mSecurityHandler.CreateAccessToken(
                    orgId, description, lifetime, user, clientMachine);
                OnSuccess(trId);

                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public List<AccessTokenInfo> ListAccessTokens(uint orgId, ListAccessTokensOptions options, SEID user, string clientMachine)
        {
            // Listing tokens changes nothing, so there is no read-only guard; options is passed to
            // the handler unchanged.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                List<AccessTokenInfo> tokens = mSecurityHandler.ListAccessTokens(orgId, options, user, clientMachine);
                OnSuccess(trId);

                return tokens;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public SEID RevealAccessToken(uint orgId, Guid accessTokenId, Codice.CM.Common.SEID user, string clientMachine)
        {
            // Returns a SEID for the token but is bracketed as a write: it passes through the
            // read-only guard with RepId.Invalid before the handler runs.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   RepId.Invalid,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                // Reached only when the guard does not abort; the SEID is returned after
                // OnSuccess.
                SEID sEID = mSecurityHandler.RevealAccessToken(orgId, accessTokenId, user, clientMachine);
                OnSuccess(trId);

                return sEID;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void RevokeAccessToken(uint orgId, Guid accessTokenId, Codice.CM.Common.SEID user, string clientMachine)
        {
            // Revocation is guarded the same way as creation, organization-wide, with
            // RepId.Invalid.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   RepId.Invalid,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                // No return value, so the bracket ends as soon as OnSuccess has run.
                mSecurityHandler.RevokeAccessToken(orgId, accessTokenId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void AddSeidsToAccessTokenAllowlist(uint orgId, List<SEID> seids, SEID user, string clientMachine)
        {
            // Adds the given SEIDs to the organization's token allowlist as a guarded write in an
            // implicit transaction.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   RepId.Invalid,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                // The whole list goes to the handler in one call, so every SEID is added within
                // the same transaction.
                mSecurityHandler.AddSeidsToAccessTokenAllowlist(orgId, seids, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void RemoveSeidsFromAccessTokenAllowlist(uint orgId, List<SEID> seids, SEID user, string clientMachine)
        {
            // Mirror of AddSeidsToAccessTokenAllowlist, with the same guard and the same single
            // implicit transaction.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   RepId.Invalid,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                mSecurityHandler.RemoveSeidsFromAccessTokenAllowlist(orgId, seids, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public List<SEID> GetAccessTokenAllowlist(uint orgId, SEID user, string clientMachine)
        {
            // Reads the allowlist without a guard, since nothing is modified.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                List<SEID> result = mSecurityHandler.GetAccessTokenAllowlist(orgId, user, clientMachine);
                OnSuccess(trId);

                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public long GetLastTreesSecurityModifiedTime(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            // Uses the OnInit overload that takes a repository and an extra boolean, here false.
            // This is the only method in this file that opens an implicit transaction tied to a
            // repository.
            Guid trId = OnInit(orgId, repId, Constants.IMPLICIT_TRANSACTION, false);

            try
            {
                long result = mSecurityHandler.GetLastTreesSecurityModifiedTime(orgId, repId, user, clientMachine);
                OnSuccess(trId);

                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Guid StartGetPackage(
            uint orgId,
            RepositoryInfo repInfo,
            Guid branch,
            Codice.CM.Common.Replication.ReplicationParameters replicationParams,
            int maxPackageVersionSupported,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // When the caller has no explicit transaction, an explicit one is opened and trId is
            // replaced by its id. OnSuccess, the handler and OnErrorWithExplicitTransaction
            // therefore all see the new id, not the implicit one.
            bool isImplicit = TransactionManager.IsImplicitTransaction(trId);
            if (isImplicit)
            {
                trId = OnInitWithExplicitTransaction(orgId, repInfo.Id, trId);
            }
            else
            {
                // An explicit transaction supplied by the caller is joined as it is, bound to the
                // repository in repInfo.
                OnInitRepId(orgId, repInfo.Id, trId);
            }

            try
            {
                // The handler's returned Guid is what the caller gets back. Later calls that take
                // only a transaction id recover the repository from such an id.
                Guid transactionId = mReplicationHandler.StartGetPackage(
                    orgId,
                    repInfo,
                    branch,
                    replicationParams,
                    maxPackageVersionSupported,
                    trId,
                    credentials,
                    clientMachine,
                    clientVersion);

                OnSuccess(trId);
                return transactionId;
            }
            catch (Exception exc)
            {
                // Both branches above report failures through the explicit-transaction error path,
                // whether or not the transaction was created here.
                exc = OnErrorWithExplicitTransaction(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public int GetMaxPackageVersionSupported(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Joins the caller's transaction at organization level only, since this query is not
            // tied to a repository.
            OnInit(orgId, trId);

            try
            {
                int result = mReplicationHandler.GetMaxPackageVersionSupported(
                    orgId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Codice.CM.Common.Replication.ReplicationStatus GetStatus(
            uint orgId,
            Codice.CM.Common.Replication.ReplicationStatus.RequestSource source,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The signature carries no repository, so it is looked up from the transaction id
            // before the transaction is joined for that repository.
            RepId repId = GetRepIdFromTransactionId(trId, clientMachine);
            OnInitRepId(orgId, repId, trId);

            try
            {
                Codice.CM.Common.Replication.ReplicationStatus result = mReplicationHandler.GetStatus(
                    orgId, source, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void Cancel(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            // The repository is recovered from trId first, exactly as GetStatus does, so
            // OnInitRepId can bind the call to it.
            RepId repId = GetRepIdFromTransactionId(trId, clientMachine);
            OnInitRepId(orgId, repId, trId);

            try
            {
                // The handler is skipped when the transaction is already finished, but OnSuccess
                // still runs. Cancelling a finished transaction therefore completes without error.
                if (!TransactionManager.Get().IsAlreadyFinishedTransaction(trId))
                {
                    mReplicationHandler.Cancel(orgId, trId, user, clientMachine);
                }

                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public byte[] GetBigPackage(
            uint orgId,
            long offset,
            int size,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Reads a chunk of the package at offset, with the repository resolved from the
            // transaction. Offset and size go to the handler unchanged; this layer does not check
            // bounds.
            RepId repId = GetRepIdFromTransactionId(trId, clientMachine);
            OnInitRepId(orgId, repId, trId);

            try
            {
                byte[] result = mReplicationHandler.GetBigPackage(orgId, offset, size,
                    trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void SendBigPackage(
            uint orgId,
            long offset,
            byte[] data,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Upload counterpart of GetBigPackage: the repository comes from trId and the data is
            // written at the given offset by the handler.
            RepId repId = GetRepIdFromTransactionId(trId, clientMachine);
            OnInitRepId(orgId, repId, trId);

            try
            {
                mReplicationHandler.SendBigPackage(
                    orgId, offset, data, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Guid StartImportPackage(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Same implicit-to-explicit upgrade as StartGetPackage, so every later step uses the
            // id that was possibly replaced.
            bool isImplicit = TransactionManager.IsImplicitTransaction(trId);
            if (isImplicit)
            {
                trId = OnInitWithExplicitTransaction(orgId, repId, trId);
            }
            else
            {
                OnInitRepId(orgId, repId, trId);
            }

            try
            {
                // Importing writes into repId, so the guard runs after the transaction is set up
                // but before the handler starts the import.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   repId,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler);
                   });

                Guid transactionId = mReplicationHandler.StartImportPackage(
                    orgId, repId, trId, user, clientMachine);

                OnSuccess(trId);
                return transactionId;
            }
            catch (Exception exc)
            {
                // The explicit-transaction error path covers both a rejection by the guard and a
                // failure inside the handler.
                exc = OnErrorWithExplicitTransaction(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void ImportPackage(
            uint orgId,
            RepId repId,
            Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // Uses the caller's trId as given, with no implicit-to-explicit upgrade, bound to
            // repId. translationMode, translationTable and timespan pass through untouched.
            OnInitRepId(orgId, repId, trId);

            try
            {
                mReplicationHandler.ImportPackage(
                    orgId, repId, translationMode, translationTable, timespan,
                    trId, credentials, clientMachine, clientVersion);

                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Guid GetObjectGuid(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Translates a numeric object id into its Guid within the caller's transaction for
            // repId.
            OnInitRepId(orgId, repId, trId);

            try
            {
                Guid result = mReplicationHandler.GetObjectGuid(
                    orgId, repId, objId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public List<long> GetObjectIdsFromGuids(
            uint orgId,
            RepId repId,
            List<System.Guid> guids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Reverse of GetObjectGuid for a batch of Guids, resolved in a single handler call and
            // a single transaction.
            OnInitRepId(orgId, repId, trId);

            try
            {
                List<long> result = mReplicationHandler.GetObjectIdsFromGuids(
                    orgId, repId, guids, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Codice.CM.Common.Replication.ReplicatedBranchChangesets GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Lists the changesets of the branch identified by the brId Guid, inside the caller's
            // transaction for repId.
            OnInitRepId(orgId, repId, trId);

            try
            {
                Codice.CM.Common.Replication.ReplicatedBranchChangesets result =
                    mReplicationHandler.GetChangesetsOnBranch(
                        orgId, repId, brId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Codice.CM.Common.Replication.ReplicatedChangesetInfo ResolveChangeset(
            uint orgId,
            RepId repId,
            Guid csId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Resolves the changeset identified by the csId Guid into replicated changeset info,
            // with the same bracket as the other lookups.
            OnInitRepId(orgId, repId, trId);

            try
            {
                Codice.CM.Common.Replication.ReplicatedChangesetInfo result
                    = mReplicationHandler.ResolveChangeset(
                        orgId, repId, csId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Guid StartFetch(
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // Unlike StartGetPackage, this always opens an explicit transaction, whatever kind of
            // id was passed in. The bracket is tied to the destination repository, the one that
            // receives the fetched data.
            trId = OnInitWithExplicitTransaction(orgId, dstRepId, trId);

            try
            {
                // The guard gets RepId.Invalid, not dstRepId. Because there is no separate user
                // parameter, the callback takes the user from credentials.User.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                   orgId,
                   RepId.Invalid,
                   trId,
                   CallLog.GetMethodCallRegisteredOnCurrentThread(),
                   delegate (RepId repositoryId)
                   {
                       return GetBackupDatabaseName(orgId, repositoryId, credentials.User, clientMachine, mRepHandler);
                   });

                // Both credential sets go to the handler: srcAuth for the source side, and
                // credentials for the caller.
                Guid transactionId = mReplicationHandler.StartFetch(
                    orgId, srcRepInfo, srcBranchInfo, dstRepId, srcAuth, options,
                    translationMode, translationTable, trId,
                    credentials, clientMachine, clientVersion);

                OnSuccess(trId);
                return transactionId;
            }
            catch (Exception exc)
            {
                exc = OnErrorWithExplicitTransaction(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Guid StartPush(
            uint orgId,
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // Always opens an explicit transaction, tied to the source repository, the one being
            // pushed from. No read-only guard runs before the handler.
            trId = OnInitWithExplicitTransaction(orgId, srcRepId, trId);

            try
            {
                // bFetchAcLs and bCheckConflicts, the translation mode and the translation table
                // are all passed through for the handler to interpret.
                Guid transactionId =
                    mReplicationHandler.StartPush(
                        orgId,
                        srcRepId,
                        srcBranchInfo,
                        dstRepInfo,
                        dstAuth,
                        bFetchAcLs,
                        bCheckConflicts,
                        translationMode,
                        translationTable,
                        trId,
                        credentials,
                        clientMachine,
                        clientVersion);

                OnSuccess(trId);
                return transactionId;
            }
            catch (Exception exc)
            {
                // Uses the explicit-transaction error path to match the explicit open above.
                exc = OnErrorWithExplicitTransaction(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Codice.CM.Common.Replication.PendingChangesets GetPendingChangesets(
            uint orgId,
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Compares the source branch against dstRepInfo with dstAuth. Only the source
            // repository is bound to the caller's transaction.
            OnInitRepId(orgId, srcRepId, trId);

            try
            {
                Codice.CM.Common.Replication.PendingChangesets result =
                    mReplicationHandler.GetPendingChangesets(
                    orgId, srcRepId, srcBranch, dstRepInfo, dstAuth, trId,
                    user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void Finish(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Finish takes only a transaction id, so the repository is recovered from it first, as
            // in Cancel and GetStatus.
            RepId repId = GetRepIdFromTransactionId(trId, clientMachine);
            OnInitRepId(orgId, repId, trId);

            try
            {
                // Unlike Cancel, this does not check for an already finished transaction; the
                // handler gets every call.
                mReplicationHandler.Finish(orgId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public void ReplicationSetObjectData(
            uint orgId,
            RepId repId,
            Codice.CM.Common.Serialization.DataPacket data,
            bool bCheckDataExists,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Stores a data packet for a replicated object. bCheckDataExists is forwarded
            // unchanged, and the call joins the caller's transaction for repId.
            OnInitRepId(orgId, repId, trId);

            try
            {
                mReplicationHandler.ReplicationSetObjectData(
                    orgId, repId, data, bCheckDataExists,
                    trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public System.Collections.IList GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            System.Collections.IList objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                // Takes and returns non-generic lists whose element types are not checked here;
                // they pass straight through to the handler.
                System.Collections.IList result = mReplicationHandler.GetReplicationSourcesForObjects(
                    orgId, repId, objIds, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public List<RevisionInfo> GetPushedFileRevisions(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The repository is resolved from trId, as for the other calls that take only a
            // transaction id. The handler receives no repository argument.
            RepId repId = GetRepIdFromTransactionId(trId, clientMachine);
            OnInitRepId(orgId, repId, trId);

            try
            {
                List<RevisionInfo> result = mReplicationHandler.GetPushedFileRevisions(
                    orgId, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public List<Codice.CM.Common.Replication.BranchHead>
            GetBranchesHeads(
            uint orgId,
            RepId repId,
            Codice.CM.Common.Replication.BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The branch filter goes to the handler unchanged inside the caller's transaction for
            // repId.
            OnInitRepId(orgId, repId, trId);

            try
            {
                List<Codice.CM.Common.Replication.BranchHead> result =
                    mReplicationHandler.GetBranchesHeads(
                        orgId, repId, filter, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Checks a batch of changeset Guids in one handler call; the returned list comes from
            // the handler.
            OnInitRepId(orgId, repId, trId);

            try
            {
                List<Guid> result = mReplicationHandler.GetExistingCsets(
                    orgId, repId, csGuids, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //------------------------------------------------
        public List<Codice.CM.Common.Replication.BranchCandidates> GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // excludedReplicationSource is passed as a Guid with the branch list; both are
            // interpreted only by the handler.
            OnInitRepId(orgId, repId, trId);
            try
            {
                List<Codice.CM.Common.Replication.BranchCandidates> result =
                    mReplicationHandler.GetBranchesCandidates(orgId, repId, branches, excludedReplicationSource,
                    trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //------------------------------------------------
        public List<Codice.CM.Common.Replication.BranchCandidates> FilterBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Codice.CM.Common.Replication.BranchCandidates> branchesCandidates,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Takes the candidate list, for example one produced by GetBranchesCandidates, and
            // returns the list the handler builds from it, inside the caller's transaction.
            OnInitRepId(orgId, repId, trId);

            try
            {
                List<Codice.CM.Common.Replication.BranchCandidates> result =
                    mReplicationHandler.FilterBranchesCandidates(
                        orgId, repId, branchesCandidates, trId, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }

        //-------------------------------------------------
        public Codice.CM.Common.Replication.SyncNewObjectsInfoResponse GetNewObjectsInfo(
            uint orgId,
            RepId repId,
            Codice.CM.Common.Replication.SyncNewObjectsInfoRequest request,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Last of the repository-scoped replication queries: the request goes to the handler
            // and the response is returned after OnSuccess.
            OnInitRepId(orgId, repId, trId);

            try
            {
                Codice.CM.Common.Replication.SyncNewObjectsInfoResponse result
                    = mReplicationHandler.GetNewObjectsInfo(orgId, repId, request, trId,
                        user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception exc)
            {
                exc = OnError(exc, trId);
                throw exc;
            }
        }
    }
}
