/*
 * Wraps the server's repository, attribute, branch, marker, link and security operations so that
 * triggers and security reporting run around the real work. The real work is done by the
 * mRepHandler, mAttributeHandler, mBranchHandler, mMarkerHandler, mLinkHandler and
 * mSecurityHandler fields. Calls with triggers keep one order: take the in-server method call
 * registered on the current thread, run the before triggers, call the inner handler, then run the
 * after triggers. Apart from the transaction methods, each method catches CmSecurityException,
 * reports it with the server, repository or object context it has, and rethrows it unchanged;
 * other exceptions pass straight through. On a multi-instance server, a commit or rollback for a
 * transaction id this instance does not know is first offered to the other instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.Utils;

using PlasticPipe.Server;

namespace Codice.CM.Server
{
    public partial class TriggerInterceptor :
        BaseInterceptor,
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
        IInternalServerHandler,
        IForwardHandler,
        IServerCloudWorkspaceHandler,
        IServerSubscriptionHandler
    {
        /// <summary>
        /// Commits transaction trId. On a multi-instance server an id this instance does not know
        /// is offered to each other instance in turn, and the first that accepts it does the
        /// commit, so this call returns. If none accepts, the server is single-instance, or the id
        /// is known here, the commit runs locally through DoRepCommitTransaction. No security
        /// exception is caught on this path.
        /// </summary>
        void IServerRepositoryHandler.RepCommitTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The forwarding branch is skipped when the id is already known here, so a transaction
            // this instance knows is never sent elsewhere.
            if (ServerConf.Get().IsMultiInstanceServer() &&
                !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                // Each entry is a forward service to another instance. With an empty sequence the
                // loop does nothing and the commit falls through to local execution.
                IEnumerable<IForwardHandler> fwds =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler fwd in fwds)
                {
                    // A false result means that instance does not know trId, so the loop moves on.
                    // Example: with instances B, C and D, if B returns false and C returns true,
                    // the method returns after C and D is never asked.
                    if (fwd.TryRepCommitTransaction(trId))
                        return;
                }
            }

            // Reached when no other instance claimed the transaction and also in the ordinary
            // local case; the caller's orgId, user and machine are passed on as given.
            DoRepCommitTransaction(orgId, trId, user, clientMachine, mRepHandler);
        }

        /// <summary>
        /// Called by another instance that received a commit for a transaction it does not know.
        /// Returns false with no side effects unless trId is known here. Otherwise it commits
        /// locally and returns true, which ends the caller's forwarding loop.
        /// </summary>
        bool IForwardHandler.TryRepCommitTransaction(Guid trId)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            // The forwarded call carries only trId, so the organization, user and machine are
            // taken from the current call context instead of from parameters.
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            DoRepCommitTransaction(orgId, trId, user, clientMachine, mRepHandler);

            return true;
        }

        /// <summary>
        /// Rollback counterpart of RepCommitTransaction, with the same multi-instance forwarding
        /// and the same local fallback through DoRepRollbackTransaction. Like the commit, it
        /// catches no security exception.
        /// </summary>
        void IServerRepositoryHandler.RepRollbackTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer() &&
                !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                IEnumerable<IForwardHandler> fwds =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler fwd in fwds)
                {
                    // Stops at the first instance that claims trId; instances after it in the
                    // sequence are not asked.
                    if (fwd.TryRepRollbackTransaction(trId))
                        return;
                }
            }

            DoRepRollbackTransaction(
                orgId, trId, user, clientMachine,
                mRepHandler);
        }

        /// <summary>
        /// Forward target for rollback. Like TryRepCommitTransaction, it answers false for unknown
        /// ids and otherwise rolls back with the organization, user and machine read from
        /// CmCallContext.
        /// </summary>
        bool IForwardHandler.TryRepRollbackTransaction(Guid trId)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            DoRepRollbackTransaction(
                orgId, trId, user, clientMachine, mRepHandler);

            return true;
        }

        /// <summary>
        /// Checks the user's connection to the server with no repository involved. A security
        /// failure is therefore reported through OnServerSecurityException, which takes no
        /// repository id.
        /// </summary>
        public bool CheckConnection(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // The handler's boolean is returned as is; this wrapper adds nothing to the check
                // itself.
                return mRepHandler.CheckConnection(orgId, user, clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnServerSecurityException(
                    orgId,
                    cmSecEx,
                    user,
                    clientMachine);

                // A bare throw rethrows the same exception object with its original stack trace,
                // so callers see where the security check actually failed.
                throw;
            }
        }

        /// <summary>
        /// Returns the working mode reported by mRepHandler. As in CheckConnection, security
        /// failures are reported at server level and then rethrown.
        /// </summary>
        public SEIDWorkingMode GetWorkingMode(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mRepHandler.GetWorkingMode(orgId, user, clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnServerSecurityException(
                    orgId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Overload that checks the connection against a named repository. The failure is still
        /// reported at server level, and repName is not passed to the report.
        /// </summary>
        public bool CheckConnection(
            uint orgId,
            string repName,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mRepHandler.CheckConnection(
                    orgId, repName, user, clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnServerSecurityException(
                    orgId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Creates an attribute between the before and after create-attribute triggers. The before
        /// run sees the requested attrInfo; the after run sees the AttributeInfo returned by the
        /// handler, which is also the return value. If a before trigger throws, the attribute is
        /// not created; if creation throws, the after triggers do not run.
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
            try
            {
                PlasticMethodCall inServerCall;
                // The in-server call found for this thread is handed to both trigger runs so that
                // they relate to the same request. The boolean result is not checked, so the
                // triggers get whatever the out parameter holds.
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                TriggerManager.RunCreateAttributeTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    attrInfo,
                    user,
                    clientMachine,
                    inServerCall);

                // The handler returns its own AttributeInfo; that object, not attrInfo, is what
                // the after triggers and the caller receive.
                AttributeInfo aInfo = mAttributeHandler.CreateAttribute(
                    orgId,
                    repId,
                    attrInfo,
                    author,
                    trId,
                    user,
                    clientMachine);

                // By this point the handler has already created the attribute, so a throw from an
                // after trigger reaches the caller after that work is done.
                TriggerManager.RunCreateAttributeTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    aInfo,
                    user,
                    clientMachine,
                    inServerCall);

                return aInfo;
            }
            catch (CmSecurityException cmSecEx)
            {
                // Reports against repId, the repository the attribute was being created in, before
                // rethrowing.
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Deletes an attribute between the remove-attribute triggers. The attribute is read before
        /// anything else, so both trigger runs receive the same AttributeInfo, including the after
        /// run that follows the deletion.
        /// </summary>
        public void DeleteAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // If this lookup fails, the delete stops before any trigger runs and nothing is
                // removed.
                AttributeInfo attrInfo = GetAttributeInfo(
                    orgId,
                    repId,
                    attributeId,
                    trId,
                    user,
                    clientMachine);

                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                TriggerManager.RunRemoveAttributeTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    attrInfo,
                    user,
                    clientMachine,
                    inServerCall);

                // The handler is called with attributeId; the fetched info is used only by the
                // triggers.
                mAttributeHandler.DeleteAttribute(
                    orgId,
                    repId,
                    attributeId,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunRemoveAttributeTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    attrInfo,
                    user,
                    clientMachine,
                    inServerCall);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Renames an attribute. Unlike create and delete, no triggers run here; only a security
        /// failure is reported against repId and rethrown.
        /// </summary>
        public void RenameAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mAttributeHandler.RenameAttribute(
                    orgId,
                    repId,
                    attributeId,
                    newName,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Sets attribute values on objects. The order is: before change-attribute-value triggers,
        /// the handler, a mergebot notification, then the after triggers. Both trigger runs and the
        /// notification get the same objectIds and attributeValues arrays the caller passed. A
        /// throw from the handler skips the notification and the after triggers; a throw from the
        /// notifier skips the after triggers.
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
            try
            {
                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                // The before triggers receive repId, trId and both arrays, so they can inspect the
                // new values before they are stored. A throw here stops the change.
                TriggerManager.RunChangeAttributeValueTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    attributeId,
                    objectIds,
                    attributeValues,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                mAttributeHandler.AddAttributesToObjects(
                    orgId,
                    repId,
                    attributeId,
                    objectIds,
                    attributeValues,
                    author,
                    trId,
                    user,
                    clientMachine);

                // Runs only after the handler has stored the values, and before the after triggers
                // fire.
                MergebotTriggerNotifier.NotifyBranchAttributeChanged(
                    orgId,
                    repId,
                    attributeId,
                    objectIds,
                    attributeValues,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunChangeAttributeValueTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    attributeId,
                    objectIds,
                    attributeValues,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Removes one attribute from one object. No triggers run, but the mergebot notifier is
        /// told of the change in the same array form that AddAttributesToObjects uses.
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
            try
            {
                mAttributeHandler.DeleteAttributeFromObject(
                    orgId,
                    repId,
                    objectId,
                    attributeId,
                    trId,
                    user,
                    clientMachine);

                // Wraps the single object in one-element arrays. For objectId 42 this gives
                // objectIds {42} and attributeValues {""}, with an empty string sent as the value.
                long[] objectIds = new long[] { objectId };
                string[] attributeValues = new string[] { string.Empty };

                // Reached only when the handler call succeeded, so a failed removal sends no
                // notification.
                MergebotTriggerNotifier.NotifyBranchAttributeChanged(
                    orgId,
                    repId,
                    attributeId,
                    objectIds,
                    attributeValues,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Reads one attribute by id with repository-level security reporting. DeleteAttribute also
        /// uses it to capture the attribute before removing it.
        /// </summary>
        public AttributeInfo GetAttributeInfo(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mAttributeHandler.GetAttributeInfo(
                    orgId,
                    repId,
                    attributeId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Looks up an attribute by name in repId; a security failure is reported against repId and
        /// rethrown unchanged.
        /// </summary>
        public AttributeInfo GetAttributeInfoByName(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mAttributeHandler.GetAttributeInfoByName(
                    orgId,
                    repId,
                    attributeName,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Untyped overload that returns, as an IList, what mAttributeHandler gives for the listed
        /// object ids.
        /// </summary>
        public IList GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mAttributeHandler.GetAttributeRealizationForObjects(
                    orgId,
                    repId,
                    objIds,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Typed overload that also takes an attribute name. The handler decides which entries to
        /// return; this method only adds the security reporting.
        /// </summary>
        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            string attribute,
            IList<long> objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mAttributeHandler.GetAttributeRealizationForObjects(
                    orgId,
                    repId,
                    attribute,
                    objIds,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Returns the handler's untyped list of values for the named attribute in repId.
        /// </summary>
        public IList GetValuesForAttribute(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mAttributeHandler.GetValuesForAttribute(
                    orgId,
                    repId,
                    attributeName,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Creates a branch between the before and after create-branch triggers. This overload has
        /// no repId parameter, so a security failure is reported against info.RepId. The after
        /// triggers receive the BranchInfo returned by the handler rather than the request.
        /// </summary>
        public BranchInfo CreateBranch(
            uint orgId,
            BranchInfo info,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                // The before triggers see the request as given; a throw here prevents the branch
                // from being created.
                TriggerManager.RunCreateBranchTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    info,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                // The returned brInfo is what the after triggers and the caller get.
                BranchInfo brInfo = mBranchHandler.CreateBranch(
                    orgId,
                    info,
                    author,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCreateBranchTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    brInfo,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                return brInfo;
            }
            catch (CmSecurityException cmSecEx)
            {
                // The repository is taken from the request object because no separate repId is
                // passed in.
                OnRepositorySecurityException(
                    orgId,
                    info.RepId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Same flow as the other CreateBranch, except that utcTimeTicks is passed to the handler.
        /// The trigger calls do not receive utcTimeTicks.
        /// </summary>
        public BranchInfo CreateBranch(
            uint orgId,
            BranchInfo info,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                TriggerManager.RunCreateBranchTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    info,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                BranchInfo brInfo = mBranchHandler.CreateBranch(
                    orgId,
                    info,
                    utcTimeTicks,
                    author,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCreateBranchTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    brInfo,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                return brInfo;
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    info.RepId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Asks the branch handler whether the branch described by info exists. No triggers fire,
        /// and failures are reported against info.RepId.
        /// </summary>
        public bool CheckBranchExists(
            uint orgId,
            BranchInfo info,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.CheckBranchExists(
                    orgId,
                    info,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    info.RepId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Deletes a branch between the remove-branch triggers. The BranchInfo is read first so
        /// both trigger runs describe the branch. The delete options go to both runs as well as to
        /// the handler.
        /// </summary>
        public void DeleteBranch(
            uint orgId,
            RepId repId,
            long branchId,
            DeleteBranchOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // Uses this class's GetBranchInfo overload that takes a long id. If the lookup
                // fails, no trigger runs and nothing is deleted.
                BranchInfo info = GetBranchInfo(
                    orgId,
                    repId,
                    branchId,
                    trId,
                    user,
                    clientMachine);

                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                TriggerManager.RunRemoveBranchTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    info,
                    options,
                    user,
                    clientMachine,
                    inServerCall);

                // The handler deletes by repId and branchId; the fetched info is used only by the
                // triggers.
                mBranchHandler.DeleteBranch(
                    orgId,
                    repId,
                    branchId,
                    options,
                    trId,
                    user,
                    clientMachine);

                // The after triggers get the info read before deletion, not data fetched after it.
                TriggerManager.RunRemoveBranchTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    info,
                    options,
                    user,
                    clientMachine,
                    inServerCall);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Promotes a branch and returns the long the handler returns. No triggers run around this
        /// operation.
        /// </summary>
        public long PromoteBranch(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.PromoteBranch(
                    orgId,
                    repId,
                    branchId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Renames a branch through the move-branch triggers. Both runs receive the BranchInfo read
        /// before the rename together with newName, so the after triggers still see the old name in
        /// info and the new one in newName.
        /// </summary>
        public void RenameBranch(
            uint orgId,
            RepId repId,
            long branchId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                BranchInfo info = GetBranchInfo(
                    orgId,
                    repId,
                    branchId,
                    trId,
                    user,
                    clientMachine);

                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                // A throw from a before trigger leaves the branch name unchanged, because the
                // handler has not been called yet.
                TriggerManager.RunMoveBranchTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    info,
                    newName,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                mBranchHandler.RenameBranch(
                    orgId,
                    repId,
                    branchId,
                    newName,
                    trId,
                    user,
                    clientMachine);

                // Runs only after the handler renamed the branch successfully.
                TriggerManager.RunMoveBranchTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    info,
                    newName,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Looks up a branch by its Guid, with repository-level security reporting.
        /// </summary>
        public BranchInfo GetBranchInfo(
            uint orgId,
            RepId repId,
            Guid brGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.GetBranchInfo(
                    orgId,
                    repId,
                    brGuid,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Looks up a branch by numeric id. DeleteBranch and RenameBranch call this overload to
        /// capture the branch before changing it.
        /// </summary>
        public BranchInfo GetBranchInfo(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.GetBranchInfo(orgId, repId, branchId, trId, user, clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Fetches several branches in one handler call and returns the handler's list unchanged.
        /// </summary>
        public List<BranchInfo> GetBranchInfos(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.GetBranchInfos(orgId, repId, branchIds, trId, user, clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }


        /// <summary>
        /// Looks up a branch by name in repId; only security reporting is added.
        /// </summary>
        public BranchInfo GetBranchInfoByName(
            uint orgId,
            RepId repId,
            string branchName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.GetBranchInfoByName(
                    orgId,
                    repId,
                    branchName,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Returns the handler's array of branches for repId.
        /// </summary>
        public BranchInfo[] GetBranchList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.GetBranchList(
                    orgId,
                    repId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Returns the main branch of repId as the handler gives it.
        /// </summary>
        public BranchInfo GetMainBranch(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.GetMainBranch(
                    orgId,
                    repId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Moves the head of branchId to changesetId through the handler. No triggers run on this
        /// path.
        /// </summary>
        public void UpdateBranchHead(
            uint orgId,
            RepId repId,
            long branchId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mBranchHandler.UpdateBranchHead(
                    orgId,
                    repId,
                    branchId,
                    changesetId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Returns whether the branch is empty, as decided by the handler.
        /// </summary>
        public bool IsBranchEmpty(
            uint orgId,
            RepId repId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mBranchHandler.IsBranchEmpty(
                    orgId,
                    repId,
                    branchId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Hides the listed branches in one handler call, without triggers.
        /// </summary>
        public void HideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mBranchHandler.HideBranches(orgId, repId, branchIds, trId, user, clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Reverses HideBranches for the listed ids and, like it, runs no triggers.
        /// </summary>
        public void UnhideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mBranchHandler.UnhideBranches(orgId, repId, branchIds, trId, user, clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Asks the marker handler whether a marker matching mkInfo exists in repId, and returns
        /// its answer.
        /// </summary>
        public bool CheckMarkerExists(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                bool bExists = mMarkerHandler.CheckMarkerExists(
                    orgId,
                    repId,
                    mkInfo,
                    trId,
                    user,
                    clientMachine);

                return bExists;
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Creates a marker between the before and after create-marker triggers. The before run
        /// gets the requested mkInfo. The after run gets mkInfoCreated, which the handler produced
        /// and which this method returns.
        /// </summary>
        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                TriggerManager.RunCreateMarkerTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    mkInfo,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                // If creation throws, the after triggers are skipped and the exception propagates,
                // after security reporting if it is a CmSecurityException.
                MarkerInfo mkInfoCreated = mMarkerHandler.CreateMarker(
                    orgId,
                    repId,
                    mkInfo,
                    author,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCreateMarkerTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    mkInfoCreated,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                return mkInfoCreated;
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Overload taking utcTimeTicks, which reaches only the handler. The trigger runs are the
        /// same as in the other CreateMarker.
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
            try
            {
                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                TriggerManager.RunCreateMarkerTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    mkInfo,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                MarkerInfo mkInfoCreated = mMarkerHandler.CreateMarker(
                    orgId,
                    repId,
                    mkInfo,
                    utcTimeTicks,
                    author,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCreateMarkerTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    mkInfoCreated,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                return mkInfoCreated;
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Deletes a marker; the triggers run for it are the remove-label ones. The MarkerInfo is
        /// read first so both trigger runs describe the same marker.
        /// </summary>
        public void DeleteMarker(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // A failed lookup aborts the delete before any trigger runs or anything is
                // deleted.
                MarkerInfo markerInfo = GetMarkerInfo(
                    orgId,
                    repId,
                    markerId,
                    trId,
                    user,
                    clientMachine);

                PlasticMethodCall inServerCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out inServerCall);

                TriggerManager.RunRemoveLabelTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    markerInfo,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);

                mMarkerHandler.DeleteMarker(
                    orgId,
                    repId,
                    markerId,
                    trId,
                    user,
                    clientMachine);

                // Receives the marker info read before deletion, since the marker is gone by now.
                TriggerManager.RunRemoveLabelTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    markerInfo,
                    trId,
                    user,
                    clientMachine,
                    inServerCall);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Renames a marker. No triggers run, unlike RenameBranch, which fires move-branch
        /// triggers.
        /// </summary>
        public void RenameMarker(
            uint orgId,
            RepId repId,
            long markerId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mMarkerHandler.RenameMarker(
                    orgId,
                    repId,
                    markerId,
                    newName,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Applies marker markerId to changeset csetId through the handler, without triggers.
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
            try
            {
                mMarkerHandler.MarkChangeset(
                    orgId,
                    repId,
                    markerId,
                    csetId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Reads a marker by id. DeleteMarker uses it to capture the marker before deleting it.
        /// </summary>
        public MarkerInfo GetMarkerInfo(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mMarkerHandler.GetMarkerInfo(
                    orgId,
                    repId,
                    markerId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Looks up a marker by name in repId.
        /// </summary>
        public MarkerInfo GetMarkerInfoByName(
            uint orgId,
            RepId repId,
            string markerName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mMarkerHandler.GetMarkerInfoByName(
                    orgId,
                    repId,
                    markerName,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Returns all markers of repId as the handler's array.
        /// </summary>
        public MarkerInfo[] GetMarkerList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mMarkerHandler.GetMarkerList(
                    orgId,
                    repId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Reads a link by id; only security reporting is added around the handler call.
        /// </summary>
        public LinkInfo GetLinkInfo(
            uint orgId,
            RepId repId,
            long linkId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mLinkHandler.GetLinkInfo(
                    orgId,
                    repId,
                    linkId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Looks up a link by name in repId, reporting security failures against repId.
        /// </summary>
        public LinkInfo GetLinkInfoByName(
            uint orgId,
            RepId repId,
            string linkName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mLinkHandler.GetLinkInfoByName(
                    orgId,
                    repId,
                    linkName,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Returns the handler's array of links for repId.
        /// </summary>
        public LinkInfo[] GetLinkList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mLinkHandler.GetLinkList(
                    orgId,
                    repId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnRepositorySecurityException(
                    orgId,
                    repId,
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Sets granted and denied permissions, plus the override pair, for seid on obj. There is
        /// no repId parameter, so both the repository id and the repository type are derived from
        /// obj when a failure is reported.
        /// </summary>
        public void SetPermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            Guid trId,
            SEID user,
            String clientMachine)
        {
            try
            {
                mSecurityHandler.SetPermissions(
                    orgId,
                    obj,
                    seid,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                // GetRepIdFromObjectInfo and GetRepositoryTypeFromTriggerInfo are evaluated only
                // when a security exception is caught, so the successful path never calls them.
                OnSecurityException(
                    orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Removes the permission entries of seid from obj; failure reporting works as in
        /// SetPermissions.
        /// </summary>
        public void RemovePermissions(
            uint orgId,
            ObjectInfo obj,
            SEID seid,
            Guid trId,
            SEID user,
            String clientMachine)
        {
            try
            {
                mSecurityHandler.RemovePermissions(
                    orgId,
                    obj,
                    seid,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnSecurityException(
                    orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Computes the ACL for obj and returns it through three out parameters: the ACL, the
        /// calculated entries, and whether the user owns the object.
        /// </summary>
        public void CalculateAcl(
            uint orgId,
            ObjectInfo obj,
            Guid trId,
            SEID user,
            String clientMachine,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            try
            {
                // The handler assigns all three out values. If it throws, this method rethrows, so
                // the caller receives no values.
                mSecurityHandler.CalculateAcl(
                    orgId,
                    obj,
                    trId,
                    user,
                    clientMachine,
                    out aclInfo,
                    out calculatedPermissions,
                    out bIsOwner);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnSecurityException(
                    orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Removes permission inheritance from obj and passes bCopy straight to the handler.
        /// Failures are reported with the repository id and type derived from obj.
        /// </summary>
        public void RemoveInheritance(
            uint orgId,
            ObjectInfo obj,
            bool bCopy,
            Guid trId,
            SEID user,
            String clientMachine)
        {
            try
            {
                mSecurityHandler.RemoveInheritance(
                    orgId,
                    obj,
                    bCopy,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmSecEx)
            {
                OnSecurityException(
                    orgId,
                    GetRepIdFromObjectInfo(obj),
                    GetRepositoryTypeFromTriggerInfo(obj),
                    cmSecEx,
                    user,
                    clientMachine);

                throw;
            }
        }
    }
}
