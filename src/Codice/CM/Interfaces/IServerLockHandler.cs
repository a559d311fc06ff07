/*
 * Declares lock calls. UnLock and ListAllLocks take no RepId, while ListLocks takes a RepId and a
 * workingBranchId. Both list calls take ListLockOptions and return a List of LockInfo.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerLockHandler : Codice.CM.Server.ICmService
    {
        void UnLock(
            uint orgId,
            LockItem[] locks,
            Guid trId,
            SEID user,
            string clientMachine);

        List<LockInfo> ListAllLocks(
            uint orgId,
            ListLockOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        List<LockInfo> ListLocks(
            uint orgId,
            RepId repId,
            long workingBranchId,
            ListLockOptions options,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
