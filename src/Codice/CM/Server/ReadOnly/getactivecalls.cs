/*
 * Adapter that answers the three read-only and backup modes' questions about in-flight work.
 * Running method calls come from CallLog and explicit transactions from the TransactionManager
 * singleton. Each mode gets a different scope: the whole server, one organization, or one
 * repository within an organization.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;

namespace Codice.CM.Server.ReadOnly
{
    public class GetActiveCalls : ServerReadOnlyMode.IGetActiveCalls,
        OrganizationReadOnlyMode.IGetActiveCalls,
        BackupMode.IGetActiveCalls
    {
        List<PlasticMethodCall> ServerReadOnlyMode.IGetActiveCalls.GetRunningMethodCalls()
        {
            return CallLog.GetRunningMethodCalls();
        }

        List<Guid> ServerReadOnlyMode.IGetActiveCalls.GetRunningExplicitTransactions()
        {
            return TransactionManager.Get().Explicit.GetRunningTransactions();
        }

        List<PlasticMethodCall> OrganizationReadOnlyMode.IGetActiveCalls.GetRunningMethodCalls(uint orgId)
        {
            return CallLog.GetRunningMethodCallsForOrganization(orgId);
        }

        List<Guid> OrganizationReadOnlyMode.IGetActiveCalls.GetRunningExplicitTransactions(uint orgId)
        {
            return TransactionManager.Get().Explicit.GetRunningTransactions(orgId);
        }

        /// <summary>
        /// Backup mode waits only on calls and explicit transactions for this one repository, so
        /// work on other repositories keeps running.
        /// </summary>
        List<PlasticMethodCall> BackupMode.IGetActiveCalls.GetRunningMethodCalls(uint orgId, Codice.CM.Common.RepId repId)
        {
            return CallLog.GetRunningMethodCallsForRepository(orgId, repId);
        }

        List<Guid> BackupMode.IGetActiveCalls.GetRunningExplicitTransactions(uint orgId, Codice.CM.Common.RepId repId)
        {
            return TransactionManager.Get().Explicit.GetRunningTransactions(orgId, repId);
        }

    }
}
