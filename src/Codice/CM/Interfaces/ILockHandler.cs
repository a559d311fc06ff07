/*
 * Declares lock calls: releasing a batch of LockItem entries, and listing either all locks or
 * those for one RepId and working branch id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ILockHandler
    {
        void UnLock(
            LockItem[] locks);

        List<LockInfo> ListAllLocks(
            ListLockOptions options);

        List<LockInfo> ListLocks(
            RepId repId,
            long workingBranchId,
            ListLockOptions options);
    }
}
