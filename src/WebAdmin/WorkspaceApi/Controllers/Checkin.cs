/*
 * Runs checkins of a changed-node tree on a branch through the "ItemHandler" service obtained from
 * ServiceGarage. Try performs a trial checkin with an empty comment under the implicit
 * transaction. Perform runs the real checkin inside an explicit transaction created with the
 * caller's trId, commits or rolls it back, keeping locks when asked, and afterwards runs
 * after-triggers through the "TriggerHandler" service when the result reports one.
 */
using System;

using Codice.CM.Common.Tree.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WorkspaceApi.Controllers
{
    internal static class Checkin
    {
        static internal void Try(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            ChangedNode chgTree,
            SEID seid)
        {
            TryCheckinSource source = new TryCheckinSource();
            source.loadedChangesetId = csetId;
            source.comment = string.Empty;

            IServerItemHandler itemHandler = GetExternalItemHandler();
            itemHandler.TryCheckIn(
                orgId, repId, brId, chgTree, source,
                TryCheckinOptions.None,
                Codice.CM.Common.Constants.IMPLICIT_TRANSACTION,
                seid,
                CmEnvironment.MachineName);
        }

        static internal CheckInResult Perform(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            ChangedNode chgTree,
            bool keepLocks,
            Guid trId,
            SEID seid)
        {
            CheckinSource source = new CheckinSource();
            source.parentCset = csetId;
            source.comment = string.Empty;

            TransactionManager trMgr = TransactionManager.Get();

            CheckInResult result;
            try
            {
                // Creating the transaction with the caller's id lets CheckIn, Commit and Rollback
                // all refer to the same transaction.
                trMgr.Explicit.CreateInternalWithTrId(trId);

                IServerItemHandler itemHandler = GetExternalItemHandler();
                result = itemHandler.CheckIn(
                    orgId, repId, brId, chgTree, source,
                    CheckinOptions.None, seid,
                    trId, seid, CmEnvironment.MachineName);

                // keepLocks picks the commit variant that does not release locks; the catch block
                // mirrors the same choice so both paths handle locks alike.
                if (keepLocks)
                    trMgr.Explicit.CommitWithoutReleasingLocks(trId);
                else
                    trMgr.Explicit.Commit(trId);
            }
            catch
            {
                if (keepLocks)
                    trMgr.Explicit.RollbackWithoutReleasingLocks(trId);
                else
                    trMgr.Explicit.Rollback(trId);

                // Rethrowing after the rollback keeps the original exception and skips the
                // after-trigger step.
                throw;
            }

            // After-triggers run only once the commit has succeeded, under the implicit
            // transaction, with the committed transaction's id.
            if (!result.HasAfterTrigger)
                return result;

            IServerTriggerHandler triggerHandler = GetExternalTriggerHandler();
            triggerHandler.ExecuteAfterTrigger(
                orgId, trId, Codice.CM.Common.Constants.IMPLICIT_TRANSACTION, seid,
                CmEnvironment.MachineName);

            return result;
        }

        static IServerItemHandler GetExternalItemHandler()
        {
            ServiceGarage serviceGarage = ServiceGarage.Get();
            // The service is looked up by name on each call and cast to the interface the caller
            // needs.
            return (IServerItemHandler)serviceGarage.FindExternalService(
                    "ItemHandler");
        }

        static IServerTriggerHandler GetExternalTriggerHandler()
        {
            ServiceGarage serviceGarage = ServiceGarage.Get();
            return (IServerTriggerHandler)serviceGarage.FindExternalService(
                    "TriggerHandler");
        }
    }
}
