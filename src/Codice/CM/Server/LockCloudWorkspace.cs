/*
 * Locks a repository on behalf of a transaction by taking a lock on its main branch, and frees the
 * locks held under that transaction id. Lock and ReleaseLocks need the same trId, so whatever Lock
 * acquires can be released later.
 */
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Merge;
using Codice.CM.Server.Settings;
using Codice.LogWrapper;
using Codice.Utils;
using System;

namespace Codice.CM.Server
{
    //Locking cloud workspace is handled by extending LockBranch functionality to entire repositories.
    //Locking the main branch of the repository establishes ownership of the workspace.

    internal static class LockCloudWorkspace
    {
        public static bool Lock(uint orgId, RepId repId, Guid trId)
        {
            // The main branch lookup runs under the implicit transaction, not under trId.
            var repInfo = DataQueryFactory.Get().GetBranchInfoFromGuid(
                orgId, repId, InternalGuids.MainBranch, Constants.IMPLICIT_TRANSACTION);

            var success = false;
            try
            {
                success = TransactionManager.Get().Locker.LockBranch(
                    orgId, repId, repInfo.Id, true, trId);
            }
            catch (CmException e)
            {
                // A lock conflict is rethrown as WORKSPACE_REP_ALREADY_LOCKED with the repository
                // id; any other CmException propagates unchanged.
                if (e.KeyMessage == "OBJECT_LOCKED")
                {
                    throw new CmException("WORKSPACE_REP_ALREADY_LOCKED",
                        new object[]{repId});
                }
                throw;
            }

            // Returns whatever LockBranch reported, so a false result without an exception reaches
            // the caller as false.
            return success;
        }

        public static void ReleaseLocks(Guid trId)
        {
            TransactionManager.Get().FreeLocks(trId);
        }
    }
}
