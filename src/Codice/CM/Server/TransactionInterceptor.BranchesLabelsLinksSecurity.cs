/*
 * Exposes the server's branch, label, link and security operations. Each one forwards its
 * arguments unchanged to one of four handler fields (mBranchHandler, mMarkerHandler, mLinkHandler
 * or mSecurityHandler) and returns what that handler gives back. Around most of these calls the
 * wrapper opens the transaction context with OnInitRepId or OnInit, reports OnSuccess once the
 * handler returns, and on any exception passes it to OnError and throws what OnError returns.
 * Methods that change data first ask CheckReadonlyModes whether the write must be aborted, handing
 * it a callback that resolves a backup database name through mRepHandler. Permission calls work
 * out the repository from the target object, member queries run under an implicit transaction, and
 * the password and sign-in calls only record the caller before delegating.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Codice.Utils;
using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.Server;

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
        #region interface IServerBranchHandler methods

        /// <summary>
        /// Returns whatever mBranchHandler yields for the given branch ids. The list is passed
        /// through as is, so empty or repeated ids are left to the handler. This method sets the
        /// shape the rest of the file follows: open the transaction context, log, delegate, then
        /// report success or route the failure through OnError.
        /// </summary>
        public List<BranchInfo> GetBranchInfos(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Binds trId to this organization and repository before any work is done. The call
            // sits outside the try, so if it throws, OnError is not called and the exception
            // reaches the caller as raised.
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Get info for a list of branches at repository ID {0}", repId);
            try
            {
                var info = mBranchHandler.GetBranchInfos(orgId, repId, branchIds, trId, user, clientMachine);
                // OnSuccess runs only after the handler returned without throwing. The result is
                // held in a local so that the success report comes before the return.
                OnSuccess(trId);
                return info;
            }
            catch (Exception ex)
            {
                // OnError receives the failure together with the transaction id and hands back the
                // exception to raise. The caller sees the object OnError returns, which is not
                // required to be the one caught here.
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Looks a branch up by name. The name is used only in the log text and in the handler
        /// call, with no checks in this method, so a null or unknown name is dealt with entirely by
        /// mBranchHandler.
        /// </summary>
        public BranchInfo GetBranchInfoByName(uint orgId, RepId repId, string branchName, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Get info for branch {0} at repository ID {1}", branchName, repId);
            try
            {
                BranchInfo info;
                info = mBranchHandler.GetBranchInfoByName(orgId, repId, branchName, trId, user, clientMachine);
                OnSuccess(trId);
                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the repository's branches as the array the handler produces. This is a read, so
        /// no read-only mode check comes before it.
        /// </summary>
        public BranchInfo[] GetBranchList(uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Get branch list for repository {0}", repId);
            try
            {
                BranchInfo[] list;
                list = mBranchHandler.GetBranchList(orgId, repId, trId, user, clientMachine);
                OnSuccess(trId);
                return list;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Fetches the repository's main branch. As with the other reads, the only steps around the
        /// handler call are the transaction open, the log line and the success or error report.
        /// </summary>
        public BranchInfo GetMainBranch(uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Get main branch info for repository {0}", repId);
            try
            {
                BranchInfo bi;
                bi = mBranchHandler.GetMainBranch(orgId, repId, trId, user, clientMachine);
                OnSuccess(trId);
                return bi;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Moves a branch head to the given changeset. As a write, it must pass the read-only check
        /// before the handler is called. If that check throws, the exception goes through OnError
        /// like any handler failure, and the handler is never reached.
        /// </summary>
        public void UpdateBranchHead(uint orgId, RepId repId, long branchId, long changesetId, Guid trId,
                                     SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            // The format arguments map in order: {0} is repId, {1} is branchId and {2} is
            // changesetId, logged as the new base.
            mOperationsLog.InfoFormat("Update base changeset on repository {0} for branch {1}. "+
                                      "New base: {2}", repId, branchId, changesetId);
            try
            {
                // The check receives the org, repository and transaction ids, the method call
                // registered on the current thread, and a callback in place of a backup name. The
                // callback resolves the name through GetBackupDatabaseName and mRepHandler for
                // whatever repository id the check passes in, so that lookup happens only if the
                // check invokes it.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) => GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                // Reached only once the read-only check has returned normally.
                mBranchHandler.UpdateBranchHead(orgId, repId, branchId, changesetId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Asks the handler whether a branch is empty and returns its answer unchanged. No write
        /// check is made because nothing is modified.
        /// </summary>
        public bool IsBranchEmpty(uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Querying if branch empty on repository {0} for " +
                "branch {1}", repId, branchId);
            try
            {
                bool result = mBranchHandler.IsBranchEmpty(
                    orgId,
                    repId,
                    branchId,
                    trId,
                    user,
                    clientMachine
                );
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Hides a set of branches in a single handler call, once the read-only check lets the
        /// write through.
        /// </summary>
        public void HideBranches(uint orgId, RepId repId, List<long> branchIds, Guid trId,
                                 SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            // string.Join builds the id list for the log before the try: ids 3, 7 and 12 log as
            // "3, 7, 12", and an empty list logs an empty string. A null list makes string.Join
            // throw ArgumentNullException here, before OnError can run.
            mOperationsLog.InfoFormat("Hiding branches on repository {0} for " +
                "branches {1}", repId, string.Join(", ", branchIds));
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mBranchHandler.HideBranches(orgId, repId, branchIds, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Mirrors HideBranches, with the same check and argument flow, but ends in
        /// mBranchHandler.UnhideBranches. Its log line says "Showing" for this operation.
        /// </summary>
        public void UnhideBranches(uint orgId, RepId repId, List<long> branchIds, Guid trId,
                                   SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Showing branches on repository {0} for " +
                "branches {1}", repId, string.Join(", ", branchIds));
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mBranchHandler.UnhideBranches(orgId, repId, branchIds, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }
        #endregion

        #region interface IServerMarkerHandler methods

        /// <summary>
        /// Returns the handler's answer on whether the label described by mkInfo exists. The whole
        /// mkInfo is passed to the handler, not just its name, and the same read-only check as the
        /// label writes runs before the lookup.
        /// </summary>
        public bool CheckMarkerExists(uint orgId, RepId repId, MarkerInfo mkInfo, Guid trId,
                                      SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            // The log reads the name and repository id from mkInfo itself, not from the repId
            // argument. Because this runs before the try, a null mkInfo fails here without
            // reaching OnError.
            mOperationsLog.InfoFormat("Check label {0} at repository Id {1}", mkInfo.Name, mkInfo.RepId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                bool br;
                br = mMarkerHandler.CheckMarkerExists(orgId, repId, mkInfo, trId, user, clientMachine);
                OnSuccess(trId);
                return br;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Creates a label from mkInfo with the given author. It returns the MarkerInfo the handler
        /// gives back, not the mkInfo that was passed in.
        /// </summary>
        public MarkerInfo CreateMarker(uint orgId, RepId repId, MarkerInfo mkInfo, SEID author,
                                       Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Create label {0} at repository Id {1}", mkInfo.Name, mkInfo.RepId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                MarkerInfo mi;
                mi = mMarkerHandler.CreateMarker(orgId, repId, mkInfo, author, trId, user, clientMachine);
                OnSuccess(trId);
                return mi;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Overload that also takes utcTimeTicks and passes it to the handler right after mkInfo.
        /// Apart from that extra value, its flow, logging and read-only check match the other
        /// CreateMarker.
        /// </summary>
        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Create label {0} at repository Id {1}", mkInfo.Name, mkInfo.RepId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                MarkerInfo mi;
                mi = mMarkerHandler.CreateMarker(
                    orgId,
                    repId,
                    mkInfo,
                    utcTimeTicks,
                    author,
                    trId,
                    user,
                    clientMachine
                );

                OnSuccess(trId);

                return mi;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes a label by id once the read-only check allows writes. The void handler call is
        /// the whole operation, so OnSuccess follows directly after it.
        /// </summary>
        public void DeleteMarker(uint orgId, RepId repId, long markerId, Guid trId,
                                 SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Delete label ID {0} at repository Id {1}", markerId, repId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mMarkerHandler.DeleteMarker(orgId, repId, markerId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Renames a label by id. newName is logged and forwarded without validation here, so any
        /// naming rules are enforced by the handler.
        /// </summary>
        public void RenameMarker(uint orgId, RepId repId, long markerId, string newName, Guid trId,
                                 SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Rename label ID {0} to {1} at repository Id {2}", markerId, newName,
                repId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mMarkerHandler.RenameMarker(orgId, repId, markerId, newName, trId, user, clientMachine);

                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Applies label markerId to changeset csetId. Unlike the other label writes, it writes no
        /// operations log line, but it still runs the read-only check first.
        /// </summary>
        public void MarkChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long csetId,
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
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mMarkerHandler.MarkChangeset(orgId, repId, markerId, csetId, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Reads one label by id. There is no log line and no read-only check, only the transaction
        /// bracket around the handler call.
        /// </summary>
        public MarkerInfo GetMarkerInfo(uint orgId, RepId repId, long markerId, Guid trId,
                                        SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                MarkerInfo mi;
                mi = mMarkerHandler.GetMarkerInfo(orgId, repId, markerId, trId, user, clientMachine);
                OnSuccess(trId);
                return mi;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Name-based counterpart of GetMarkerInfo, with the same bracket and no logging.
        /// </summary>
        public MarkerInfo GetMarkerInfoByName(
            uint orgId,
            RepId repId,
            string markerName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                MarkerInfo mi;
                mi = mMarkerHandler.GetMarkerInfoByName(orgId, repId, markerName, trId, user, clientMachine);
                OnSuccess(trId);
                return mi;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the label array the handler produces for the repository, logging the request
        /// first.
        /// </summary>
        public MarkerInfo[] GetMarkerList(uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            mOperationsLog.InfoFormat("Get label list for repository Id {0}", repId);
            try
            {
                MarkerInfo[] mis;
                mis = mMarkerHandler.GetMarkerList(orgId, repId, trId, user, clientMachine);
                OnSuccess(trId);
                return mis;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }
        #endregion

        #region interface IServerLinkHandler methods

        /// <summary>
        /// The link reads follow the same unlogged pattern as the label reads: open the
        /// transaction, ask mLinkHandler, then report success or route the failure through OnError.
        /// </summary>
        public LinkInfo GetLinkInfo(uint orgId, RepId repId, long linkId, Guid trId,
                                    SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                LinkInfo li;
                li = mLinkHandler.GetLinkInfo(orgId, repId, linkId, trId, user, clientMachine);
                OnSuccess(trId);
                return li;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Looks a link up by name through mLinkHandler. The name is forwarded without checks.
        /// </summary>
        public LinkInfo GetLinkInfoByName(
            uint orgId,
            RepId repId,
            string linkName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                LinkInfo li;
                li = mLinkHandler.GetLinkInfoByName(orgId, repId, linkName, trId, user, clientMachine);
                OnSuccess(trId);
                return li;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the repository's link list from mLinkHandler. None of the link methods change
        /// data, so none of them run the read-only check.
        /// </summary>
        public LinkInfo[] GetLinkList(uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);
            try
            {
                LinkInfo[] lis;
                lis = mLinkHandler.GetLinkList(orgId, repId, trId, user, clientMachine);
                OnSuccess(trId);
                return lis;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }
        #endregion

        #region interface IServerSecurityHandler methods

        /// <summary>
        /// Sets the ACL entry for seid on obj. The four Permissions values (granted, denied,
        /// overrideGranted and overrideDenied) reach the handler untouched, so how they combine is
        /// decided there.
        /// </summary>
        public void SetPermissions(uint orgId, ObjectInfo obj, SEID seid,
                                   Permissions granted, Permissions denied,
                                   Permissions overrideGranted, Permissions overrideDenied,
                                   Guid trId, SEID user, string clientMachine)
        {
            // Security calls take an object rather than a repository, so the repository id is
            // derived from obj first. That single id then drives both the transaction open and the
            // read-only check.
            RepId repId = GetRepIdForObject(obj);
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mSecurityHandler.SetPermissions(orgId, obj, seid, granted, denied, 
                    overrideGranted, overrideDenied, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Removes seid's entry from obj's ACL after the read-only check passes.
        /// </summary>
        public void RemovePermissions(uint orgId, ObjectInfo obj, SEID seid, Guid trId,
                                      SEID user, string clientMachine)
        {
            RepId repId = GetRepIdForObject(obj);
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mSecurityHandler.RemovePermissions(orgId, obj, seid, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Reports obj's ACL, its computed entries and the owner flag through three out parameters,
        /// all filled by the handler call. If the handler throws, the exception is rethrown, so the
        /// caller never reads the out values.
        /// </summary>
        public void CalculateAcl(uint orgId, ObjectInfo obj, Guid trId,
                                 SEID user, string clientMachine, out AclInfo aclInfo, out AclEntry[] calculatedPermissions,
                                 out bool bIsOwner)
        {
            // GetRepIdForObject is called inline here, without a local, because the id is needed
            // only to open the transaction. There is no write check for this read.
            OnInitRepId(orgId, GetRepIdForObject(obj), trId);
            try
            {
                mSecurityHandler.CalculateAcl(orgId, obj, trId, user, clientMachine, out aclInfo,
                    out calculatedPermissions, out bIsOwner);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Removes obj's ACL inheritance. bCopy is forwarded unchanged to the handler.
        /// </summary>
        public void RemoveInheritance(uint orgId, ObjectInfo obj, bool bCopy, Guid trId,
                                      SEID user, string clientMachine)
        {
            RepId repId = GetRepIdForObject(obj);
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mSecurityHandler.RemoveInheritance(orgId, obj, bCopy, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Adds inheritance from parentAclOwnerObj to obj, forwarding bClearPermissions to the
        /// handler. The repository and the read-only check come from obj, not from the parent
        /// object.
        /// </summary>
        public void AddInheritance(uint orgId, ObjectInfo obj, ObjectInfo parentAclOwnerObj,
                                  bool bClearPermissions, Guid trId,
                                  SEID user, string clientMachine)
        {
            RepId repId = GetRepIdForObject(obj);
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mSecurityHandler.AddInheritance(orgId, obj, parentAclOwnerObj, bClearPermissions, trId,
                    user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Replaces obj's inheritance using src and dst, which reach the handler as given. Only obj
        /// decides the repository used for the transaction and the read-only check.
        /// </summary>
        public void ReplaceInheritance(
            uint orgId,
            ObjectInfo obj,
            ObjectInfo src,
            ObjectInfo dst,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            RepId repId = GetRepIdForObject(obj);
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mSecurityHandler.ReplaceInheritance(orgId, obj, src, dst, trId, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Changes obj's owner to owner and returns the long id produced by the handler.
        /// </summary>
        public long SetOwner(uint orgId, ObjectInfo obj, SEID owner, Guid trId,
                             SEID user, string clientMachine)
        {
            RepId repId = GetRepIdForObject(obj);
            OnInitRepId(orgId, repId, trId);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId,
                    repId,
                    trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                long id = mSecurityHandler.SetOwner(orgId, obj, owner, trId, user, clientMachine);
                OnSuccess(trId);
                return id;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Reads obj's owner. As a read, only the repository derivation and the transaction bracket
        /// surround the handler call.
        /// </summary>
        public SEID GetOwner(uint orgId, ObjectInfo obj, Guid trId,
                             SEID user, string clientMachine)
        {
            OnInitRepId(orgId, GetRepIdForObject(obj), trId);
            try
            {
                SEID seid;
                seid = mSecurityHandler.GetOwner(orgId, obj, trId, user, clientMachine);
                OnSuccess(trId);
                return seid;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the handler's answer on whether seid holds the requested permissions on obj. A
        /// false result is an ordinary return and still reports success.
        /// </summary>
        public bool CheckPermission(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions permissions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, GetRepIdForObject(obj), trId);
            try
            {
                bool check;
                check = mSecurityHandler.CheckPermission(orgId, obj, seid, permissions, trId, user, 
                    clientMachine);
                OnSuccess(trId);
                return check;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Member queries are not tied to a repository. They open an implicit transaction with
        /// OnInit and use the id it returns for OnSuccess and OnError, and the pattern string goes
        /// to the handler unchanged.
        /// </summary>
        public SecurityMember[] GetUsers(uint orgId, string pattern, SEID user, string clientMachine)
        {
            // The transaction id is created here rather than passed in, which is why these methods
            // take no trId argument.
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SecurityMember[] users;
                users = mSecurityHandler.GetUsers(orgId, pattern, user, clientMachine);
                OnSuccess(trId);
                return users;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Same implicit-transaction pattern as GetUsers, returning the groups the handler matches
        /// to pattern.
        /// </summary>
        public SecurityMember[] GetGroups(uint orgId, string pattern, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SecurityMember[] groups;
                groups = mSecurityHandler.GetGroups(orgId, pattern, user, clientMachine);
                OnSuccess(trId);
                return groups;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Lists the members of the named group. solveGroupMembersRecursively is forwarded to the
        /// handler, which decides how nested groups are treated.
        /// </summary>
        public SecurityMember[] GetGroupMembers(uint orgId, string name, bool solveGroupMembersRecursively,
            SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SecurityMember[] groups;
                groups = mSecurityHandler.GetGroupMembers(orgId, name, solveGroupMembersRecursively, user,
                    clientMachine);
                OnSuccess(trId);
                return groups;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the security members the handler matches to pattern, under its own implicit
        /// transaction.
        /// </summary>
        public SecurityMember[] GetSecurityMembers(uint orgId, string pattern, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SecurityMember[] members;
                members = mSecurityHandler.GetSecurityMembers(orgId, pattern, user, clientMachine);
                OnSuccess(trId);
                return members;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Resolves a single security member by name through the handler.
        /// </summary>
        public SecurityMember GetSecurityMemberFromName(uint orgId, string name, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SecurityMember member;
                member = mSecurityHandler.GetSecurityMemberFromName(orgId, name, user, clientMachine);
                OnSuccess(trId);
                return member;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// The active and inactive user lists come from separate handler calls, each under its own
        /// implicit transaction.
        /// </summary>
        public SEID[] GetActiveUsers(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SEID[] ids;
                ids = mSecurityHandler.GetActiveUsers(orgId, user, clientMachine);
                OnSuccess(trId);
                return ids;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        public SEID[] GetInactiveUsers(uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SEID[] ids;
                ids = mSecurityHandler.GetInactiveUsers(orgId, user, clientMachine);
                OnSuccess(trId);
                return ids;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Changes a user's activation state, so it first runs a dedicated read-only check,
        /// AbortSeidActivationStateChangeIfNeeded. That check takes only the org id and the backup
        /// name callback, with no repository, transaction id or registered call.
        /// </summary>
        public void ActivateUser(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                CheckReadonlyModes.AbortSeidActivationStateChangeIfNeeded(
                    orgId,
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mSecurityHandler.ActivateUser(orgId, seid, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// seid and user are separate arguments, and both are forwarded to the handler, which
        /// supplies the boolean returned here.
        /// </summary>
        public bool IsAdministrator(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                bool admin;
                admin = mSecurityHandler.IsAdministrator(orgId, seid, user, clientMachine);
                OnSuccess(trId);
                return admin;
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Counterpart of ActivateUser, running the same activation check before the handler call.
        /// </summary>
        public void DeactivateUser(uint orgId, SEID seid, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                CheckReadonlyModes.AbortSeidActivationStateChangeIfNeeded(
                    orgId,
                    (repositoryId) =>
                        GetBackupDatabaseName(orgId, repositoryId, user, clientMachine, mRepHandler)
                );

                mSecurityHandler.DeactivateUser(orgId, seid, user, clientMachine);
                OnSuccess(trId);
            }
            catch(Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the rest of the file, this opens no transaction. It records the caller on the
        /// call log and delegates, so there is no OnSuccess or OnError, and a handler exception
        /// reaches the caller unchanged.
        /// </summary>
        public void ChangeUserPassword(uint orgId, string oldPassword, string newPassword,
                                       SEID user, string clientMachine)
        {
            // Runs before the handler so that the call log carries the org id and caller while the
            // handler works.
            SetCallerInfoOnCallLog(orgId, user);
            mSecurityHandler.ChangeUserPassword(orgId, oldPassword, newPassword, user, clientMachine);
        }

        /// <summary>
        /// Returns the OIDC sign-in information the handler builds for the given state value, with
        /// the same caller-only setup as ChangeUserPassword.
        /// </summary>
        public OidcSignInInfo GetOidcSignInUrl(uint orgId, Guid state, SEID user, string clientMachine)
        {
            SetCallerInfoOnCallLog(orgId, user);
            return mSecurityHandler.GetOidcSignInUrl(orgId, state, user, clientMachine);
        }

        /// <summary>
        /// SAML counterpart keyed by id, also delegating straight to the handler without a
        /// transaction bracket.
        /// </summary>
        public SamlSignOnInfo GetSamlSignOnInfo(uint orgId, Guid id, SEID user, string clientMachine)
        {
            SetCallerInfoOnCallLog(orgId, user);
            return mSecurityHandler.GetSamlSignOnInfo(orgId, id, user, clientMachine);
        }
        #endregion
    }
}
